using System.Globalization;
using System.Text;
using Dallavel.Core.Models;

namespace Dallavel.Transcription;

/// <summary>
/// Drops mic entries that are just the remote speaker's words leaking back through the
/// microphone, which is most obvious on laptop speakers: the mic picks up the call, and a
/// dual-stream transcriber then attributes them to "You", so every remote sentence shows up
/// twice in the live transcript. Text comparison only.
/// </summary>
public static class TranscriptDedup
{
    /// <summary>
    /// Keeps the order of {entries}. Only mic entries are dropped; the remote side is the reference.
    /// </summary>
    public static List<TranscriptEntry> Deduplicate(
        IReadOnlyList<TranscriptEntry> entries, double windowSeconds = 1.5, double similarityThreshold = 0.7)
    {
        // Remote text is normalised once here, not once per mic entry.
        var remote = entries.Where(e => e.Channel == Channel.Remote)
            .Select(e => (Ts: e.Timestamp, Norm: Normalize(e.Text))).ToList();
        var kept = new List<TranscriptEntry>(entries.Count);
        // Every non-mic entry is kept; a mic entry is kept unless it matches remote text.
        foreach (var e in entries)
            if (e.Channel != Channel.Mic || !LooksLikeEcho(e, remote, windowSeconds, similarityThreshold))
                kept.Add(e);
        return kept;
    }

    static bool LooksLikeEcho(TranscriptEntry local, List<(DateTimeOffset Ts, string Norm)> remote,
                              double windowSeconds, double similarityThreshold)
    {
        var norm = Normalize(local.Text);
        // A mic line that is only punctuation or symbols normalises to empty and is always kept.
        if (norm.Length == 0) return false;
        foreach (var r in remote)
        {
            // The window runs both ways: a remote line up to 1.5 s before or after the mic line
            // counts.
            if (Math.Abs((local.Timestamp - r.Ts).TotalSeconds) > windowSeconds) continue;
            if (r.Norm.Length == 0) continue;
            if (Similarity(norm, r.Norm) >= similarityThreshold) return true;
        }
        return false;
    }

    /// <summary>
    /// Lowercase with punctuation and symbols removed and runs of whitespace, line breaks
    /// included, collapsed to single spaces. ASR output drifts on exactly these between
    /// passes: the same remote words come back with or without punctuation. Word spaces
    /// stay: in Latin text they separate the words.
    /// </summary>
    public static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var rune in s.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            bool punct = category is UnicodeCategory.ConnectorPunctuation
                or UnicodeCategory.DashPunctuation or UnicodeCategory.OpenPunctuation
                or UnicodeCategory.ClosePunctuation or UnicodeCategory.InitialQuotePunctuation
                or UnicodeCategory.FinalQuotePunctuation or UnicodeCategory.OtherPunctuation;
            bool symbol = category is UnicodeCategory.MathSymbol or UnicodeCategory.CurrencySymbol
                or UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol;
            if (!punct && !symbol) sb.Append(Rune.ToLowerInvariant(rune));
        }
        // A null separator splits on any whitespace, so tabs and line breaks become single spaces
        // too.
        return string.Join(' ', sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Normalized Levenshtein similarity: one minus the edit distance over the longer length.
    /// Pairs whose lengths differ by more than a factor of two score zero.
    /// </summary>
    public static double Similarity(string a, string b)
    {
        if (a.Length == 0 && b.Length == 0) return 1.0;
        if (a.Length == 0 || b.Length == 0) return 0.0;
        var shorter = Math.Min(a.Length, b.Length);
        // Compared in UTF-16 chars, not runes. A 5-char line against one of 11 chars scores 0
        // without the edit-distance pass.
        if (Math.Max(a.Length, b.Length) > 2 * shorter) return 0.0;

        // Two rows of the distance table are enough, so memory grows with b only.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        // After the last swap the final row is in previous. Example: "kitten" against "sitting" is
        // distance 3 over length 7, 0.571, under the 0.7 default.
        return 1.0 - (double)previous[b.Length] / Math.Max(a.Length, b.Length);
    }
}
