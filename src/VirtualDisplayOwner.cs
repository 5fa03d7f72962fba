/*
 * Switches one virtual display adapter on or off through an elevated helper copy of the same
 * executable. SetEnabled starts the helper with the "runas" verb when no live connection exists,
 * sends one request byte and waits for one reply byte. Run is the helper's side: it checks its
 * arguments, its own elevation and the parent process, then serves requests until the pipe closes
 * or the parent exits, and finally disables the adapter. Gate serializes use of the shared pipe
 * and helper fields.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace DalreRo;

static class VirtualDisplayOwner {
  internal const string Argument = "--virtual-display-owner";
  static readonly object Gate = new();
  static NamedPipeServerStream? pipe;
  static Process? helper;
  const uint CM_DISABLE_UI_NOT_OK = 0x00000004, CM_DISABLE_PERSIST = 0x00000008;

  [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
  static extern uint CM_Locate_DevNodeW(out uint device, string id, uint flags);
  [DllImport("cfgmgr32.dll")] static extern uint CM_Enable_DevNode(uint device, uint flags);
  [DllImport("cfgmgr32.dll")] static extern uint CM_Disable_DevNode(uint device, uint flags);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool GetNamedPipeClientProcessId(nint pipe, out uint pid);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool GetNamedPipeServerProcessId(nint pipe, out uint pid);

  internal static bool SetEnabled(bool enabled) {
    lock (Gate) try {
      // The connection is reused only while the pipe is connected and the helper still runs;
      // otherwise both are replaced.
      if (pipe is not { IsConnected: true } || helper is not { HasExited: false }) {
        pipe?.Dispose(); helper?.Dispose();
        var name = "Pelbevan.DisplayOwner." + Guid.NewGuid().ToString("N");
        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
          PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        using var current = Process.GetCurrentProcess();
        // Run expects exactly these four arguments in this order, and compares the UTC start ticks
        // with the parent it looks up by id.
        var start = new ProcessStartInfo(Environment.ProcessPath!) {
          UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
          ArgumentList = { Argument, current.Id.ToString(), current.StartTime.ToUniversalTime().Ticks.ToString(), name }
        };
        helper = Process.Start(start) ?? throw new IOException("Display owner did not start.");
        using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        pipe.WaitForConnectionAsync(connectTimeout.Token).GetAwaiter().GetResult();
        // Only the started helper may be the client, so a different process that connects first
        // makes the call fail.
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var clientPid) ||
            clientPid != helper.Id) throw new IOException("Unexpected display owner client.");
      }
      using var responseTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
      // One byte each way: 1 requests enable, 0 disable, and a reply of 1 means the helper's
      // Transition succeeded, all within 15 seconds.
      pipe.WriteAsync(new[] { (byte)(enabled ? 1 : 0) }, responseTimeout.Token).AsTask().GetAwaiter().GetResult();
      var result = new byte[1];
      pipe.ReadExactlyAsync(result, responseTimeout.Token).AsTask().GetAwaiter().GetResult();
      if (result[0] != 1) throw new IOException("Virtual adapter transition failed.");
      return true;
    } catch (Exception ex) {
      DiagnosticLog.Write("Virtual display owner: " + ex.Message);
      // Both are discarded on any failure, so the next call starts a new helper.
      pipe?.Dispose(); pipe = null; helper?.Dispose(); helper = null;
      return false;
    }
  }

  /// <summary>
  /// Disposing the pipe makes the helper's read return zero bytes, which ends its loop and disables
  /// the adapter.
  /// </summary>
  internal static void Close() { lock (Gate) { pipe?.Dispose(); pipe = null; helper?.Dispose(); helper = null; } }

  internal static int Run(string[] args) {
    // Exit code 2 marks rejected arguments or checks, 3 a device count other than one, 1 an
    // unexpected exception and 0 a normal end.
    if (args.Length != 4 || !int.TryParse(args[1], out var parentPid) ||
        !long.TryParse(args[2], out var parentTicks) ||
        !args[3].StartsWith("Pelbevan.DisplayOwner.", StringComparison.Ordinal) || args[3].Length > 100) return 2;
    var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
    if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) return 2;
    try {
      using var parent = Process.GetProcessById(parentPid);
      // Matching start time and executable path keeps a reused process id from passing as the
      // parent.
      if (parent.StartTime.ToUniversalTime().Ticks != parentTicks ||
          !string.Equals(parent.MainModule?.FileName, Environment.ProcessPath,
              StringComparison.OrdinalIgnoreCase)) return 2;
      using var pipe = new NamedPipeClientStream(".", args[3], PipeDirection.InOut, PipeOptions.Asynchronous);
      pipe.Connect(10000);
      if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverPid) ||
          serverPid != parentPid) return 2;
      using var ended = new CancellationTokenSource();
      parent.EnableRaisingEvents = true;
      parent.Exited += (_, _) => ended.Cancel();
      // This check runs after subscribing to Exited, so a parent that ended before the handler was
      // attached is still caught.
      if (parent.HasExited) return 2;
      var devices = DriverInstaller.VirtualDisplayDevices();
      if (devices.Count != 1) return 3;
      var device = devices[0];
      // However the loop ends, whether by parent exit, pipe error or closed pipe, the finally
      // block disables the adapter.
      try {
        var request = new byte[1];
        while (!ended.IsCancellationRequested) {
          if (pipe.ReadAsync(request, ended.Token).AsTask().GetAwaiter().GetResult() == 0) break;
          // Bytes above 1 get reply 0 without touching the device: 1 enables, 0 disables, 7 fails.
          var ok = request[0] <= 1 && Transition(device, request[0] == 1);
          pipe.WriteAsync(new[] { (byte)(ok ? 1 : 0) }, ended.Token).AsTask().GetAwaiter().GetResult();
        }
      } catch (OperationCanceledException) {
      } catch (IOException) {
      } finally { Transition(device, false); }
      return 0;
    } catch (Exception ex) {
      DiagnosticLog.Write("Virtual display owner exit: " + ex.Message);
      return 1;
    }
  }

  internal static bool DisableInstalledAdapter() {
    var devices = DriverInstaller.VirtualDisplayDevices();
    return devices.Count == 1 && Transition(devices[0], false);
  }

  static bool Transition(string instance, bool enabled) {
    var devices = DriverInstaller.VirtualDisplayDevices();
    // The device list is read again on each transition, so a change since Run started makes it
    // fail instead of acting on another device.
    if (devices.Count != 1 || !string.Equals(devices[0], instance, StringComparison.OrdinalIgnoreCase)) return false;
    var result = CM_Locate_DevNodeW(out var node, instance, 0);
    if (result == 0) result = enabled
      ? CM_Enable_DevNode(node, 0)
      : CM_Disable_DevNode(node, CM_DISABLE_UI_NOT_OK | CM_DISABLE_PERSIST);
    DiagnosticLog.Write($"Virtual adapter {(enabled ? "enable" : "disable")}: result={result}");
    // Zero from the configuration manager calls means success; any other code is logged and
    // returned as false.
    return result == 0;
  }
}
