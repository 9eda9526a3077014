/*
 * Converts Channel to and from JSON strings: reading matches "system" or "mic" in any letter case,
 * writing emits lowercase, and anything else throws JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallavel.Core.Models;

/// <summary>
/// Reads <see cref="Channel"/> case-insensitively and writes it lowercase. Unknown values throw.
/// </summary>
public sealed class ChannelConverter : JsonConverter<Channel>
{
    public override Channel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var s = reader.GetString();
        // A JSON null leaves s null, so it reaches the default arm and throws; "MIC" lowers to
        // "mic" and maps to Channel.Mic.
        return s?.ToLowerInvariant() switch
        {
            "system" => Channel.System,
            "mic" => Channel.Mic,
            _ => throw new JsonException($"Unknown Channel value: '{s}'"),
        };
    }

    /// <summary>
    /// A value cast to Channel outside the two named members throws instead of being written as a
    /// number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Channel value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            Channel.System => "system",
            Channel.Mic => "mic",
            _ => throw new JsonException($"Unknown Channel value: {value}"),
        });
}
