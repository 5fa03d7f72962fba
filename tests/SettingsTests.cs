/*
 * Checks how stream settings turn a resolution preset, quality and aspect ratio into a pixel size,
 * a validity verdict and a bitrate scale. It also checks how a receiver's capabilities narrow a
 * requested stream, and which fields a discovery record carries.
 */
using Xunit;

namespace DalreRo.Tests;

public class SettingsTests
{
    [Fact]
    public void StreamSizeFollowsThePresetAndTheReceiversCaps()
    {
        // Uncapped, the High preset keeps this aspect's full 2360×1640, and Fluid quality at an
        // aspect of 1.6 yields 1600×1000.
        var uncapped = new StreamSettings { Resolution = StreamResolution.High, Aspect = 2360.0 / 1640.0 };
        Assert.Equal((2360, 1640), (uncapped.Width, uncapped.Height));
        Assert.Equal((1600, 1000), (new StreamSettings { Quality = Quality.Fluid, Aspect = 1.6 }.Width, new StreamSettings { Quality = Quality.Fluid, Aspect = 1.6 }.Height));
        // Caps shrink to a multiple of 4 within both limits.
        var capped = new StreamSettings { Resolution = StreamResolution.UltraHD, Aspect = 16.0 / 9.0, MaxWidth = 2000, MaxHeight = 1000 };
        // Worked: 1776 and 996 are both divisible by 4, fit inside 2000×1000, and keep the ratio
        // close to 16:9.
        Assert.Equal((1776, 996), (capped.Width, capped.Height));
        Assert.True(capped.IsValid);
        // UltraHD at 4:3, 50 fps and a 32-pixel width cap are each refused, and an aspect of 5
        // gives no width at all.
        Assert.False(new StreamSettings { Resolution = StreamResolution.UltraHD, Aspect = 4.0 / 3.0 }.IsValid);
        Assert.False(new StreamSettings { Fps = 50 }.IsValid);
        Assert.False(new StreamSettings { MaxWidth = 32 }.IsValid);
        Assert.Equal(0, new StreamSettings { Aspect = 5 }.Width);
        // UltraHD at 16:9 doubles the bitrate scale, compared to three decimal places.
        Assert.Equal(2.0, new StreamSettings { Resolution = StreamResolution.UltraHD, Aspect = 16.0 / 9.0 }.BitrateScale, 3);
    }

    [Fact]
    public void BasicReceiverGetsBalancedFullHD()
    {
        var requested = new StreamSettings { Quality = Quality.Fluid, Resolution = StreamResolution.Hd, Fps = 60, Aspect = 16.0 / 9.0 };
        var basic = ReceiverCapabilities.Basic.Constrain(requested);
        Assert.Equal((Quality.Balanced, StreamResolution.FullHD, 1920, 1080), (basic.Quality, basic.Resolution, basic.MaxWidth, basic.MaxHeight));
        // A receiver limited to 30 fps and 1280×800 keeps the requested quality and preset. It
        // drops to 30 fps and fits 16:9 inside its limits as 1280×720.
        var thirty = new ReceiverCapabilities { MaxFPS = 30, MaxWidth = 1280, MaxHeight = 800 }.Constrain(requested);
        Assert.Equal((Quality.Fluid, StreamResolution.Hd, 30, 1280, 720), (thirty.Quality, thirty.Resolution, thirty.Fps, thirty.Width, thirty.Height));
        Assert.False(new ReceiverCapabilities { MaxFPS = 24 }.IsValid);
    }

    [Fact]
    public void DiscoveryRecordsCarryThePairingPortOnlyWhenReal()
    {
        var id = Guid.NewGuid().ToString();
        var values = HostModel.DiscoveryProperties(id, 5000, "192.0.2.7");
        Assert.Equal(new Dictionary<string, string> { ["id"] = id, ["version"] = "1", ["pair"] = "5000", ["pairCheck"] = "1", ["host"] = "192.0.2.7" }, values);
        // A pairing port of 1 and a blank host leave only the id and the version.
        Assert.Equal(["id", "version"], HostModel.DiscoveryProperties(id, 1, " ").Keys);
    }
}
