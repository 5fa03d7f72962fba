/*
 * Supplies the one shared JSON configuration for wire messages: camelCase property names, null
 * properties left out, and enums as camelCase strings with numeric values refused. DateTime is
 * written as Swift reference-date seconds and Guid as uppercase text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalreRo;

/// <summary>Camel-case JSON with absent optionals, matching the Swift JSONCoders.</summary>
public static class WireJson
{
    private static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false),
            new SwiftDateConverter(),
            new SwiftGuidConverter()
        }
    };

    public static readonly JsonSerializerOptions Options = CreateOptions();
}

/// <summary>Swift encodes Date as seconds since 2001-01-01 (reference date).</summary>
public sealed class SwiftDateConverter : JsonConverter<DateTime>
{
    private static readonly DateTime Epoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Local times are converted; Unspecified values are taken as already UTC without shifting.
    /// </summary>
    private static DateTime AsUtc(DateTime value)
        => value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    public override DateTime Read(ref Utf8JsonReader reader,
        Type type, JsonSerializerOptions options)
    {
        // Only finite JSON numbers are accepted; strings, null and other tokens throw
        // JsonException.
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetDouble(out var seconds)
            || !double.IsFinite(seconds))
            throw new JsonException("Expected Swift reference-date seconds");
        // Seconds that fall outside DateTime's range become JsonException; for example, -86400
        // yields one day before Epoch.
        try { return Epoch.AddSeconds(seconds); }
        catch (ArgumentOutOfRangeException) { throw new JsonException("Invalid date"); }
    }

    public override void Write(Utf8JsonWriter writer, DateTime value,
        JsonSerializerOptions options)
        => writer.WriteNumberValue((AsUtc(value) - Epoch).TotalSeconds);
}

/// <summary>Swift writes UUIDs as uppercase; accept either case, always emit uppercase.</summary>
public sealed class SwiftGuidConverter : JsonConverter<Guid>
{
    public override Guid Read(ref Utf8JsonReader reader,
        Type type, JsonSerializerOptions options) => reader.GetGuid();

    /// <summary>
    /// Guid.ToString() yields lowercase hyphenated D format, which is uppercased here.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Guid value,
        JsonSerializerOptions options) => writer.WriteStringValue(value.ToString().ToUpperInvariant());
}
