using Dallavel.Core.Logic;
using Dallavel.Core.Models;

namespace Dallavel.Transcription;

/// <summary>
/// Bilingual phrases for live captioning, passed through the app's translation hook when one is set.
/// </summary>
public static class LiveCaptionText
{
    /// <summary>Translation hook; left null, the phrase is picked by <c>Bilingual.Pick</c>.</summary>
    public static Func<string, string, string>? Translate { get; set; }

    /// <summary>
    /// A hook that returns null also falls back to Bilingual.Pick.
    /// </summary>
    public static string T(string chinese, string english) => Translate?.Invoke(chinese, english) ?? Bilingual.Pick(chinese, english);
}

/// <summary>
/// One channel's caption while it is still being spoken: the text heard so far and how much of it
/// has settled.
/// </summary>
public sealed record LiveInterimCaption(Channel Channel, string Text, int Settled);
