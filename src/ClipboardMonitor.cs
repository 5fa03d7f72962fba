using System.Windows.Threading;

namespace DalreRo;

/// <summary>Placeholder: clipboard watching that issue 5 writes.</summary>
public sealed class ClipboardMonitor : IDisposable
{
    public ClipboardMonitor(Dispatcher dispatcher, Func<bool> canSend, Action<string> send) => throw new NotImplementedException();
    public void Reset() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
