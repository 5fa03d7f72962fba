namespace DalreRo;

/// <summary>
/// The video bitrate controller of one video start. The target stays between the stream's
/// minimum bitrate (its emergency minimum while the socket writer is stalled) and its preset
/// bitrate: it drops by a third on congestion, at most every 250 ms, and climbs back by a tenth
/// after three clean seconds. Each change is handed to the capture, scoped to this owner.
/// </summary>
internal sealed class AdaptiveBitrate
{
    private const long DecreaseIntervalMs = 250;
    private const int CleanSecondsBeforeIncrease = 3;
    private readonly object gate = new();
    private readonly VideoCapture? capture;
    private readonly Func<long> clock;
    private readonly int minimum;
    private readonly int emergencyMinimum;
    private readonly int maximum;
    private int target;
    private int cleanSeconds;
    private long lastDecrease = long.MinValue;
    private volatile bool retired;

    public AdaptiveBitrate(StreamSettings settings, VideoCapture? capture, Func<long>? clock = null)
    {
        this.capture = capture;
        this.clock = clock ?? (() => Environment.TickCount64);
        maximum = target = settings.Bitrate;
        minimum = settings.MinimumBitrate;
        emergencyMinimum = settings.EmergencyMinimumBitrate;
    }

    public int Target { get { lock (gate) return target; } }

    /// <summary>The bitrate the encoder last said it runs at, 0 before the first report.</summary>
    public int EncoderBitrate { get; private set; }

    /// <summary>False once the video start that owns this controller has ended.</summary>
    public bool IsCurrent => !retired;

    public void Retire() => retired = true;

    /// <summary>Video was discarded by the send queue, or the writer is stalled.</summary>
    public void Congested(bool writerStalled) => Lower(writerStalled ? emergencyMinimum : minimum);

    public void Feedback(ReceiverVideoFeedback feedback)
    {
        if (feedback.DroppedFrames > 0) { Lower(minimum); return; }
        int? raised = null;
        lock (gate)
        {
            if (++cleanSeconds < CleanSecondsBeforeIncrease || target >= maximum) return;
            cleanSeconds = 0;
            raised = target = Math.Min(maximum, target + Math.Max(1, target / 10));
        }
        Apply(raised.Value);
    }

    /// <summary>A send window with a failed write or a write of 100 ms or more counts as congestion.</summary>
    public void SendWindow(MediaSendDiagnostics.Window window)
    {
        if (window.Failed > 0 || window.MaxMs >= 100) Lower(minimum);
    }

    public void EncoderReported(int actual) => EncoderBitrate = actual;

    private void Lower(int floor)
    {
        int lowered;
        lock (gate)
        {
            cleanSeconds = 0;
            var now = clock();
            if (lastDecrease != long.MinValue && now - lastDecrease < DecreaseIntervalMs) return;
            lowered = Math.Max(Math.Min(floor, target), target * 2 / 3);
            if (lowered == target) return;
            lastDecrease = now;
            target = lowered;
        }
        Apply(lowered);
    }

    private void Apply(int bitrate)
    {
        if (!retired) capture?.SetTargetBitrate(bitrate, this);
    }
}
