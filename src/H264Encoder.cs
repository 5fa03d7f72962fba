namespace DalreRo;

/// <summary>Placeholder: the Media Foundation H.264 encoder that issue 4 writes.</summary>
public sealed class H264Encoder : IDisposable
{
    public H264Encoder(int width, int height, int fps, int bitrate) => throw new NotImplementedException();
    public bool IsHardware => throw new NotImplementedException();
    public void Encode(byte[] nv12, ulong captureTime, Action<byte[], ulong> output) => throw new NotImplementedException();
    public int TrySetBitrate(int bitrate) => throw new NotImplementedException();
    public bool ForceKeyframe() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
