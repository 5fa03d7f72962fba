using System.Buffers.Binary;
using NAudio.Wave;
using Xunit;

namespace DalreRo.Tests;

public class VideoTests
{
    static readonly byte[] StartCode = [0, 0, 0, 1];
    static byte[] AnnexB(params byte[][] units) => units.SelectMany(unit => StartCode.Concat(unit)).ToArray();
    static readonly byte[] Sps = [0x67, 0x42, 0x00, 0x1F], Pps = [0x68, 0xCE, 0x38], Idr = [0x65, 0x88, 0x84, 0x00], Delta = [0x41, 0x9A, 0x02];

    [Fact]
    public void KeyframeRequestsMergeUntilConsumed()
    {
        var request = new KeyframeRequest();
        var wakes = 0;
        request.Request(() => wakes++);
        request.Request(() => wakes++);
        Assert.Equal(2, wakes);
        Assert.True(request.IsPending);
        Assert.True(request.Consume());
        Assert.False(request.IsPending);
        Assert.False(request.Consume());
    }

    [Fact]
    public void PacketizerFramesParameterSetsAndSlicesAsTheQueueReadsThem()
    {
        var packets = new List<Packet>();
        var packetizer = new H264Packetizer(1920, 1080);
        packetizer.Send(AnnexB(Sps, Pps, Idr), 123456789, packets.Add);
        // Identical parameter sets are not sent twice; a 3-byte start code splits as well.
        packetizer.Send([.. AnnexB(Sps, Pps), 0, 0, 1, .. Delta], 123456800, packets.Add);

        Assert.Equal([PacketKind.Configuration, PacketKind.TimedVideo, PacketKind.TimedVideo], packets.Select(p => p.Kind));
        var configuration = packets[0].Payload;
        Assert.Equal(1920, BinaryPrimitives.ReadUInt16BigEndian(configuration));
        Assert.Equal(1080, BinaryPrimitives.ReadUInt16BigEndian(configuration.AsSpan(2)));
        Assert.Equal((uint)Sps.Length, BinaryPrimitives.ReadUInt32BigEndian(configuration.AsSpan(4)));
        Assert.Equal(Sps, configuration.AsSpan(8, Sps.Length).ToArray());
        Assert.Equal(Pps, configuration.AsSpan(12 + Sps.Length).ToArray());
        var keyframe = packets[1].Payload;
        Assert.Equal(123456789UL, BinaryPrimitives.ReadUInt64BigEndian(keyframe));
        Assert.Equal(1, keyframe[8]);
        Assert.Equal(Idr, keyframe.AsSpan(13).ToArray());
        Assert.Equal(0, packets[2].Payload[8]);

        long now = 0;
        var queue = new OutboundPacketQueue(() => now, 1000);
        queue.EnqueueVideo(packets[0], out _);
        // A new configuration fences deltas until its keyframe.
        Assert.True(queue.EnqueueVideo(packets[2], out var deltaQueued));
        Assert.False(deltaQueued);
        Assert.False(queue.EnqueueVideo(packets[1], out var keyQueued));
        Assert.True(keyQueued);
        Assert.True(queue.TryDequeueVideo(out var first));
        Assert.Equal(PacketKind.Configuration, first.Kind);
        Assert.True(queue.TryDequeueVideo(out var second));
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
        for (var i = 0; i < 20; i++) { now += 300; bitrate.Congested(writerStalled: false); }
        Assert.Equal(settings.MinimumBitrate, bitrate.Target);
        for (var i = 0; i < 20; i++) { now += 300; bitrate.Congested(writerStalled: true); }
        Assert.Equal(settings.EmergencyMinimumBitrate, bitrate.Target);
        bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 60 });
        bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 60 });
        Assert.Equal(settings.EmergencyMinimumBitrate, bitrate.Target);
        bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 60 });
        Assert.True(bitrate.Target > settings.EmergencyMinimumBitrate);
        for (var i = 0; i < 300; i++) bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 60 });
        Assert.Equal(settings.Bitrate, bitrate.Target);
        now += 300;
        bitrate.Feedback(new ReceiverVideoFeedback { ReceivedFrames = 50, DroppedFrames = 10 });
        Assert.True(bitrate.Target < settings.Bitrate);
        // A controller that is not the channel's current video start may not encode or set the start rate.
        var channel = new SecureChannel(null!, [], 0);
        Assert.False(channel.CanEncodeVideo(bitrate));
        Assert.Equal(1234, channel.EncoderStartBitrateFor(bitrate, 1234));
    }

    [Fact]
    public void EffectiveSettingsFollowTheReceiversLimits()
    {
        var requested = new StreamSettings { Quality = Quality.Crisp, Fps = 60, Resolution = StreamResolution.UltraHD, Aspect = 16.0 / 9.0 };
        Assert.True(SecureChannel.Constrained(requested, ReceiverCapabilities.Basic, out var lowered, out var basic));
        Assert.True(lowered);
        Assert.Equal(Quality.Balanced, basic.Quality);
        Assert.Equal((1920, 1080), (basic.Width, basic.Height));
        Assert.True(SecureChannel.Constrained(requested, new ReceiverCapabilities(), out lowered, out var capable));
        Assert.False(lowered);
        Assert.Equal((3840, 2160), (capable.Width, capable.Height));
    }

    [Fact]
    public void CapturedSoundBecomesStereo48kPcm()
    {
        // Mono 16-bit at 24 kHz: each sample is doubled in time and across both channels.
        byte[] mono = [0x00, 0x40, 0x00, 0x40];
        var converted = AudioCapture.ToStereo48k(mono, mono.Length, new WaveFormat(24_000, 16, 1));
        Assert.Equal(4 * 4, converted.Length);
        Assert.All(Enumerable.Range(0, 8), i => Assert.Equal(16384, BinaryPrimitives.ReadInt16LittleEndian(converted.AsSpan(i * 2))));
        // Float stereo at 48 kHz keeps its frames and is scaled to 16 bits.
        var floats = new byte[8];
        BinaryPrimitives.WriteSingleLittleEndian(floats, 0.5f);
        BinaryPrimitives.WriteSingleLittleEndian(floats.AsSpan(4), -1f);
        converted = AudioCapture.ToStereo48k(floats, floats.Length, WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2));
        Assert.Equal(16384, BinaryPrimitives.ReadInt16LittleEndian(converted));
        Assert.Equal(-32768, BinaryPrimitives.ReadInt16LittleEndian(converted.AsSpan(2)));
    }

    [Fact]
    public void VirtualDisplayModesMatchTheStreamPresets()
    {
        foreach (var resolution in Enum.GetValues<StreamResolution>())
        foreach (var aspect in new[] { 16.0 / 9.0, 16.0 / 10.0, 3.0 / 2.0, 59.0 / 41.0, 4.0 / 3.0 })
        {
            // Sessions carry the receiver's largest size; the display takes exactly the stream's size.
            var settings = new StreamSettings { Resolution = resolution, Aspect = aspect, MaxWidth = 4096, MaxHeight = 4096 };
            // UltraHD is streamed at 16:9 only.
            if (settings.IsValid)
                Assert.Equal((settings.Width, settings.Height), VirtualDisplayManager.NearestMode(settings.Width, settings.Height));
        }
        Assert.Equal((1920, 1200), VirtualDisplayManager.NearestMode(1900, 1190));
    }
}
