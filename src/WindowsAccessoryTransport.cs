/*
 * Finds Android phones through libusb, switches a chosen one into Android Open Accessory mode, and
 * relays its bulk endpoints to a loopback TCP port. Refresh enumerates on a worker thread and
 * publishes Devices. Start stops any earlier session, waits for that session's cleanup, then runs
 * Relay with mode switching allowed; on a libusb failure it retries once, accepting only a phone
 * already in accessory mode. Stop increments a generation counter so late completions from an old
 * session cannot overwrite current state, and hands cancellation and disposal to a background
 * cleanup task that the next Start awaits. Every state change is sent to the WPF dispatcher as one
 * notification that all properties changed.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DalreRo;

// Android Open Accessory transport for Windows.
// libusb enumerates the device, switches it to accessory mode and relays bulk data to a loopback TCP port.
public sealed class WindowsAccessoryTransport : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Id is the bus and port path built by Path, so Open can find the same physical port again
    /// after the phone re-enumerates with new IDs.
    /// </summary>
    public sealed record Device(string Id, ushort Vendor, ushort Product, string Serial = "")
    {
        public string DisplayName => Vendor switch { 0x12D1 => "Huawei", 0x04E8 => "Samsung", 0x2717 => "Xiaomi", _ => "Android" };
        public string Label => DisplayName + " · USB " + Id;
        public override string ToString() => Label;
    }
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Enumeration and relay failures are tracked separately, so Unavailable stays true until the
    /// path that failed clears its own flag.
    /// </summary>
    bool enumerationUnavailable;
    bool relayUnavailable;
    public IReadOnlyList<Device> Devices { get; private set; } = [];
    public bool Running { get; private set; }
    public bool Prepared { get; private set; }
    public bool Unavailable => enumerationUnavailable || relayUnavailable;
    CancellationTokenSource cancellation;
    Task worker;
    Task cleanup = Task.CompletedTask;
    /// <summary>
    /// Every Stop increments this; worker finally blocks and Ready callbacks compare their captured
    /// copy, so only the current session writes Running and Prepared.
    /// </summary>
    int generation;
    /// <summary>
    /// Refresh publishes its result only if this has not changed while it ran; Dispose increments
    /// it so in-flight results are dropped.
    /// </summary>
    int refreshGeneration;
    int refreshing;
    /// <summary>
    /// A null property name tells bindings that every property changed; BeginInvoke posts without
    /// blocking, so worker threads can call this.
    /// </summary>
    void Changed() => System.Windows.Application.Current.Dispatcher.BeginInvoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)));
    public async void Refresh()
    {
        // A call made while a refresh is running returns at once; it is not queued.
        if (Interlocked.Exchange(ref refreshing, 1) != 0) return;
        int version = ++refreshGeneration;
        try
        {
            // Each enumeration opens its own libusb context through WithContext; ToArray drains
            // the lazy Enumerate before that context is exited.
            var devices = await Task.Run(() => WithContext(ctx => Enumerate(ctx).ToArray()));
            // A stale result returns before Changed, but finally still clears the refreshing
            // guard.
            if (version != refreshGeneration) return;
            Devices = devices;
            enumerationUnavailable = false;
        }
        catch
        {
            // Any failure, including a failed libusb_init, leaves an empty list and marks
            // enumeration unavailable.
            if (version != refreshGeneration) return;
            Devices = [];
            enumerationUnavailable = true;
        }
        finally { Volatile.Write(ref refreshing, 0); }
        Changed();
    }
    public void Start(Device device, ushort hostPort)
    {
        // Stopping first turns any running session into the cleanup task captured next, so the two
        // sessions never hold the device at the same time.
        Stop();
        var previous = cleanup;
        // Read after Stop's increment, so it matches generation until the next Stop or Start.
        int version = generation;
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        Running = true;
        Prepared = false;
        relayUnavailable = false;
        Changed();
        // Awaiting the previous cleanup makes the old session release its interface before this
        // one opens the device. On a UsbAccessException the worker waits 200 ms and retries once
        // with switching disabled; other exceptions end the session. The finally resets state only
        // if no Stop has run since, and sets relayUnavailable when the session ended without
        // cancellation.
        worker = Task.Run(async () => {
            try { await previous; if (token.IsCancellationRequested) return; await Relay(device, hostPort, true, token); }
            catch (UsbAccessException) { await Task.Delay(200); if (!token.IsCancellationRequested) await Relay(device, hostPort, false, token); }
            finally { if (generation == version) { Running = false; Prepared = false; relayUnavailable = !token.IsCancellationRequested; Changed(); } }
        });
    }
    /// <summary>
    /// The optional prepare callback runs before the old token is cancelled, so it can still use
    /// the live relay.
    /// </summary>
    public void Stop(Func<Task> prepare = null)
    {
        // Incremented before anything else so the old worker's finally sees a mismatch and leaves
        // the state to this method.
        generation++;
        var old = cancellation;
        cancellation = null;
        var oldWorker = worker ?? Task.CompletedTask;
        // With no earlier session, cleanup keeps its previous task.
        if (old is not null) cleanup = FinishStopAsync(old, oldWorker, prepare);
        worker = null;
        Running = false;
        Prepared = false;
        relayUnavailable = false;
        Changed();
    }
    /// <summary>
    /// prepare and the worker share one 750 ms budget. For example, if prepare takes 300 ms, the
    /// worker gets about 450 ms to finish on its own. Timeouts and errors are swallowed, and
    /// cancellation always fires.
    /// </summary>
    static async Task FinishStopAsync(CancellationTokenSource old, Task oldWorker, Func<Task> prepare)
    {
        try
        {
            if (prepare is not null)
            {
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                await prepare().WaitAsync(TimeSpan.FromMilliseconds(750));
                var remaining = TimeSpan.FromMilliseconds(750) - System.Diagnostics.Stopwatch.GetElapsedTime(started);
                if (remaining > TimeSpan.Zero) await oldWorker.WaitAsync(remaining);
            }
        }
        catch { }
        finally { old.Cancel(); }
        // Waits for the worker with no time limit and ignores its exception, so the source is
        // disposed only after nothing can still use its token.
        try { await oldWorker; } catch { }
        old.Dispose();
    }
    /// <summary>
    /// Invalidates any in-flight Refresh and stops the session, without awaiting cleanup.
    /// </summary>
    public void Dispose() { refreshGeneration++; Stop(); }
    
    /// <summary>
    /// libusb_exit runs even if the action throws; a failed libusb_init throws UsbAccessException
    /// before the action runs.
    /// </summary>
    static T WithContext<T>(Func<IntPtr, T> action)
    {
        Check(Native.libusb_init(out var ctx));
        try { return action(ctx); }
        finally { Native.libusb_exit(ctx); }
    }
    /// <summary>
    /// Only devices with these vendor IDs are listed; UsbAccessoryProtocol exposes the same check.
    /// </summary>
    internal static bool Android(ushort vendor) => vendor is 0x18D1 or 0x04E8 or 0x0BB4 or 0x0FCE or 0x1004 or 0x12D1 or 0x22D9 or 0x2717 or 0x2A70 or 0x2D95;
    /// <summary>
    /// Bus number plus port chain: bus 2 with ports 1 then 4 gives "2:1.4". A zero or negative
    /// count, which includes a chain longer than the 8-byte buffer, returns null, and the caller
    /// skips that device.
    /// </summary>
    static string Path(IntPtr device)
    {
        var ports = new byte[8];
        var length = Native.libusb_get_port_numbers(device, ports, ports.Length);
        if (length <= 0) return null;
        return Native.libusb_get_bus_number(device) + ":" + string.Join(".", ports.Take(length));
    }
    static IEnumerable<Device> Enumerate(IntPtr ctx)
    {
        // A negative count is a libusb error code; in that case no list is allocated.
        var count = Native.libusb_get_device_list(ctx, out var list).ToInt64();
        if (count < 0) throw new IOException("USB enumeration unavailable");
        try
        {
            for (var i = 0; i < count; i++)
            {
                // The list is a native array of device pointers, read one pointer width at a time.
                var device = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                if (Native.libusb_get_device_descriptor(device, out var d) != 0 || !Android(d.Vendor)) continue;
                var id = Path(device);
                if (id is null) continue;
                var serial = "";
                // Reading the serial is best effort: if the device cannot be opened, the serial
                // stays empty and the device is still listed.
                if (d.Serial != 0 && Native.libusb_open(device, out var handle) == 0)
                {
                    try { serial = ReadSerial(handle, d.Serial); }
                    finally { Native.libusb_close(handle); }
                }
                // Because this yield is inside try/finally, the list is freed only when
                // enumeration completes or the enumerator is disposed.
                yield return new Device(id, d.Vendor, d.Product, serial);
            }
        }
        finally { Native.libusb_free_device_list(list, 1); }
    }
    /// <summary>
    /// Matches only by port path and then decides: a device on that path already in accessory mode
    /// is accepted whatever the selection's IDs, because switching changes them. Any other device
    /// needs accessoryOnly false, the same vendor and product, and the stored serial if one was
    /// recorded. The caller owns and must close the returned handle.
    /// </summary>
    static IntPtr Open(IntPtr ctx, Device selection, bool accessoryOnly, out Native.DeviceDescriptor descriptor)
    {
        descriptor = default;
        var count = Native.libusb_get_device_list(ctx, out var list).ToInt64();
        if (count < 0) throw new IOException("USB enumeration unavailable");
        try
        {
            for (var i = 0; i < count; i++)
            {
                var device = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                if (Path(device) != selection.Id || Native.libusb_get_device_descriptor(device, out var d) != 0) continue;
                var accessory = d.Vendor == UsbAccessoryProtocol.GoogleVendor && UsbAccessoryProtocol.IsApprovedAccessoryProduct(d.Product);
                // Returns instead of continuing, because a port path identifies at most one
                // device.
                if (!accessory && (accessoryOnly || d.Vendor != selection.Vendor || d.Product != selection.Product)) return IntPtr.Zero;
                Check(Native.libusb_open(device, out var handle));
                // A different serial means another phone is now on the same port.
                if (!accessory && !string.IsNullOrEmpty(selection.Serial) && ReadSerial(handle, d.Serial) != selection.Serial) { Native.libusb_close(handle); return IntPtr.Zero; }
                descriptor = d;
                return handle;
            }
        }
        finally { Native.libusb_free_device_list(list, 1); }
        return IntPtr.Zero;
    }
    /// <summary>
    /// Zero and positive values, such as byte counts, pass; only negative libusb codes throw.
    /// </summary>
    static void Check(int status)
    {
        if (status < 0) throw new UsbAccessException(status);
    }
    /// <summary>
    /// This separate type lets Start retry on libusb failures but not on protocol IOExceptions.
    /// </summary>
    sealed class UsbAccessException(int status) : IOException() { public int Status { get; } = status; }
    /// <summary>
    /// Index 0 means no string; reads at most 256 bytes and returns an empty string on error.
    /// </summary>
    static string ReadSerial(IntPtr handle, byte index)
    {
        if (index == 0) return "";
        var buffer = new byte[256];
        var length = Native.libusb_get_string_descriptor_ascii(handle, index, buffer, buffer.Length);
        return length <= 0 ? "" : Encoding.UTF8.GetString(buffer, 0, Math.Min(length, buffer.Length));
    }
    /// <summary>
    /// Owns one libusb context for the whole session. The finally releases the interface, closes
    /// the handle and exits the context in that order, whichever step failed.
    /// </summary>
    async Task Relay(Device selection, ushort hostPort, bool allowSwitch, CancellationToken token)
    {
        // Captured so Ready drops posts that arrive after a Stop.
        var relayGeneration = generation;
        Check(Native.libusb_init(out var ctx));
        IntPtr h = IntPtr.Zero; int claimed = -1;
        void Ready(bool value) => System.Windows.Application.Current.Dispatcher.BeginInvoke(() => {
            if (generation != relayGeneration) return;
            Prepared = value;
            Changed();
        });
        try
        {
            token.ThrowIfCancellationRequested();
            h = Open(ctx, selection, !allowSwitch, out var d);
            if (h == IntPtr.Zero) throw new IOException("Selected USB device unavailable");
            // A device not yet in accessory mode goes through the AOA handshake: check the
            // protocol, send the identity strings, start, then wait for it to reappear.
            if (d.Vendor != UsbAccessoryProtocol.GoogleVendor || !UsbAccessoryProtocol.IsApprovedAccessoryProduct(d.Product))
            {
                var protocol = new byte[2];
                // Request 51 returns the AOA protocol version as two little-endian bytes; only
                // versions 1 and 2 are accepted.
                if (Native.libusb_control_transfer(h, 0xC0, 51, 0, 0, protocol, 2, 2000) != 2 || protocol[1] != 0 || protocol[0] is < 1 or > 2) throw new IOException("AOA unavailable");
                // Sent as AOA string indices 0 through 5 in order: manufacturer, model,
                // description, version, URI and serial.
                string[] identity = ["Pelbevan", "Pelbevan Display", "Encrypted display transport", "1.0", "https://display.example", "Pelbevan-AOA"];
                for (ushort i = 0; i < identity.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Each string is sent null-terminated.
                    var bytes = Encoding.UTF8.GetBytes(identity[i] + "\0");
                    if (Native.libusb_control_transfer(h, 0x40, 52, 0, i, bytes, (ushort)bytes.Length, 2000) != bytes.Length) throw new IOException("AOA identity rejected");
                }
                token.ThrowIfCancellationRequested();
                // Request 53 starts accessory mode. The phone disconnects and re-enumerates, so
                // the old handle is closed.
                Check(Native.libusb_control_transfer(h, 0x40, 53, 0, 0, [], 0, 2000));
                Native.libusb_close(h); h = IntPtr.Zero;
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                // Polls every 200 ms for up to 15 s. accessoryOnly is true here, so only the
                // re-enumerated accessory on the same port path matches.
                while (System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds < 15)
                {
                    token.ThrowIfCancellationRequested();
                    h = Open(ctx, selection, true, out d);
                    if (h != IntPtr.Zero) break;
                    await Task.Delay(200, token);
                }
                if (h == IntPtr.Zero) throw new IOException("Accessory did not appear");
            }
            var endpoint = Endpoints(h);
            Check(Native.libusb_claim_interface(h, endpoint.interface_));
            claimed = endpoint.interface_;
            // Prepared goes true once the interface is claimed, before any data arrives.
            Ready(true);
            DiagnosticLog.Write("USB_SESSION stage=prepared");
            var first = new byte[16384];
            int received;
            // Polls in 500 ms steps until the phone sends data; -7 is libusb's timeout code and
            // means keep waiting. The loopback socket opens only after this.
            do
            {
                token.ThrowIfCancellationRequested();
                var result = Native.libusb_bulk_transfer(h, endpoint.input, first, first.Length, out received, 500);
                if (result != 0 && result != -7) Check(result);
                if (received < 0 || received > first.Length) throw new IOException("Invalid USB read");
            } while (received == 0);
            token.ThrowIfCancellationRequested();
            // Log-only header peek: byte 0 is the type, bytes 1–2 the version and bytes 3–4 the
            // length, both big-endian, or -1 if too short. For example, [1,0,2,0,16] logs type 1,
            // version 2, length 16.
            var version = received >= 3 ? first[1] << 8 | first[2] : -1;
            var length = received >= 5 ? first[3] << 8 | first[4] : -1;
            DiagnosticLog.Write($"USB_SESSION firstInput bytes={received} type={first[0]} version={version} length={length}");
            using var host = new System.Net.Sockets.TcpClient();
            await host.ConnectAsync(System.Net.IPAddress.Loopback, hostPort, token);
            host.NoDelay = true;
            DiagnosticLog.Write("USB_SESSION stage=loopback_connected");
            // The first chunk is forwarded so the bytes read while waiting are not lost.
            await host.GetStream().WriteAsync(first.AsMemory(0, received), token);
            // Linked so either pump can stop the other without cancelling the caller's token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Pumps USB to TCP. The 500 ms bulk timeout makes it check for cancellation at least
            // that often.
            async Task ReadUsb()
            {
                var bytes = new byte[16384];
                while (!linked.IsCancellationRequested)
                {
                    var result = Native.libusb_bulk_transfer(h, endpoint.input, bytes, bytes.Length, out var n, 500);
                    if (result != 0 && result != -7) Check(result);
                    if (n < 0 || n > bytes.Length) throw new IOException("Invalid USB read");
                    if (n > 0) await host.GetStream().WriteAsync(bytes.AsMemory(0, n), linked.Token);
                }
            }
            // Pumps TCP to USB and returns when the TCP peer closes its end.
            async Task WriteUsb()
            {
                var bytes = new byte[16384];
                while (!linked.IsCancellationRequested)
                {
                    var n = await host.GetStream().ReadAsync(bytes, linked.Token);
                    if (n == 0) return;
                    var offset = 0;
                    var started = System.Diagnostics.Stopwatch.GetTimestamp();
                    while (offset < n)
                    {
                        linked.Token.ThrowIfCancellationRequested();
                        // The native call writes from index 0, so the unsent rest is copied each
                        // time; partial transfers advance offset.
                        var chunk = bytes.AsSpan(offset, n - offset).ToArray();
                        var result = Native.libusb_bulk_transfer(h, endpoint.output, chunk, chunk.Length, out var transferred, 500);
                        if (transferred < 0 || transferred > chunk.Length) throw new IOException("Invalid USB write");
                        offset += transferred;
                        // Timeout is only a polling interval. A peer that stops consuming is the failure,
                        // not a slow USB write, so the deadline spans the whole buffer.
                        if (result != 0 && result != -7) Check(result);
                        if (System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds >= 15) throw new IOException("USB write timeout");
                    }
                    // When a write fills whole packets, for example 1024 bytes with 512-byte
                    // packets, a zero-length packet marks the end of the transfer for the device.
                    if (n % endpoint.packet == 0) Check(Native.libusb_bulk_transfer(h, endpoint.output, bytes, 0, out _, 500));
                }
            }
            var input = Task.Run(ReadUsb);
            var output = Task.Run(WriteUsb);
            // The first pump to finish ends the session; cancelling and closing the socket end the
            // other pump's pending socket operation, and WhenAll then rethrows any error.
            await Task.WhenAny(input, output);
            DiagnosticLog.Write("USB_SESSION stage=relay_closing");
            linked.Cancel();
            host.Close();
            await Task.WhenAll(input, output);
        }
        finally
        {
            Ready(false);
            if (claimed >= 0) Native.libusb_release_interface(h, claimed);
            if (h != IntPtr.Zero) Native.libusb_close(h);
            Native.libusb_exit(ctx);
        }
    }
    /// <summary>
    /// Collects the alternate-0 interfaces with class and subclass 0xFF and protocol 0 that have
    /// both bulk directions and a packet size of 1–1024. Exactly one must match; none or several
    /// throws.
    /// </summary>
    static (int interface_, byte input, byte output, int packet) Endpoints(IntPtr handle)
    {
        Check(Native.libusb_get_active_config_descriptor(Native.libusb_get_device(handle), out var configPtr));
        try
        {
            var config = Marshal.PtrToStructure<Native.ConfigDescriptor>(configPtr);
            var found = new List<(int, byte, byte, int)>();
            for (var i = 0; i < config.InterfaceCount; i++)
            {
                var face = Marshal.PtrToStructure<Native.Interface>(config.Interfaces + i * Marshal.SizeOf<Native.Interface>());
                for (var alt = 0; alt < face.Count; alt++)
                {
                    var descriptor = Marshal.PtrToStructure<Native.InterfaceDescriptor>(face.Alternates + alt * Marshal.SizeOf<Native.InterfaceDescriptor>());
                    if (descriptor.Class != 0xFF || descriptor.Subclass != 0xFF || descriptor.Protocol != 0 || descriptor.Alternate != 0) continue;
                    byte input = 0, output = 0; int packet = 0;
                    for (var e = 0; e < descriptor.EndpointCount; e++)
                    {
                        var endpoint = Marshal.PtrToStructure<Native.EndpointDescriptor>(descriptor.Endpoints + e * Marshal.SizeOf<Native.EndpointDescriptor>());
                        // The low two attribute bits equal to 2 mean a bulk endpoint.
                        if ((endpoint.Attributes & 3) != 2) continue;
                        // Keep both bulk endpoints from the same interface; reject unbounded packets.
                        if ((endpoint.Address & 0x80) != 0) input = endpoint.Address;
                        else { output = endpoint.Address; packet = endpoint.Packet & 0x7FF; }
                    }
                    // packet was masked with 0x7FF to drop the extra-transaction bits, so 0x0200
                    // gives 512.
                    if (input != 0 && output != 0 && packet is > 0 and <= 1024) found.Add(((int)descriptor.Number, input, output, packet));
                }
            }
            if (found.Count != 1) throw new IOException("Ambiguous accessory interface");
            return found[0];
        }
        finally { Native.libusb_free_config_descriptor(configPtr); }
    }
    /// <summary>
    /// Entry points of the native libusb library, with its default calling convention.
    /// </summary>
    internal static class Native
    {
        const string Library = "libusb-1.0.dll";
        [DllImport(Library)] internal static extern int libusb_init(out IntPtr ctx);
        [DllImport(Library)] internal static extern void libusb_exit(IntPtr ctx);
        [DllImport(Library)] internal static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport(Library)] internal static extern void libusb_free_device_list(IntPtr list, int unref);
        [DllImport(Library)] internal static extern int libusb_get_device_descriptor(IntPtr device, out DeviceDescriptor descriptor);
        [DllImport(Library)] internal static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, [Out] byte[] bytes, int length);
        [DllImport(Library)] internal static extern byte libusb_get_bus_number(IntPtr device);
        [DllImport(Library)] internal static extern int libusb_get_port_numbers(IntPtr device, [Out] byte[] ports, int length);
        [DllImport(Library)] internal static extern int libusb_open(IntPtr device, out IntPtr handle);
        [DllImport(Library)] internal static extern void libusb_close(IntPtr handle);
        [DllImport(Library)] internal static extern IntPtr libusb_get_device(IntPtr handle);
        [DllImport(Library)] internal static extern int libusb_get_active_config_descriptor(IntPtr device, out IntPtr config);
        [DllImport(Library)] internal static extern void libusb_free_config_descriptor(IntPtr config);
        [DllImport(Library)] internal static extern int libusb_claim_interface(IntPtr handle, int face);
        [DllImport(Library)] internal static extern int libusb_release_interface(IntPtr handle, int face);
        [DllImport(Library)] internal static extern int libusb_control_transfer(IntPtr handle, byte type, byte request, ushort value, ushort index, [In,Out] byte[] bytes, ushort length, uint timeout);
        [DllImport(Library)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, [In,Out] byte[] bytes, int length, out int transferred, uint timeout);
        // Struct layouts follow the libusb public headers.
        internal struct DeviceDescriptor { public byte Length, Type; public ushort Usb; public byte Class, Subclass, Protocol, MaxPacket; public ushort Vendor, Product, Device; public byte Manufacturer, Name, Serial, Configurations; }
        /// <summary>
        /// Read through PtrToStructure, so field order and types must keep matching the native
        /// layouts.
        /// </summary>
        internal struct ConfigDescriptor { public byte Length, Type; public ushort TotalLength; public byte InterfaceCount, Value, Name, Attributes, Power; public IntPtr Interfaces, Extra; public int ExtraLength; }
        internal struct Interface { public IntPtr Alternates; public int Count; }
        internal struct InterfaceDescriptor { public byte Length, Type, Number, Alternate, EndpointCount, Class, Subclass, Protocol, Name; public IntPtr Endpoints, Extra; public int ExtraLength; }
        internal struct EndpointDescriptor { public byte Length, Type, Address, Attributes; public ushort Packet; public byte Interval, Refresh, SyncAddress; public IntPtr Extra; public int ExtraLength; }
    }
}

/// <summary>Android Open Accessory identifiers shared by the transport and the USB policy.</summary>
public static class UsbAccessoryProtocol
{
    /// <summary>
    /// Combined with the approved product IDs, this identifies a phone that has already switched to
    /// accessory mode.
    /// </summary>
    public const ushort GoogleVendor = 0x18D1;

    /// <summary>0x2D00 is accessory mode, 0x2D01 accessory mode with ADB.</summary>
    public static bool IsApprovedAccessoryProduct(ushort product) => product is 0x2D00 or 0x2D01;

    /// <summary>A vendor whose phones the transport enumerates.</summary>
    public static bool IsCandidateDeviceClass(ushort vendor) => WindowsAccessoryTransport.Android(vendor);
}
