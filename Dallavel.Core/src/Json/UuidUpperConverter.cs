/*
 * Converts Guids for System.Text.Json: reads any standard Guid spelling and writes hyphenated
 * upper-case text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallavel.Core.Json;

/// <summary>
/// Swift's uuidString: written upper-case; any Guid spelling reads.
/// </summary>
public sealed class UuidUpperConverter : JsonConverter<Guid>
{
    /// <summary>
    /// A null or unparsable string throws rather than reading as an empty Guid.
    /// </summary>
    public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Guid.Parse(reader.GetString()!);

    /// <summary>
    /// "D" gives the 8-4-4-4-12 hyphenated form without braces.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("D").ToUpperInvariant());
}
