/*
 * Stores the capture time of each encoder input sample by sample time, so the output with the same
 * time can be given it; only the 256 newest entries are kept.
 */
namespace DalreRo;

/// <summary>Maps MFT output sample time to the capture time of its matching input sample.</summary>
internal sealed class EncoderFrameTimes
{
    private const int Capacity = 256;
    private readonly Dictionary<long, ulong> captures = new();
    private readonly Queue<long> order = new();

    /// <summary>
    /// A duplicate time throws before queueing. The 257th registration evicts the first, after
    /// which resolving that time throws.
    /// </summary>
    public void Register(long sampleTime, ulong captureTime)
    {
        if (!captures.TryAdd(sampleTime, captureTime))
            throw new InvalidOperationException("Duplicate encoder sample time.");
        order.Enqueue(sampleTime);
        while (order.Count > Capacity) captures.Remove(order.Dequeue());
    }

    public ulong Resolve(long sampleTime)
    {
        if (!captures.TryGetValue(sampleTime, out var capture))
            throw new InvalidOperationException("Encoder output has no matching input sample time.");
        return capture;
    }
}
