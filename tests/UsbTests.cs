/*
 * Drives the USB transports against a local multiplexer stub and a loopback listener that plays
 * the host. The relay waits for the device side, copies bytes both ways, reports each session
 * start and end through its callback, and reconnects until it is disposed. A second class checks
 * the auto-connect policy: how devices match by serial or by port, when the user must pick one,
 * and when Next offers a device.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DalreRo.Tests;

public class UsbTests
{
    /// <summary>
    /// Every wait is bounded, so a relay that never arrives fails the test instead of hanging it.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task AppleReceiverIsRelayedBothWaysUntilTheDeviceSideCloses()
    {
        using var usbmuxd = new UsbmuxdStub();
        // Port 0 lets the system choose a free port, which is then passed to Start.
        var host = new TcpListener(IPAddress.Loopback, 0);
        host.Start();
        var states = new List<bool>();
        var changed = new SemaphoreSlim(0);
        // The callback records each active flag under a lock and releases the semaphore once per
        // change, so each changed.WaitAsync covers exactly one transition.
        using var transport = new WindowsUsbTransport(active => { lock (states) states.Add(active); changed.Release(); }, usbmuxd.EndPoint);
        transport.Start((ushort)((IPEndPoint)host.LocalEndpoint).Port);

        // Until the receiver listens on the device its Connect is refused and retried, and no session opens.
        Assert.True(await usbmuxd.Refused.WaitAsync(Timeout));
        // A second refusal shows the connect was retried after the first failure.
        Assert.True(await usbmuxd.Refused.WaitAsync(Timeout));
        Assert.False(host.Pending());
        Assert.Empty(states);
        usbmuxd.Open(WindowsUsbTransport.ReceiverPort);
        var device = await usbmuxd.NextTunnel(Timeout);
        using var session = await host.AcceptTcpClientAsync().WaitAsync(Timeout);
        Assert.True(await changed.WaitAsync(Timeout));
        Assert.Equal([true], states);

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
        // Reading 0 bytes means Dispose closed the host side of the second session.
        Assert.Equal(0, await second.GetStream().ReadAsync(buffer).AsTask().WaitAsync(Timeout));
        host.Stop();
    }
}

public class UsbPolicyTests
{
    /// <summary>
    /// The same port id appears once as an ordinary device with a serial and once as an
    /// accessory-mode device without one.
    /// </summary>
    static readonly WindowsAccessoryTransport.Device Phone = new("1:2", 0x04E8, 0x6860, "R58M");
    static readonly WindowsAccessoryTransport.Device PhoneAsAccessory = new("1:2", 0x18D1, 0x2D01);

    [Fact]
    public void DevicesMatchBySerialOrByUsbPortInAccessoryMode()
    {
        Assert.True(UsbAutoConnectPolicy.Matches(Phone, Phone with { Id = "1:4" }));
        Assert.False(UsbAutoConnectPolicy.Matches(Phone, Phone with { Serial = "other" }));
        Assert.True(UsbAutoConnectPolicy.Matches(Phone, PhoneAsAccessory));
        Assert.False(UsbAutoConnectPolicy.Matches(Phone, PhoneAsAccessory with { Id = "1:3" }));
        // Port matching holds in either order, but a different vendor on that port breaks it.
        Assert.True(UsbAutoConnectPolicy.Matches(PhoneAsAccessory, Phone));
        Assert.False(UsbAutoConnectPolicy.Matches(PhoneAsAccessory, Phone with { Vendor = 0x05AC }));
        // An empty serial on one side does not block a match on the same port.
        Assert.True(UsbAutoConnectPolicy.Matches(Phone with { Serial = "" }, Phone with { Serial = "x" }));
    }

    [Fact]
    public void SelectionIsNeededOnlyWhenTheChoiceIsAmbiguous()
    {
        var policy = new UsbAutoConnectPolicy();
        // Before EnableAutomatic, two devices need no choice; after it they do, unless one of them
        // is the enabled device.
        Assert.False(policy.NeedsSelection([Phone, Phone with { Id = "2:1", Serial = "B" }]));
        policy.EnableAutomatic();
        Assert.False(policy.NeedsSelection([Phone]));
        Assert.True(policy.NeedsSelection([Phone, Phone with { Id = "2:1", Serial = "B" }]));
        policy.Enable(Phone);
        Assert.False(policy.NeedsSelection([Phone, Phone with { Id = "2:1", Serial = "B" }]));
        // A lone device that is not the enabled one still needs a choice.
        Assert.True(policy.NeedsSelection([Phone with { Serial = "C" }]));
    }

    [Fact]
    public void NextAdoptsTheOnlyDeviceAndTriesOnceWhileItStays()
    {
        var policy = new UsbAutoConnectPolicy();
        policy.EnableAutomatic();
        Assert.Null(policy.Next([Phone], listenerReady: false, running: false, busyWithOtherDevice: false));
        Assert.Null(policy.Preferred);
        Assert.Equal(Phone, policy.Next([Phone], true, false, false));
        // A repeat call with the same device yields nothing, so each arrival gets one attempt.
        Assert.Null(policy.Next([Phone], true, false, false));
        // Unplugged and plugged in again: one more attempt.
        Assert.Null(policy.Next([], true, false, false));
        // Coming back in accessory form on the same port counts as a new arrival and yields the
        // remembered device, not the accessory record.
        Assert.Equal(Phone, policy.Next([PhoneAsAccessory], true, false, false));
        Assert.Equal(Phone, policy.Preferred);
        policy.ListenerRestarted();
        // After a listener restart nothing is offered while a session runs; once it stops, the
        // device is offered again.
        Assert.Null(policy.Next([Phone], true, running: true, false));
        Assert.Equal(Phone, policy.Next([Phone], true, false, false));
        // A fresh policy without EnableAutomatic offers nothing.
        Assert.Null(new UsbAutoConnectPolicy().Next([Phone], true, false, false));
    }
}
