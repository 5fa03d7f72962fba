/*
 * Holds a receiver's limits, read from JSON in which all five fields must be present, and clamps a
 * requested StreamSettings to them through Constrain.
 */
using System.Text.Json.Serialization;

namespace DalreRo;

/// <summary>
/// The receiver's limits. Basic is 1920x1080 at 60fps without touch or audio.
/// </summary>
public class ReceiverCapabilities
{
    public const int BasicMaxWidth = 1920, BasicMaxHeight = 1080, BasicMaxFPS = 60;

    [JsonRequired]
    public int MaxFPS { get; set; } = BasicMaxFPS;
    [JsonRequired]
    public int MaxWidth { get; set; } = StreamSettings.MaximumEdge;
    [JsonRequired]
    public int MaxHeight { get; set; } = StreamSettings.MaximumEdge;
    [JsonRequired]
    public bool Touch { get; set; } = true;
    [JsonRequired]
    public bool Audio { get; set; } = true;

    public static readonly ReceiverCapabilities Basic = new()
    { MaxFPS = BasicMaxFPS, MaxWidth = BasicMaxWidth, MaxHeight = BasicMaxHeight, Touch = false, Audio = false };

    /// <summary>
    /// Accepts only 30 or 60 fps and edges from 64 to 4096; the Effective values below clamp
    /// without consulting this check.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => MaxFPS is 30 or BasicMaxFPS &&
        MaxWidth is >= StreamSettings.MinimumEdge and <= StreamSettings.MaximumEdge &&
        MaxHeight is >= StreamSettings.MinimumEdge and <= StreamSettings.MaximumEdge;
    [JsonIgnore]
    public int EffectiveMaxWidth => Math.Min(MaxWidth, StreamSettings.MaximumEdge);
    [JsonIgnore]
    public int EffectiveMaxHeight => Math.Min(MaxHeight, StreamSettings.MaximumEdge);
    [JsonIgnore]
    public int EffectiveMaxFPS => Math.Min(MaxFPS, BasicMaxFPS);

    /// <summary>
    /// When the effective edges are exactly 1920x1080 and neither touch nor audio is offered,
    /// quality is forced to Balanced and an Hd or FullHD request becomes FullHD; otherwise both
    /// pass through. Example: a receiver with MaxWidth 3000 and a request with no MaxWidth give
    /// min(4096, 3000) = 3000.
    /// </summary>
    public StreamSettings Constrain(StreamSettings requested) => new()
    {
        Quality = EffectiveMaxWidth == BasicMaxWidth && EffectiveMaxHeight == BasicMaxHeight &&
            !Touch && !Audio ? Quality.Balanced : requested.Quality,
        Resolution = EffectiveMaxWidth == BasicMaxWidth && EffectiveMaxHeight == BasicMaxHeight &&
            !Touch && !Audio && requested.Resolution is StreamResolution.Hd or StreamResolution.FullHD ?
            StreamResolution.FullHD : requested.Resolution,
        Fps = Math.Min(EffectiveMaxFPS, requested.Fps),
        Aspect = requested.Aspect,
        MaxWidth = Math.Min(requested.MaxWidth ?? StreamSettings.MaximumEdge, EffectiveMaxWidth),
        MaxHeight = Math.Min(requested.MaxHeight ?? StreamSettings.MaximumEdge, EffectiveMaxHeight)
    };
}
