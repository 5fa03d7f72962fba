/*
 * Feeds hand-made H.264 units through the packetizer and checks the byte layout of the
 * configuration and timed-video payloads. It then runs those packets through the outbound queue's
 * keyframe fencing and drives the adaptive bitrate through congestion, receiver feedback and send
 * windows. Finally it checks that virtual display modes match every valid stream size.
 */
using System.Buffers.Binary;
using Xunit;

namespace DalreRo.Tests;

public class VideoTests
{
    static readonly byte[] StartCode = [0, 0, 0, 1];
    /// <summary>
    /// Prefixes each unit with a 4-byte start code, the form the packetizer splits.
    /// </summary>
    static byte[] AnnexB(params byte[][] units) => units.SelectMany(unit => StartCode.Concat(unit)).ToArray();
    static readonly byte[] Sps = [0x67, 0x42, 0x00, 0x1F], Pps = [0x68, 0xCE, 0x38], Idr = [0x65, 0x88, 0x84, 0x00], Delta = [0x41, 0x9A, 0x02];

    [Fact]
    public void PacketizerFramesParameterSetsAndSlicesAsTheQueueReadsThem()
    {
        var packets = new List<Packet>();
        var packetizer = new H264Packetizer(1920, 1080);
        packetizer.Send(AnnexB(Sps, Pps, Idr), 123456789, packets.Add);
        // Identical parameter sets are not sent twice; a 3-byte start code splits as well.
        packetizer.Send([.. AnnexB(Sps, Pps), 0, 0, 1, .. Delta], 123456800, packets.Add);

        Assert.Equal([PacketKind.Configuration, PacketKind.TimedVideo, PacketKind.TimedVideo], packets.Select(p => p.Kind));
        // Configuration layout: width and height as 16-bit big-endian values, the SPS length as 32
        // bits at offset 4, and the SPS from offset 8. The PPS starts four bytes after the SPS
        // ends, at 16 here, and runs to the end.
        var configuration = packets[0].Payload;
        Assert.Equal(1920, BinaryPrimitives.ReadUInt16BigEndian(configuration));
        Assert.Equal(1080, BinaryPrimitives.ReadUInt16BigEndian(configuration.AsSpan(2)));
        Assert.Equal((uint)Sps.Length, BinaryPrimitives.ReadUInt32BigEndian(configuration.AsSpan(4)));
        Assert.Equal(Sps, configuration.AsSpan(8, Sps.Length).ToArray());
        Assert.Equal(Pps, configuration.AsSpan(12 + Sps.Length).ToArray());
        // Timed video layout: a 64-bit big-endian timestamp, a keyframe flag at byte 8 (1 for the
        // IDR, 0 for the delta), and the unit itself from byte 13.
        var keyframe = packets[1].Payload;
        Assert.Equal(123456789UL, BinaryPrimitives.ReadUInt64BigEndian(keyframe));
        Assert.Equal(1, keyframe[8]);
        Assert.Equal(Idr, keyframe.AsSpan(13).ToArray());
        Assert.Equal(0, packets[2].Payload[8]);

        long now = 0;
        // The queue reads time through now, so the test moves the clock by hand.
        var queue = new OutboundPacketQueue(() => now, 1000);
        queue.EnqueueVideo(packets[0], out _);
        // A new configuration fences deltas until its keyframe.
        Assert.True(queue.EnqueueVideo(packets[2], out var deltaQueued));
        Assert.False(deltaQueued);
        // EnqueueVideo returned true for the fenced delta and returns false here, where the
        // keyframe is accepted.
        Assert.False(queue.EnqueueVideo(packets[1], out var keyQueued));
        Assert.True(keyQueued);
        Assert.True(queue.TryDequeueVideo(out var first));
        Assert.Equal(PacketKind.Configuration, first.Kind);
        Assert.True(queue.TryDequeueVideo(out var second));
        // Dequeue hands back the very packet object that was enqueued.
        Assert.Same(packets[1], second);
        // A keyframe that waits past the video age limit is fenced, and the next delta with it.
        queue.EnqueueVideo(packets[1], out _);
        now = 200;
        Assert.True(queue.EnqueueVideo(packets[2], out deltaQueued));
        Assert.False(deltaQueued);
        Assert.True(queue.RequestRecoveryKeyframe());
    }

    [Fact]
    public void BitrateFallsUnderCongestionToItsFloorAndClimbsBackWhenClean()
    {
        long now = 0;
        var settings = new StreamSettings { Quality = Quality.Balanced, Fps = 60, Resolution = StreamResolution.FullHD, Aspect = 16.0 / 9.0 };
        var bitrate = new AdaptiveBitrate(settings, null, () => now);
        Assert.Equal(settings.Bitrate, bitrate.Target);
        bitrate.Congested(writerStalled: false);
        var lowered = bitrate.Target;
        Assert.True(lowered < settings.Bitrate);
        // A burst of discards within 250 ms lowers once.
        bitrate.Congested(writerStalled: false);
        Assert.Equal(lowered, bitrate.Target);
        // With steps 300 ms apart, each one lowers the target, and twenty of them reach
        // MinimumBitrate.
        for (var i = 0; i < 20; i++) { now += 300; bitrate.Congested(writerStalled: false); }
        Assert.Equal(settings.MinimumBitrate, bitrate.Target);
        // A stalled writer lets the target go below that floor, down to EmergencyMinimumBitrate.
        for (var i = 0; i < 20; i++) { now += 300; bitrate.Congested(writerStalled: true); }
        Assert.Equal(settings.EmergencyMinimumBitrate, bitrate.Target);
        bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 60 });
        bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 60 });
        Assert.Equal(settings.EmergencyMinimumBitrate, bitrate.Target);
        // Clean feedback raises the target only on the third report in a row here, and 300 reports
        // bring it back to the settings' bitrate, where it stops.
        bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 60 });
        Assert.True(bitrate.Target > settings.EmergencyMinimumBitrate);
        for (var i = 0; i < 300; i++) bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 60 });
        Assert.Equal(settings.Bitrate, bitrate.Target);
        now += 300;
        // A report with 10 of 60 frames dropped lowers the target again.
        bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 50, DroppedFrames = 10 });
        Assert.True(bitrate.Target < settings.Bitrate);
        // Send windows: a clean one keeps the target, a slow one and a failed one lower it.
        var windows = new AdaptiveBitrate(settings, null, () => now);
        // The sixth value decides slow against clean: 99 keeps the target and 100 lowers it.
        windows.SendWindow(new(1000, 60, 0, 60, 600, 99, "", 0, 0));
        Assert.Equal(settings.Bitrate, windows.Target);
        windows.SendWindow(new(1000, 60, 0, 60, 600, 100, "", 0, 0));
        var slow = windows.Target;
        Assert.True(slow < settings.Bitrate);
        now += 300;
        // A window whose third value is 1 lowers the target further.
        windows.SendWindow(new(1000, 60, 1, 60, 600, 10, "", 0, 0));
        Assert.True(windows.Target < slow);
    }

    [Fact]
    public void VirtualDisplayModesMatchTheStreamPresets()
    {
        // Every valid pairing of preset and aspect must map to a display mode of exactly its own
        // size.
        foreach (var resolution in Enum.GetValues<StreamResolution>())
        foreach (var aspect in new[] { 16.0 / 9.0, 16.0 / 10.0, 3.0 / 2.0, 59.0 / 41.0, 4.0 / 3.0 })
        {
            // Sessions carry the receiver's largest size; the display takes exactly the stream's size.
            var settings = new StreamSettings { Resolution = resolution, Aspect = aspect, MaxWidth = 4096, MaxHeight = 4096 };
            // UltraHD is streamed at 16:9 only.
            if (settings.IsValid)
                Assert.Equal((settings.Width, settings.Height), VirtualDisplayManager.NearestMode(settings.Width, settings.Height));
        }
        // A size that is not a mode snaps to the nearest one: 1900×1190 becomes 1920×1200.
        Assert.Equal((1920, 1200), VirtualDisplayManager.NearestMode(1900, 1190));
    }
}
