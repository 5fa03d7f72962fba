using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace DalreRo;

/// <summary>
/// Relays iPad and iPhone receivers over USB through Apple's usbmuxd service (Apple Mobile Device
/// Service): it listens for attached devices, opens a tunnel to the receiver's port on each and
/// relays it to the session listener on 127.0.0.1:hostPort. active(true) and active(false) follow
/// whether any relay runs. While usbmuxd is absent it retries quietly.
/// </summary>
public sealed class WindowsUsbTransport : IDisposable
{
    /// <summary>The port the receiver app listens on, on the device.</summary>
    public const ushort ReceiverPort = 47_300;
    /// <summary>
    /// These are the header fields Request writes. MaximumMessage caps a reply at 1,048,576 bytes,
    /// so Read refuses any length above that or below the 16-byte header.
    /// </summary>
    private const int PlistMessage = 8, PlistVersion = 1, HeaderLength = 16, MaximumMessage = 1 << 20;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
    private readonly Action<bool> active;
    private readonly IPEndPoint usbmuxd;
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Holds one cancellation source per attached device ID, each linked to the shutdown token.
    /// Every access is under lock(devices), because Listen and Dispose run on different threads.
    /// </summary>
    private readonly Dictionary<long, CancellationTokenSource> devices = new();
    /// <summary>
    /// Counts relays with both sockets open and is changed only through Interlocked. Its 0→1 and
    /// 1→0 transitions fire active.
    /// </summary>
    private int relays;
    private int tag;

    /// <summary>
    /// Defaults to usbmuxd's loopback endpoint on port 27015. The internal constructor accepts any
    /// other endpoint.
    /// </summary>
    public WindowsUsbTransport(Action<bool> active) : this(active, new IPEndPoint(IPAddress.Loopback, 27015)) { }

    internal WindowsUsbTransport(Action<bool> active, IPEndPoint usbmuxd)
    {
        this.active = active;
        this.usbmuxd = usbmuxd;
    }

    /// <summary>
    /// Listen runs on the thread pool until Dispose cancels shutdown, and nothing awaits or
    /// observes the task.
    /// </summary>
    public void Start(ushort hostPort) => _ = Task.Run(() => Listen(hostPort, shutdown.Token));

    /// <summary>Follows Attached and Detached messages, reconnecting while usbmuxd is absent.</summary>
    private async Task Listen(ushort hostPort, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(usbmuxd, token);
                var stream = client.GetStream();
                // The Listen request adds no entries of its own. From then on, every message read
                // on this connection is handled as a device event.
                await Request(stream, "Listen", [], token);
                // Read returns null when usbmuxd closes the connection, which ends this loop and
                // falls through to cancelling every relay.
                while (await Read(stream, token) is { } message)
                {
                    // Dictionary stores plist integers as long, so a DeviceID in any other form is
                    // skipped.
                    var id = message.GetValueOrDefault("DeviceID") as long?;
                    if (id is null) continue;
                    switch (message.GetValueOrDefault("MessageType"))
                    {
                        // A missing ConnectionType counts as USB, and any other connection type
                        // starts no relay.
                        case "Attached" when (message.GetValueOrDefault("Properties") as Dictionary<string, object>)
                            ?.GetValueOrDefault("ConnectionType") as string is null or "USB":
                            lock (devices)
                            {
                                // A repeated Attached for a known ID is ignored, so one device
                                // never gets two relays. The break here only leaves the switch.
                                if (devices.ContainsKey(id.Value)) break;
                                // Linking to the listener's token lets both Detached and Dispose
                                // stop this device's relay.
                                var device = CancellationTokenSource.CreateLinkedTokenSource(token);
                                devices[id.Value] = device;
                                _ = Task.Run(() => Relay(id.Value, hostPort, device.Token));
                            }
                            break;
                        case "Detached":
                            // A Detached message for an unknown ID does nothing. Remove and Cancel
                            // take the same lock as the insert above.
                            lock (devices) if (devices.Remove(id.Value, out var detached)) detached.Cancel();
                            break;
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception) when (exception is IOException or SocketException or InvalidDataException)
            {
                // No iTunes or Apple device support installed: try again later, without a status.
            }
            // This is reached after usbmuxd closes or a connection error. Emptying the table means
            // that Attached messages after reconnecting start fresh relays, instead of being
            // ignored as duplicates.
            lock (devices)
            {
                foreach (var device in devices.Values) device.Cancel();
                devices.Clear();
            }
            // Retries every 2 seconds, twice RetryDelay. Cancellation during the wait ends Listen.
            try { await Task.Delay(RetryDelay * 2, token); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Opens the receiver's port on one device and relays each tunnel until the device detaches.</summary>
    private async Task Relay(long device, ushort hostPort, CancellationToken token)
    {
        // Each pass opens at most one tunnel and ends with the one-second delay. The token is this
        // device's linked source.
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var tunnel = new TcpClient();
                // Every tunnel needs its own usbmuxd connection, because after a successful
                // Connect this socket carries the device's raw bytes.
                await tunnel.ConnectAsync(usbmuxd, token);
                var stream = tunnel.GetStream();
                // usbmuxd takes the port in network byte order.
                await Request(stream, "Connect", [("DeviceID", device),
                    ("PortNumber", (long)BinaryPrimitives.ReverseEndianness(ReceiverPort))], token);
                // Number 0 in the reply means the Connect succeeded. For example, ReceiverPort
                // 47300 (0xB8C4) goes out as 0xC4B8, which is 50360. Any other reply, or a closed
                // connection, skips straight to the retry delay.
                if (await Read(stream, token) is { } result && result.GetValueOrDefault("Number") is 0L)
                {
                    using var host = new TcpClient();
                    // The host listener must already be up. A refused connection raises
                    // SocketException, which is logged, and the tunnel is retried a second later.
                    await host.ConnectAsync(IPAddress.Loopback, hostPort, token);
                    host.NoDelay = true;
                    // Only the first concurrent relay reports active(true). The finally below
                    // reports active(false) when the last relay ends, even if a step inside
                    // throws.
                    if (Interlocked.Increment(ref relays) == 1) active(true);
                    try
                    {
                        using var ended = CancellationTokenSource.CreateLinkedTokenSource(token);
                        var hostStream = host.GetStream();
                        // WhenAny returns as soon as either direction ends, since Pump swallows
                        // its own stream errors. Cancelling ended then stops the other direction
                        // before the using declarations close both sockets.
                        await Task.WhenAny(Pump(stream, hostStream, ended.Token), Pump(hostStream, stream, ended.Token));
                        ended.Cancel();
                    }
                    finally { if (Interlocked.Decrement(ref relays) == 0) active(false); }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception) when (exception is IOException or SocketException or InvalidDataException)
            {
                // Relay failures are logged, unlike Listen's, and the loop tries the same device
                // again.
                DiagnosticLog.Write("USB relay: " + exception.Message);
            }
            // The receiver's port may be closed for now; try again while the device stays attached.
            try { await Task.Delay(RetryDelay, token); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Copies until from reports end of stream. IO, cancellation and disposal errors end the copy
    /// quietly, so the relay's WhenAny sees a normal completion.
    /// </summary>
    private static async Task Pump(Stream from, Stream to, CancellationToken token)
    {
        var buffer = new byte[65536];
        try
        {
            int count;
            while ((count = await from.ReadAsync(buffer, token)) > 0) await to.WriteAsync(buffer.AsMemory(0, count), token);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>A usbmux plist message: 16-byte little-endian header (length, version, type, tag) and an XML plist.</summary>
    private async Task Request(Stream stream, string messageType, (string Key, object Value)[] entries, CancellationToken token)
    {
        // The fixed entries come first, then the caller's. A long value becomes an integer
        // element, and anything else becomes a string element holding its text.
        var body = new XElement("dict", new[] { ("MessageType", (object)messageType), ("ProgName", "Pelbevan"),
            ("ClientVersionString", "Pelbevan") }.Concat(entries).SelectMany(entry => new[] { new XElement("key", entry.Item1),
            entry.Item2 is long number ? new XElement("integer", number) : new XElement("string", entry.Item2) }));
        var payload = System.Text.Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("plist", new XAttribute("version", "1.0"), body)).ToString());
        // The length at offset 0 includes the header, so a 300-byte payload gives 316.
        var message = new byte[HeaderLength + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), PlistVersion);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), PlistMessage);
        // The tag is incremented atomically because relays for several devices can send Connect at
        // the same time.
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), Interlocked.Increment(ref tag));
        payload.CopyTo(message, HeaderLength);
        await stream.WriteAsync(message, token);
    }

    /// <summary>The next message's top-level dictionary, or null when usbmuxd closed the connection.</summary>
    private static async Task<Dictionary<string, object>?> Read(Stream stream, CancellationToken token)
    {
        var header = new byte[HeaderLength];
        // Running out of data before a full header means usbmuxd closed the connection, which is
        // reported as null. Running out mid-payload instead throws EndOfStreamException, an
        // IOException that the callers catch.
        try { await stream.ReadExactlyAsync(header, token); }
        catch (EndOfStreamException) { return null; }
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A length of exactly 16 gives an empty payload, which then fails to parse and surfaces as
        // InvalidDataException.
        if (length < HeaderLength || length > MaximumMessage) throw new InvalidDataException("usbmux length");
        var payload = new byte[length - HeaderLength];
        await stream.ReadExactlyAsync(payload, token);
        try
        {
            // Only the dict child of the root element is read. XML errors are rewrapped below so
            // that the callers' exception filters catch them.
            var dict = XDocument.Parse(System.Text.Encoding.UTF8.GetString(payload)).Root?.Element("dict")
                ?? throw new InvalidDataException("usbmux plist");
            return Dictionary(dict);
        }
        catch (System.Xml.XmlException exception) { throw new InvalidDataException("usbmux plist", exception); }
    }

    private static Dictionary<string, object> Dictionary(XElement dict)
    {
        var values = new Dictionary<string, object>();
        foreach (var key in dict.Elements("key"))
        {
            // A key's value is the next sibling element. A trailing key with no value is dropped,
            // and a repeated key keeps its last value.
            if (key.ElementsAfterSelf().FirstOrDefault() is not { } value) continue;
            // Integers become long, nested dicts recurse and true/false become bool. Every other
            // element keeps only its text content.
            values[key.Value] = value.Name.LocalName switch
            {
                "integer" => long.Parse(value.Value, System.Globalization.CultureInfo.InvariantCulture),
                "dict" => Dictionary(value),
                "true" => true,
                "false" => false,
                _ => value.Value
            };
        }
        return values;
    }

    public void Dispose()
    {
        // Cancelling shutdown also cancels every device source linked to it, which stops both
        // Listen and the relays.
        try { shutdown.Cancel(); } catch (ObjectDisposedException) { }
        lock (devices) devices.Clear();
    }
}
