/*
 * Tests for the outbound send path. They cover OutboundPacketQueue's congestion fence,
 * configuration ordering, per-kind caps and expiry under an injected clock. The send-window
 * diagnostics and mapping encoder timestamps back to registered IDs are tested too.
 */
using Xunit;

namespace DalreRo.Tests;

public class SendingTests
{
    /// <summary>
    /// Builds a video packet. Byte 0 marks a keyframe, and bytes 1–4 hold the big-endian length of
    /// the rest, which is 11 for the default size of 16. Byte 5 differs between keyframe and delta.
    /// </summary>
    static Packet Video(bool keyframe, int size = 16)
    {
        var payload = new byte[size];
        payload[0] = keyframe ? (byte)1 : (byte)0;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(1), (uint)(size - 5));
        payload[5] = keyframe ? (byte)0x65 : (byte)0x41;
        return new Packet(PacketKind.Video, payload);
    }

    [Fact]
    public void CongestionFencesDeltasUntilTheNextKeyframe()
    {
        long now = 0;
        var queue = new OutboundPacketQueue(() => now, 1000);
        // Fills the video queue exactly to MaxVideoPackets, starting with a keyframe, and none of
        // these reports congestion.
        for (var i = 0; i < OutboundPacketQueue.MaxVideoPackets; i++) Assert.False(queue.EnqueueVideo(Video(i == 0), out _));
        // One more delta overflows the queue. It reports congestion, is not queued, empties the
        // video queue and fences deltas until a keyframe arrives.
        Assert.True(queue.EnqueueVideo(Video(false), out var queued));
        Assert.False(queued);
        Assert.Equal((0, true), (queue.Snapshot().Video, queue.Snapshot().WaitingForKeyframe));
        // A further delta while fenced still reports congestion.
        Assert.True(queue.EnqueueVideo(Video(false), out _));
        // A recovery keyframe is asked for at most every 500 ms while fenced.
        Assert.True(queue.RequestRecoveryKeyframe());
        now = 499;
        Assert.False(queue.RequestRecoveryKeyframe());
        // A new request is allowed again 500 ms after the last one; at 499 it is one millisecond
        // short.
        now = 500;
        Assert.True(queue.RequestRecoveryKeyframe());
        // A keyframe lifts the fence. It and the next delta are queued, and afterwards no recovery
        // keyframe is requested.
        Assert.False(queue.EnqueueVideo(Video(true), out queued));
        Assert.True(queued);
        Assert.False(queue.EnqueueVideo(Video(false), out queued));
        Assert.True(queued);
        Assert.False(queue.RequestRecoveryKeyframe());
    }

    [Fact]
    public void ConfigurationGoesOutOnceBeforeEachQueuedKeyframe()
    {
        var queue = new OutboundPacketQueue(() => 0, 1000);
        var configuration = new Packet(PacketKind.Configuration, [0, 64, 0, 64, 1]);
        // A configuration enqueued on the video path comes out first, then the keyframe, then the
        // delta, and then the queue is empty.
        queue.EnqueueVideo(configuration, out _);
        queue.EnqueueVideo(Video(true), out _);
        queue.EnqueueVideo(Video(false), out _);
        Assert.True(queue.TryDequeueVideo(out var first));
        Assert.Same(configuration, first);
        Assert.True(queue.TryDequeueVideo(out var key));
        Assert.Equal(1, key.Payload[0]);
        Assert.True(queue.TryDequeueVideo(out var delta));
        Assert.Equal(0, delta.Payload[0]);
        Assert.False(queue.TryDequeueVideo(out _));
        // The same parameter sets again keep the stream; a keyframe repeats them.
        queue.EnqueueVideo(new Packet(PacketKind.Configuration, [0, 64, 0, 64, 1]), out _);
        // Repeating an identical configuration does not fence the stream, so a following delta is
        // still queued.
        Assert.False(queue.EnqueueVideo(Video(false), out var queued));
        Assert.True(queued);
    }

    [Fact]
    public void AudioDropsOldestAndControlRefusesPastItsCap()
    {
        var queue = new OutboundPacketQueue(() => 0, 1000);
        // Audio never refuses on count. Past MaxAudioPackets the oldest packet is dropped, so the
        // first one dequeued carries 1 rather than 0.
        for (var i = 0; i < OutboundPacketQueue.MaxAudioPackets + 1; i++) Assert.True(queue.EnqueueAudio(new Packet(PacketKind.Audio, [(byte)i])));
        Assert.True(queue.TryDequeueAudio(out var oldest));
        Assert.Equal(1, oldest.Payload[0]);
        // A single packet of MaxAudioBytes is refused outright.
        Assert.False(queue.EnqueueAudio(new Packet(PacketKind.Audio, new byte[OutboundPacketQueue.MaxAudioBytes])));
        // Control instead refuses once MaxControlPackets are queued, and accepts again after one
        // is dequeued.
        for (var i = 0; i < OutboundPacketQueue.MaxControlPackets; i++) Assert.True(queue.EnqueueControl(new Packet(PacketKind.Control, [1])));
        Assert.False(queue.EnqueueControl(new Packet(PacketKind.Control, [2])));
        Assert.True(queue.TryDequeueControl(out _));
        Assert.True(queue.EnqueueControl(new Packet(PacketKind.Control, [2])));
    }

    [Fact]
    public void QueuedPacketsExpireByTheInjectedClock()
    {
        long now = 0;
        var queue = new OutboundPacketQueue(() => now, 1000);
        queue.EnqueueControl(new Packet(PacketKind.Control, [1]));
        queue.EnqueueAudio(new Packet(PacketKind.Audio, [1]));
        queue.EnqueueVideo(Video(true), out _);
        // By 200 the video packet can no longer be dequeued, and the queue waits for a keyframe,
        // though its age still reads 200 beforehand.
        now = 200;
        Assert.Equal(200, queue.DiagnosticSnapshot().VideoAgeMs);
        Assert.False(queue.TryDequeueVideo(out _));
        Assert.True(queue.Snapshot().WaitingForKeyframe);
        // At 400 audio has expired while control is still sent. A control packet queued at 400 is
        // gone by 5401, which is 5001 later.
        now = 400;
        Assert.False(queue.TryDequeueAudio(out _));
        Assert.True(queue.TryDequeueControl(out _));
        queue.EnqueueControl(new Packet(PacketKind.Control, [1]));
        now = 5401;
        Assert.False(queue.TryDequeueControl(out _));
    }

    [Fact]
    public void SendWindowsCountCompletedWritesAndReportTheActiveOne()
    {
        long now = 0;
        // Durations come from the injected clock. A Begin at 0 followed by a successful Complete
        // at 30 counts one completed video write of 30.
        var diagnostics = new MediaSendDiagnostics(() => now);
        diagnostics.Begin(PacketKind.TimedVideo, 1000);
        now = 30;
        diagnostics.Complete(true);
        // A second Complete with no write begun leaves the counts unchanged. The failed Control
        // write counts under Failed.
        diagnostics.Complete(true);
        diagnostics.Begin(PacketKind.Control, 10);
        diagnostics.Complete(false);
        // Audio begun at 30 stays active, so at 1000 it is reported with 20 bytes and an age of
        // 1000 − 30 = 970.
        diagnostics.Begin(PacketKind.Audio, 20);
        now = 100;
        // TakeWindow(1000) at 100 gives null, while at 1000 it returns the window.
        Assert.Null(diagnostics.TakeWindow(1000));
        // A writer started at 100 reads as stalled at 1000, and stops reading as stalled after
        // WriterFinished.
        diagnostics.WriterStarted();
        now = 1000;
        Assert.True(diagnostics.WriterStalled);
        var window = diagnostics.TakeWindow(1000)!;
        Assert.Equal((1, 1, 1, 30L, 30L, "Audio", 20, 970L),
            (window.Completed, window.Failed, window.VideoCompleted, window.SumMs, window.MaxMs, window.ActiveKind, window.ActiveBytes, window.ActiveAgeMs));
        diagnostics.WriterFinished();
        Assert.False(diagnostics.WriterStalled);
    }

    [Fact]
    public void EncoderTimesMapBackToCaptureTimesWithinTheirWindow()
    {
        var times = new EncoderFrameTimes();
        // Registers 300 frames, 166,666 apart, mapping their encoder times to IDs 1000–1299.
        for (var i = 0; i < 300; i++) times.Register(i * 166_666L, (ulong)(i + 1000));
        Assert.Equal(1299UL, times.Resolve(299 * 166_666L));
        // Only the latest 256 entries resolve. Indices 44 to 299 make 256 entries, so 44 maps to
        // 1044 and 43 throws.
        Assert.Equal(1044UL, times.Resolve(44 * 166_666L));
        Assert.Throws<InvalidOperationException>(() => times.Resolve(43 * 166_666L));
        // Registering the newest time a second time throws.
        Assert.Throws<InvalidOperationException>(() => times.Register(299 * 166_666L, 1));
    }
}
