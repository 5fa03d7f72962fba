// Stand-in for Apple's usbmuxd service (Apple Mobile Device Service), for WindowsUsbTransport's tests:
// it speaks the usbmux plist framing on a loopback port and answers by message type. Listen gets its
// Result and then one attached USB device; Connect to that device on a port the test opened gets
// Result 0 and becomes a tunnel that the test plays the receiver on; any other Connect is refused.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using System.Xml.Linq;

namespace DalreRo.Tests;

internal sealed class UsbmuxdStub : IDisposable
{
    public const long DeviceID = 7;
    /// <summary>usbmux Result numbers: done, unknown request, unknown device, connection refused.</summary>
    private const long Ok = 0, BadCommand = 1, BadDevice = 2, ConnectionRefused = 3;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly Channel<NetworkStream> tunnels = Channel.CreateUnbounded<NetworkStream>();
    private readonly List<TcpClient> clients = [];

    public UsbmuxdStub()
    {
        listener.Start();
        _ = Task.Run(Accept);
    }

    public IPEndPoint EndPoint => (IPEndPoint)listener.LocalEndpoint;

    private readonly HashSet<int> listening = [];

    /// <summary>Released for each Connect that was refused.</summary>
    public SemaphoreSlim Refused { get; } = new(0);

    /// <summary>The receiver on the device starts listening on port (host byte order).</summary>
    public void Open(int port)
    {
        lock (listening) listening.Add(port);
    }

    public Task<NetworkStream> NextTunnel(TimeSpan timeout) => tunnels.Reader.ReadAsync(new CancellationTokenSource(timeout).Token).AsTask();

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            lock (clients) clients.Add(client);
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        var stream = client.GetStream();
        var header = new byte[16];
        await stream.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 16];
        await stream.ReadExactlyAsync(body);
        var values = XDocument.Parse(Encoding.UTF8.GetString(body)).Root!.Element("dict")!.Elements("key")
            .ToDictionary(key => key.Value, key => ((XElement)key.NextNode!).Value);
        var tag = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
        switch (values["MessageType"])
        {
            case "Listen":
                await Send(stream, tag, ("MessageType", "Result"), ("Number", Ok));
                await Send(stream, 0, ("MessageType", "Attached"), ("DeviceID", DeviceID),
                    ("Properties", new XElement("dict", new XElement("key", "ConnectionType"), new XElement("string", "USB"))));
                break;
            case "Connect":
                var port = BinaryPrimitives.ReverseEndianness((ushort)long.Parse(values["PortNumber"]));
                bool open;
                lock (listening) open = listening.Contains(port);
                var result = long.Parse(values["DeviceID"]) != DeviceID ? BadDevice : open ? Ok : ConnectionRefused;
                await Send(stream, tag, ("MessageType", "Result"), ("Number", result));
                if (result == Ok) await tunnels.Writer.WriteAsync(stream);
                else Refused.Release();
                break;
            default:
                await Send(stream, tag, ("MessageType", "Result"), ("Number", BadCommand));
                break;
        }
    }

    private static async Task Send(NetworkStream stream, int tag, params (string Key, object Value)[] entries)
    {
        var dict = new XElement("dict", entries.SelectMany(entry => new object[] { new XElement("key", entry.Key),
            entry.Value switch { long n => new XElement("integer", n), XElement e => e, var v => new XElement("string", v) } }));
        var body = Encoding.UTF8.GetBytes(new XElement("plist", dict).ToString());
        var message = new byte[16 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), 8);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), tag);
        body.CopyTo(message, 16);
        await stream.WriteAsync(message);
    }

    public void Dispose()
    {
        listener.Stop();
        lock (clients) foreach (var client in clients) client.Dispose();
    }
}
