namespace Dallavel.Core.Logic;

/// Which whisper language to force for a transcription span.
public static class SpanLanguage
{
    /// Spans shorter than this reuse the last detected language.
    public const double MinimumSecondsToDetect = 5;

    /// The language a span is transcribed in: whatever forced code the caller set
    /// ('' = detect), else the last language a previous span's detection returned when
    /// this one is too short to detect reliably, else null for detection.
    public static string? Choose(double spanSeconds, string? forced, string? lastDetected)
    {
        // A forced code wins at any span length.
        if (!string.IsNullOrEmpty(forced))
        {
            return forced;
        }
        // A short span with no previous detection still returns null, so detection runs on it
        // anyway.
        if (spanSeconds < MinimumSecondsToDetect && !string.IsNullOrEmpty(lastDetected))
        {
            return lastDetected;
        }
        return null;
    }
}
