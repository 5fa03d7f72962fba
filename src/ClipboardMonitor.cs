using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DalreRo;

/// <summary>
/// Watches the clipboard on the dispatcher's thread (a message-only window registered with
/// AddClipboardFormatListener) and hands new text to the session while it may be sent. Text that
/// the receiver sent, or that was there when sharing was switched on, is not sent back.
/// </summary>
public sealed class ClipboardMonitor : IDisposable
{
    private const int ClipboardUpdate = 0x031D;
    private static readonly IntPtr MessageOnly = new(-3);
    private readonly Dispatcher dispatcher;
    private readonly Func<bool> canSend;
    private readonly Action<string> send;
    private HwndSource? source;
    private string? seen;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RemoveClipboardFormatListener(IntPtr window);

    public ClipboardMonitor(Dispatcher dispatcher, Func<bool> canSend, Action<string> send)
    {
        this.dispatcher = dispatcher;
        this.canSend = canSend;
        this.send = send;
        dispatcher.InvokeAsync(() =>
        {
            source = new HwndSource(new HwndSourceParameters("Pelbevan clipboard") { ParentWindow = MessageOnly, WindowStyle = 0 });
            source.AddHook(Hook);
            if (!AddClipboardFormatListener(source.Handle)) DiagnosticLog.Write("Clipboard listener unavailable");
            seen = CurrentText();
        });
    }

    private IntPtr Hook(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != ClipboardUpdate) return IntPtr.Zero;
        var text = CurrentText();
        if (text is null || text == seen) return IntPtr.Zero;
        seen = text;
        if (canSend()) send(text);
        return IntPtr.Zero;
    }

    private static string? CurrentText()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (COMException) { return null; }
    }

    /// <summary>Takes the clipboard as it is now as already seen, so switching sharing on pushes nothing old.</summary>
    public void Reset() => dispatcher.InvokeAsync(() => seen = CurrentText());

    /// <summary>Puts the receiver's text on the clipboard without sending it back.</summary>
    public void Receive(string text) => dispatcher.InvokeAsync(() =>
    {
        seen = text;
        try { Clipboard.SetText(text); }
        catch (COMException exception) { DiagnosticLog.Write("Clipboard busy: " + exception.Message); }
    });

    public void Dispose() => dispatcher.Invoke(() =>
    {
        if (source is null) return;
        RemoveClipboardFormatListener(source.Handle);
        source.Dispose();
        source = null;
    });
}
