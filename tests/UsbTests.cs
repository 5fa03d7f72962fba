using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DalreRo.Tests;

public class UsbTests
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task AppleReceiverIsRelayedBothWaysUntilTheDeviceSideCloses()
    {
        using var usbmuxd = new UsbmuxdStub();
        var host = new TcpListener(IPAddress.Loopback, 0);
        host.Start();
        var states = new List<bool>();
        var changed = new SemaphoreSlim(0);
        using var transport = new WindowsUsbTransport(active => { lock (states) states.Add(active); changed.Release(); }, usbmuxd.EndPoint);
        transport.Start((ushort)((IPEndPoint)host.LocalEndpoint).Port);

        var device = await usbmuxd.NextTunnel(Timeout);
        using var session = await host.AcceptTcpClientAsync().WaitAsync(Timeout);
        Assert.True(await changed.WaitAsync(Timeout));
        Assert.Equal([true], states);
        Assert.Equal(WindowsUsbTransport.ReceiverPort, usbmuxd.RequestedPorts[0]);

        await device.WriteAsync("hello"u8.ToArray());
        var buffer = new byte[5];
        await session.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(Timeout);
        Assert.Equal("hello"u8.ToArray(), buffer);
        await session.GetStream().WriteAsync("world"u8.ToArray());
        await device.ReadExactlyAsync(buffer).AsTask().WaitAsync(Timeout);
        Assert.Equal("world"u8.ToArray(), buffer);

        device.Close();
        Assert.True(await changed.WaitAsync(Timeout));
        Assert.Equal([true, false], states);

        // The device stays attached, so the relay comes back; Dispose ends it.
        var again = await usbmuxd.NextTunnel(Timeout);
        using var second = await host.AcceptTcpClientAsync().WaitAsync(Timeout);
        Assert.True(await changed.WaitAsync(Timeout));
        transport.Dispose();
        Assert.True(await changed.WaitAsync(Timeout));
        Assert.Equal([true, false, true, false], states);
        Assert.Equal(0, await second.GetStream().ReadAsync(buffer).AsTask().WaitAsync(Timeout));
        host.Stop();
    }
}
