using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallavel.Core.Json;

public static class DallavelJson
{
    private static JsonSerializerOptions Create(bool indented)
    {
        return new JsonSerializerOptions
        {
            WriteIndented = indented,
            // Property names as declared, or as their JsonPropertyName says.
            PropertyNamingPolicy = null,
            // Reads match property names case-insensitively.
            PropertyNameCaseInsensitive = true,
            // Null properties are left out.
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new SwiftIso8601Converter() },
        };
    }

    /// <summary>
    /// Indented output, for files meant to be read.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create(indented: true);

    // Single-line output, e.g. one object per line.
    public static readonly JsonSerializerOptions Compact = Create(indented: false);
}

/// <summary>
/// Swift's .iso8601 date format: whole seconds, UTC 'Z'. Writes convert to UTC; reads
/// accept any ISO 8601 date.
/// </summary>
public sealed class SwiftIso8601Converter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // An offset in the text is kept as given; only writes convert to UTC.
        return DateTimeOffset.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // Sub-second precision is lost: 10:00:00.750+02:00 is written as "08:00:00Z".
        writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
    }
}
