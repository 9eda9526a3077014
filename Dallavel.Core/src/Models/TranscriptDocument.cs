using System.Text.Json;
using System.Text.Json.Serialization;
using Dallavel.Core.Json;

namespace Dallavel.Core.Models;

/// <summary>
/// One line of a transcript.
/// </summary>
public sealed class TranscriptEntry
{
    /// <summary>
    /// Kept across saves, so an edit can find its line again in a fresh read.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonConverter(typeof(UuidUpperConverter))]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonPropertyName("channel")]
    public Channel Channel { get; set; }

    [JsonPropertyName("speaker")]
    public string? Speaker { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    /// <summary>Set when somebody corrected the line by hand.</summary>
    [JsonPropertyName("editedAt")]
    public DateTimeOffset? EditedAt { get; set; }

    [JsonIgnore]
    public bool IsEdited => EditedAt is not null;

    [JsonIgnore]
    public bool Modified => IsEdited;
}

/// <summary>
/// The JSON sidecar beside each recording ("rec/x.m4a" → "rec/x.json"), read and written through
/// <see cref="Storage.TranscriptStore"/>.
/// </summary>
public sealed class TranscriptDocument
{
    /// <summary>
    /// Unknown top-level keys land here and are written back, so fields this class lacks survive a
    /// load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtraFields { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; } = 8;

    [JsonPropertyName("entries")]
    public List<TranscriptEntry> Entries { get; set; } = new();

    /// <summary>The live-caption transcript kept by <see cref="Storage.LiveCaptionBackup"/>.</summary>
    [JsonPropertyName("liveEntries")]
    public List<TranscriptEntry>? LiveEntries { get; set; }

    [JsonPropertyName("transcriptSource")]
    public string? TranscriptSource { get; set; }

    [JsonPropertyName("liveTranscriptSource")]
    public string? LiveTranscriptSource { get; set; }

    /// <summary>Track order, e.g. "system", "mic".</summary>
    [JsonPropertyName("sources")]
    public List<string>? Sources { get; set; }

    /// <summary>null means detected automatically.</summary>
    [JsonPropertyName("audioLanguage")]
    public string? AudioLanguage { get; set; }

    [JsonPropertyName("translateToEnglish")]
    public bool? TranslateToEnglish { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("autoTitle")]
    public string? AutoTitle { get; set; }

    [JsonPropertyName("autoTitleSource")]
    public string? AutoTitleSource { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>Older local summary, read only as a fallback for <see cref="LocalSummary"/>.</summary>
    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    [JsonPropertyName("localSummary")]
    public string? LocalSummary { get; set; }

    [JsonPropertyName("localSummaryEditedAt")]
    public DateTimeOffset? LocalSummaryEditedAt { get; set; }

    [JsonPropertyName("cloudSummary")]
    public string? CloudSummary { get; set; }

    [JsonPropertyName("cloudSummaryEditedAt")]
    public DateTimeOffset? CloudSummaryEditedAt { get; set; }

    [JsonPropertyName("cloudSummaryProvider")]
    public string? CloudSummaryProvider { get; set; }

    /// <summary>Names per speaker key: "mic", "system", "system#说话人1".</summary>
    [JsonPropertyName("speakerNames")]
    public Dictionary<string, string>? SpeakerNames { get; set; }

    /// <summary>Speaker keys named from the voice library rather than by hand.</summary>
    [JsonPropertyName("autoNamedSpeakers")]
    public List<string>? AutoNamedSpeakers { get; set; }
}
