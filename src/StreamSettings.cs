using System.Text.Json.Serialization;

namespace DalreRo;

/// <summary>
/// The settings block that configures encode/decode.
/// Quality presets choose width and bitrate; MaxWidth/MaxHeight cap the
/// output and take part in the derivation.
/// </summary>
public class StreamSettings
{
    [JsonRequired]
    public Quality Quality { get; set; } = Quality.Balanced;
    public int? MaxWidth { get; set; }
    public int? MaxHeight { get; set; }
    [JsonRequired]
    public int Fps { get; set; } = 60;
    /// <summary>Width/height of the target display region.</summary>
    [JsonRequired]
    public double Aspect { get; set; } = 2360.0 / 1640.0;
    public StreamResolution? Resolution { get; set; }

    [JsonIgnore]
    public int PresetWidth => Resolution switch
    {
        StreamResolution.Hd => 1600, StreamResolution.FullHD => 1920,
        StreamResolution.High => 2360, StreamResolution.UltraHD => 3840,
        _ => PresetWidthFor(Quality)
    };

    /// <summary>
    /// Scales bitrate by the square root of pixels relative to 1920x1080, never below 1; 3840x2160
    /// gives 2.
    /// </summary>
    [JsonIgnore]
    public double BitrateScale => Math.Max(1, Math.Sqrt(Width * (double)Height / 2_073_600.0));
    [JsonIgnore]
    public int Bitrate => (int)((Quality == Quality.Fluid ? 12_000_000 :
        Quality == Quality.Balanced ? 24_000_000 : 36_000_000) * BitrateScale);
    [JsonIgnore]
    public int MinimumBitrate => (int)((Quality == Quality.Fluid ? 2_000_000 :
        Quality == Quality.Balanced ? 8_000_000 : 12_000_000) * BitrateScale);
    [JsonIgnore]
    public int EmergencyMinimumBitrate => MinimumBitrate / 2;

    public const int MinimumEdge = 64;
    public const int MaximumEdge = 4096;

    public static int PresetWidthFor(Quality quality) => quality switch
    {
        Quality.Fluid => 1600,
        Quality.Balanced => 1920,
        _ => 2360
    };

    [JsonIgnore]
    private int DerivedWidth => MaxWidth.HasValue || MaxHeight.HasValue
        ? (int)(Math.Min(PresetWidth, Math.Min(MaxWidth ?? MaximumEdge, (MaxHeight ?? MaximumEdge) * Aspect)) / 4) * 4
        : PresetWidth;

    [JsonIgnore]
    private int DerivedHeight => ((int)(MaxHeight is null ? Math.Round(DerivedWidth / Aspect / 4, MidpointRounding.AwayFromZero)
        : Math.Floor(DerivedWidth / Aspect / 4))) * 4;

    [JsonIgnore]
    public int Width => IsValid ? DerivedWidth : 0;
    [JsonIgnore]
    public int Height => IsValid ? DerivedHeight : 0;

    /// <summary>
    /// Never upscales: the result is at most 1.
    /// </summary>
    public double ScaleForSource(int width, int height) => Math.Min(1,
        Math.Min(PresetWidth / (double)Math.Max(width, height),
            Math.Min((MaxWidth ?? MaximumEdge) / (double)width, (MaxHeight ?? MaximumEdge) / (double)height)));

    /// <summary>
    /// Sanity check: 30/60fps only, aspect in 0.4...3, optional dimensions
    /// 64...4096, derived output at least 64x64, never above 4096 when a
    /// resolution is chosen, and UltraHD only at 16:9.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        (Fps == 30 || Fps == 60) && double.IsFinite(Aspect) && Aspect >= 0.4 && Aspect <= 3.0 &&
        (MaxWidth is not { } maxWidth || maxWidth is >= MinimumEdge and <= MaximumEdge) &&
        (MaxHeight is not { } maxHeight || maxHeight is >= MinimumEdge and <= MaximumEdge) &&
        DerivedWidth >= MinimumEdge && DerivedHeight >= MinimumEdge &&
        (Resolution is null ||
            DerivedWidth <= MaximumEdge && DerivedHeight <= MaximumEdge) &&
        (Resolution != StreamResolution.UltraHD || Math.Abs(Aspect - 16.0 / 9.0) < 0.0001);
}

/// <summary>Encoder presets, from the lowest bitrate to the highest.</summary>
public enum Quality { Fluid, Balanced, Crisp }

/// <summary>Preset output widths: 1600, 1920, 2360 and 3840 pixels.</summary>
public enum StreamResolution { Hd, FullHD, High, UltraHD }
