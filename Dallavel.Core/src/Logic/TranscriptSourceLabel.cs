/*
 * Turns a transcript's source string into a TranscriptSourceKind: KindOf trims the text and tests
 * exact names, then prefixes, in a fixed order, and IsLive reduces that result to a yes-or-no.
 */
namespace Dallavel.Core.Logic;

/// <summary>
/// What a transcript JSON's source field says about where it came from.
/// </summary>
public readonly record struct TranscriptSourceKind(TranscriptSourceKind.Kinds Kind, string Detail = "")
{
    public enum Kinds { Live, Aws, Whisper, Qwen3, Other }

    public static readonly TranscriptSourceKind Live = new(Kinds.Live);
    public static readonly TranscriptSourceKind Aws = new(Kinds.Aws);
    public static readonly TranscriptSourceKind Qwen3 = new(Kinds.Qwen3);
    /// <summary>
    /// Detail holds whatever follows "whisper-", e.g. "whisper-large" gives Whisper("large").
    /// </summary>
    public static TranscriptSourceKind Whisper(string variant) => new(Kinds.Whisper, variant);
    public static TranscriptSourceKind Other(string source) => new(Kinds.Other, source);
}

public static class TranscriptSourceLabel
{
    // The Windows host's own live engine names; like 'apple', they infer as Live.
    public const string WindowsLocalLive = "whisper-realtime";
    public const string WindowsAwsLive = "aws-realtime";
    public const string WindowsDashScopeLive = "dashscope";

    public static TranscriptSourceKind KindOf(string? source)
    {
        var normalized = (source ?? "").Trim();
        // A missing, blank or whitespace-only source counts as Live.
        if (normalized.Length == 0 || normalized == "apple")
        {
            return TranscriptSourceKind.Live;
        }
        // This must run before the "whisper-" prefix test, or "whisper-realtime" would become
        // Whisper("realtime") instead of Live.
        if (normalized == WindowsLocalLive || normalized == WindowsAwsLive || normalized == WindowsDashScopeLive)
        {
            return TranscriptSourceKind.Live;
        }
        if (normalized == "aws")
        {
            return TranscriptSourceKind.Aws;
        }
        if (normalized.StartsWith("whisper-", StringComparison.Ordinal))
        {
            // Matching is ordinal and case-sensitive, so "Whisper-base" falls through to Other.
            return TranscriptSourceKind.Whisper(normalized[("whisper-".Length)..]);
        }
        // Any suffix after "qwen3-asr" is dropped; Qwen3 carries no detail.
        if (normalized.StartsWith("qwen3-asr", StringComparison.Ordinal))
        {
            return TranscriptSourceKind.Qwen3;
        }
        // Unrecognized sources keep their trimmed text as the detail.
        return TranscriptSourceKind.Other(normalized);
    }

    public static bool IsLive(string? source) => KindOf(source).Kind == TranscriptSourceKind.Kinds.Live;
}
