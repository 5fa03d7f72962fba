/*
 * Keeps three bounded outbound queues (control, audio, video) and records send timing for
 * diagnostics. OutboundPacketQueue stamps each entry with a clock value and drops entries by age,
 * count or byte total, each queue with its own rule. Video frames are held back after any drop
 * until a frame the payload scan recognises as a keyframe arrives, and the stored configuration
 * packet is emitted just before queued frames. MediaSendDiagnostics is a separate lock-guarded
 * tally: Begin marks one in-flight write, Complete counts it, and TakeWindow returns and resets
 * the counters at most once per interval. Every public queue method takes the same lock, so
 * producers and the sender may run on different threads.
 */
namespace DalreRo;

/// <summary>Rolling count and latency of completed finite socket sends.</summary>
public sealed class MediaSendDiagnostics
{
    private readonly object gate = new();
    private readonly Func<long> clock;
    /// <summary>
    /// Clock value at which the current statistics window opened; TakeWindow moves it forward.
    /// </summary>
    private long windowStarted;

    private long writeStarted;
    private PacketKind? activeKind;
    private int activeBytes;
    /// <summary>
    /// Holds -1 while no writer is running; otherwise the clock value from WriterStarted.
    /// </summary>
    private long writerStarted = -1;

    public volatile bool Enabled;

    public void WriterStarted() => Interlocked.Exchange(ref writerStarted, clock());

    public void WriterFinished() => Interlocked.Exchange(ref writerStarted, -1);

    public bool WriterStalled
    {
        get
        {
            var started = Interlocked.Read(ref writerStarted);
            // With the default millisecond clock, a writer started at 1000 reads as stalled from
            // 1100 onward.
            return started >= 0 && clock() - started >= 100;
        }
    }

    public MediaSendDiagnostics(Func<long>? clock = null)
    {
        // The default clock is Environment.TickCount64 in milliseconds, so intervals and ages
        // below are in milliseconds unless a custom clock is supplied.
        this.clock = clock ?? (() => Environment.TickCount64);
        windowStarted = this.clock();
    }
    public void Begin(PacketKind kind, int bytes)
    {
        // Tracks one write at a time; a second Begin before Complete replaces the first without
        // counting it.
        lock (gate) { activeKind = kind; activeBytes = bytes; writeStarted = clock(); }
    }

    public void Complete(bool succeeded)
    {
        lock (gate)
        {
            // A Complete with no matching Begin is ignored, so a repeated Complete counts only
            // once.
            if (activeKind is not { } kind) return;
            // Clamped so a clock that moves backwards cannot add a negative latency.
            var elapsed = Math.Max(0, clock() - writeStarted);
            if (succeeded)
            {
                ++completed;
                if (kind is PacketKind.Video or PacketKind.TimedVideo) ++videoCompleted;
                sumMs += elapsed;
                maxMs = Math.Max(maxMs, elapsed);
            }
            else ++failed;
            activeKind = null; activeBytes = 0;
        }
    }

    public Window? TakeWindow(long minimumIntervalMs = 5000)
    {
        lock (gate)
        {
            var now = clock();
            // Returns null until the interval has passed, so frequent callers get at most one
            // window per interval.
            if (now - windowStarted < minimumIntervalMs) return null;
            var window = new Window(now - windowStarted, completed, failed, videoCompleted,
                sumMs, maxMs, activeKind?.ToString() ?? "none", activeBytes,
                activeKind is null ? 0 : Math.Max(0, now - writeStarted));
            windowStarted = now; completed = failed = videoCompleted = 0; sumMs = maxMs = 0;
            return window;
        }
    }

    public sealed record Window(long IntervalMs, int Completed, int Failed, int VideoCompleted,
        long SumMs, long MaxMs, string ActiveKind, int ActiveBytes, long ActiveAgeMs);

    private int completed, failed, videoCompleted;
    private long sumMs, maxMs;
}
public sealed class OutboundPacketQueue
{
    public const int MaxControlPackets = 256;
    public const int MaxControlBytes = 1_048_576;
    public const int MaxAudioPackets = 192;
    public const int MaxAudioBytes = 2_097_152;
    public const int MaxVideoPackets = 8;
    public const int MaxVideoBytes = 4_194_304;
    public const int MaxControlAgeMs = 5000;
    public const int MaxAudioAgeMs = 350;
    public const int MaxVideoAgeMs = 150;

    private const int VideoKeyframeFlagOffset = 8;
    private readonly object _gate = new();
    private readonly Queue<Entry> _control = new();
    private readonly Queue<Entry> _audio = new();
    private readonly Queue<Entry> _video = new();
    private readonly Func<long> _clock;
    private readonly long _frequency;
    private int _controlBytes;
    private int _audioBytes;
    private int _videoBytes;
    private bool _waitingForKeyframe;
    private long? _lastRecoveryRequest;
    private Packet? _configuration;
    private bool _sendConfiguration;

    public OutboundPacketQueue() : this(System.Diagnostics.Stopwatch.GetTimestamp,
        System.Diagnostics.Stopwatch.Frequency) { }

    public OutboundPacketQueue(Func<long> clock, long frequency)
    {
        _clock = clock;
        _frequency = frequency;
    }

    /// <summary>Control traffic is never allowed to grow without bound.</summary>
    public bool EnqueueControl(Packet packet)
    {
        lock (_gate)
        {
            var bytes = Size(packet);
            // Expired entries are removed first, so their bytes no longer count against the cap.
            DropExpired(_control, ref _controlBytes, MaxControlAgeMs);
            if (_control.Count >= MaxControlPackets || _controlBytes + bytes > MaxControlBytes)
                return false;
            Add(_control, ref _controlBytes, packet, bytes);
            return true;
        }
    }

    /// <summary>Audio is newest-wins; stale or surplus samples are removed oldest first.</summary>
    public bool EnqueueAudio(Packet packet)
    {
        lock (_gate)
        {
            var bytes = Size(packet);
            DropExpired(_audio, ref _audioBytes, MaxAudioAgeMs);
            // Evicts oldest first until the packet fits. If the packet alone exceeds
            // MaxAudioBytes, the loop empties the queue and the next check rejects it anyway.
            while (_audio.Count > 0 && (_audio.Count >= MaxAudioPackets ||
                _audioBytes + bytes > MaxAudioBytes)) Remove(_audio, ref _audioBytes);
            if (bytes > MaxAudioBytes) return false;
            Add(_audio, ref _audioBytes, packet, bytes);
            return true;
        }
    }

    private static bool IsKeyframe(Packet packet)
    {
        // TimedVideo payloads carry 8 leading bytes before the flag byte; plain Video payloads
        // start with it.
        var offset = packet.Kind == PacketKind.TimedVideo ? VideoKeyframeFlagOffset : 0;
        if (packet.Kind != PacketKind.Video && packet.Kind != PacketKind.TimedVideo)
            return false;
        var data = packet.Payload.AsSpan();
        // The flag byte must be 0 or 1, and there must be room for it plus at least one 4-byte
        // length and one unit byte.
        if (data.Length <= offset + 5 || data[offset] > 1) return false;
        offset++;
        var keyframe = false;
        // Walks big-endian length-prefixed units. Any truncated or zero-length unit makes the
        // whole packet count as non-keyframe. One unit whose first byte has 5 in its low five bits
        // marks a keyframe.
        while (offset < data.Length)
        {
            if (data.Length - offset < 4) return false;
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
            offset += 4;
            if (length == 0 || length > (uint)(data.Length - offset)) return false;
            keyframe |= (data[offset] & 0x1F) == 5;
            offset += (int)length;
        }
        return keyframe;
    }

    public bool EnqueueVideo(Packet packet, out bool queued)
    {
        lock (_gate)
        {
            if (packet.Kind == PacketKind.Configuration)
            {
                // Configuration packets are never queued. They are stored, and TryDequeueVideo
                // sends them later; the return value is false in every configuration case.
                if (packet.Payload.Length >= PacketParser.MaximumConfigurationLength) { queued = false; return false; }
                // A changed parameter set invalidates existing frames.  Identical
                // updates must not discard a fully recovered stream.
                if (_configuration == null || !_configuration.Payload.AsSpan().SequenceEqual(packet.Payload))
                {
                    Clear(_video, ref _videoBytes);
                    _waitingForKeyframe = true;
                    _sendConfiguration = false;
                }
                _configuration = packet;
                queued = false;
                return false;
            }

            var isKeyframe = IsKeyframe(packet);
            var bytes = Size(packet);
            var stale = IsExpired(_video, MaxVideoAgeMs);
            // An oversized frame counts as congested even on an empty queue, because bytes alone
            // exceed MaxVideoBytes.
            var congested = _video.Count >= MaxVideoPackets || _videoBytes + bytes > MaxVideoBytes;
            if (stale || congested)
            {
                Clear(_video, ref _videoBytes);
                _waitingForKeyframe = true;
            }

            // Deltas need the complete reference chain.  Once congestion begins,
            // keep the decoder fenced until the next keyframe.
            if (_waitingForKeyframe && !isKeyframe) { queued = false; return true; }
            // Reached only by a keyframe larger than MaxVideoBytes; it is dropped, and waiting
            // continues.
            if (bytes > MaxVideoBytes) { _waitingForKeyframe = true; queued = false; return true; }
            if (isKeyframe)
            {
                _waitingForKeyframe = false;
                // Arms a single configuration send ahead of the frames now queued.
                _sendConfiguration = _configuration != null;
            }
            Add(_video, ref _videoBytes, packet, bytes);
            queued = true;
            // True here tells the caller the queue was cleared to make room for this frame.
            return stale || congested;
        }
    }

    public bool RequestRecoveryKeyframe()
    {
        lock (_gate)
        {
            if (!_waitingForKeyframe) return false;
            var now = _clock();
            // Allows at most one request per 500 ms. With frequency 10,000,000 and last 0, now
            // 4,000,000 gives 400 ms and is refused. A clock that reads earlier than last is
            // allowed through.
            if (_lastRecoveryRequest is { } last && now >= last &&
                (now - last) * 1000 / _frequency < 500) return false;
            _lastRecoveryRequest = now;
            return true;
        }
    }

    public bool TryDequeueControl(out Packet packet)
    {
        // Take reacquires the same lock, which Monitor permits on the owning thread.
        lock (_gate) DropExpired(_control, ref _controlBytes, MaxControlAgeMs);
        return Take(_control, ref _controlBytes, out packet);
    }

    public bool TryDequeueAudio(out Packet packet)
    {
        lock (_gate) DropExpired(_audio, ref _audioBytes, MaxAudioAgeMs);
        return Take(_audio, ref _audioBytes, out packet);
    }

    public bool TryDequeueVideo(out Packet packet)
    {
        lock (_gate)
        {
            if (IsExpired(_video, MaxVideoAgeMs))
            {
                Clear(_video, ref _videoBytes);
                _waitingForKeyframe = true;
                // After an expiry flush the configuration is not resent until a new keyframe is
                // enqueued.
                _sendConfiguration = false;
            }
            // Send the latest parameter sets once immediately before a pending
            // keyframe, but never behind unrelated queued delta frames.
            if (_sendConfiguration && _video.Count > 0 && _configuration != null)
            {
                _sendConfiguration = false;
                packet = _configuration;
                return true;
            }
            return Take(_video, ref _videoBytes, out packet);
        }
    }

    public (int Control, int Audio, int Video, int Bytes, bool WaitingForKeyframe) Snapshot()
    {
        lock (_gate)
        {
            return (_control.Count, _audio.Count, _video.Count,
                _controlBytes + _audioBytes + _videoBytes, _waitingForKeyframe);
        }
    }

    public (int Control, int Audio, int Video, int Bytes, bool WaitingForKeyframe,
        long ControlAgeMs, long AudioAgeMs, long VideoAgeMs) DiagnosticSnapshot()
    {
        lock (_gate)
        {
            var now = _clock();
            long Age(Queue<Entry> entries) =>
                entries.Count == 0 ? 0 : Math.Max(0, (now - entries.Peek().EnqueuedAt) * 1000 / _frequency);
            return (_control.Count, _audio.Count, _video.Count,
                _controlBytes + _audioBytes + _videoBytes, _waitingForKeyframe,
                Age(_control), Age(_audio), Age(_video));
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            Clear(_control, ref _controlBytes);
            Clear(_audio, ref _audioBytes);
            Clear(_video, ref _videoBytes);
            // Configuration is also dropped, so the next configuration packet counts as changed
            // and forces keyframe waiting.
            _waitingForKeyframe = false;
            _configuration = null;
            _sendConfiguration = false;
            _lastRecoveryRequest = null;
        }
    }

    private void Add(Queue<Entry> queue, ref int bytes, Packet packet, int size)
    {
        // Entries are stamped with the injected clock, which is in Stopwatch ticks unless a custom
        // clock is given.
        queue.Enqueue(new(packet, size, _clock()));
        bytes += size;
    }

    private bool Take(Queue<Entry> queue, ref int bytes, out Packet packet)
    {
        lock (_gate)
        {
            if (queue.Count == 0) { packet = null!; return false; }
            var entry = queue.Dequeue();
            bytes -= entry.Bytes;
            packet = entry.Packet;
            return true;
        }
    }

    private void DropExpired(Queue<Entry> queue, ref int bytes, int maxAgeMs)
    {
        while (IsExpired(queue, maxAgeMs)) Remove(queue, ref bytes);
    }

    private bool IsExpired(Queue<Entry> queue, int maxAgeMs) =>
        queue.Count > 0 && (_clock() - queue.Peek().EnqueuedAt) * 1000 / _frequency > maxAgeMs;

    private static void Remove(Queue<Entry> queue, ref int bytes) =>
        bytes -= queue.Dequeue().Bytes;

    private static void Clear(Queue<Entry> queue, ref int bytes)
    {
        queue.Clear();
        bytes = 0;
    }

    /// <summary>
    /// Adds 5 bytes of per-packet overhead; checked arithmetic throws rather than wrapping on an
    /// oversized payload.
    /// </summary>
    private static int Size(Packet packet) => checked(packet.Payload.Length + 5);

    private sealed record Entry(Packet Packet, int Bytes, long EnqueuedAt);
}
