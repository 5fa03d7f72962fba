namespace DalreRo;

/// <summary>Placeholder: the encrypted session listener that later issues write.</summary>
public sealed class SecureChannel : IDisposable
{
    public SecureChannel(HostModel model, Pairing[] credentials, ushort port) => throw new NotImplementedException();
    public ushort Port => throw new NotImplementedException();
    public bool ClipboardReady => throw new NotImplementedException();
    public string? StreamDimensions => throw new NotImplementedException();
    public bool ReceiverConstrained => throw new NotImplementedException();
    public bool WaitingWithoutEverConnecting => throw new NotImplementedException();
    public bool UsesLoopback => throw new NotImplementedException();
    public bool IsStreaming => throw new NotImplementedException();
    public void StartAccepting() => throw new NotImplementedException();
    public void UpdateCredentials(Pairing[] credentials) => throw new NotImplementedException();
    public void SetAudioEnabled(bool enabled) => throw new NotImplementedException();
    public void SetTouchEnabled(bool enabled) => throw new NotImplementedException();
    public void SendClipboard(string text) => throw new NotImplementedException();
    public string? BuildDiagnosticsSummary() => throw new NotImplementedException();
    public Task SendControlFlushedAsync(Control control) => throw new NotImplementedException();
    public void ApplySettings() => throw new NotImplementedException();
    public void DisconnectCurrentClient() => throw new NotImplementedException();
    public Task<bool> DisconnectCurrentClientAsync() => throw new NotImplementedException();
    public void ReleaseRetainedDisplay() => throw new NotImplementedException();
    public bool StartDisplay() => throw new NotImplementedException();
    internal AdaptiveBitrate? CaptureBitrateController() => throw new NotImplementedException();
    internal void ReportEncoderBitrate(AdaptiveBitrate owner, int requested, int actual, long applyDelayMs, double operationMs) => throw new NotImplementedException();
    internal void ReportLocalizedVideoStatus(string key, params object[] arguments) => throw new NotImplementedException();
    internal void ReportVideoError(Exception error) => throw new NotImplementedException();
    internal void RecordCapturedFrame(bool replacedPending) => throw new NotImplementedException();
    internal bool CanEncodeVideo(AdaptiveBitrate? owner) => throw new NotImplementedException();
    internal int EncoderStartBitrateFor(AdaptiveBitrate? owner, int fallback) => throw new NotImplementedException();
    internal void RecordEncodedFrame(int bytes) => throw new NotImplementedException();
    internal void SendPacket(Packet packet) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
