namespace DalreRo;

/// <summary>Placeholder: the usbmuxd relay that issue 8 writes.</summary>
public sealed class WindowsUsbTransport : IDisposable
{
    public WindowsUsbTransport(Action<bool> active) => throw new NotImplementedException();
    public void Start(ushort hostPort) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
