using System.Text;

namespace Dallavel.Core.Logic;

public readonly record struct TimedSentence(double Start, double End, string Text);

public static class SentenceTiming
{
    /// <summary>Strip everything up to and including the last “&lt;asr_text&gt;” marker.</summary>
    public static string StripHeader(string text)
    {
        var separator = text.LastIndexOf("<asr_text>", StringComparison.Ordinal);
        return (separator >= 0 ? text[(separator + "<asr_text>".Length)..] : text).Trim();
    }

    public static List<TimedSentence> Split(string text, double start, double end)
    {
        var trimmed = text.Trim();
        var parts = Sentences(trimmed);
        // Zero or one sentence keeps the whole span. Empty text still yields one entry with empty
        // text.
        if (parts.Count <= 1) return [new TimedSentence(start, end, trimmed)];
        // After merging, two or more parts each weigh at least 4, so total is never zero here.
        var total = parts.Sum(Weight);
        var span = end - start;
        var sentences = new List<TimedSentence>(parts.Count);
        var consumed = 0.0;
        foreach (var part in parts)
        {
            // Time is shared by weight. Over 10 s with weights 4 and 6, the parts get 0–4 s and
            // 4–10 s.
            var from = start + span * (consumed / total);
            consumed += Weight(part);
            sentences.Add(new TimedSentence(from, start + span * (consumed / total), part));
        }
        return sentences;
    }

    /// <summary>Letters and digits, CJK characters counted as one whole word each.</summary>
    public static double Weight(string text)
    {
        var weight = 0.0;
        foreach (var rune in text.EnumerateRunes())
            if (Rune.IsLetterOrDigit(rune)) weight += rune.Value >= 0x2E80 ? 1.0 : 0.3;
        return weight;
    }

    // !?… are always endings; “.” needs an uppercase after (which protects 3.14 and v1.2.3); CJK 。！？
    // are always endings; closing quotes and brackets stay with the sentence that just ended.
    private const string Closing = "”’\"'）)」』】";
    private const double MinimumWeight = 4;

    private static List<string> Sentences(string text)
    {
        var ranges = new List<string>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (!EndsSentence(text, i)) continue;
            var end = i + 1;
            while (end < text.Length && Closing.Contains(text[end])) end++;
            ranges.Add(text[start..end].Trim());
            start = end;
            // Continues after the absorbed closers; the loop's i++ lands on end.
            i = end - 1;
        }
        if (start < text.Length) ranges.Add(text[start..].Trim());
        ranges.RemoveAll(part => part.Length == 0);
        // A “sentence” too small to carry its own time — a 2‑character fragment, a date abbreviation
        // in isolation — is glued to a neighbour rather than given a slice of the timing: an honest
        // timing beats one invented to justify a boundary.
        var merged = new List<string>();
        foreach (var part in ranges)
            if (merged.Count > 0 && (Weight(part) < MinimumWeight || Weight(merged[^1]) < MinimumWeight)) merged[^1] = Join(merged[^1], part);
            else merged.Add(part);
        return merged;
    }

    public static string Join(string left, string right)
    {
        // Puts a space only between two characters below U+2E80. CJK text joins with no space.
        return left.Length > 0 && right.Length > 0 && left[^1] < 0x2E80 && right[0] < 0x2E80
            ? left + " " + right : left + right;
    }

    private static bool EndsSentence(string text, int index)
    {
        var c = text[index];
        if (c is '!' or '?' or '…' or '。' or '！' or '？') return true;
        if (c != '.') return false;
        var after = index + 1;
        while (after < text.Length && Closing.Contains(text[after])) after++;
        // A trailing “.” after quotes is a real break; “3.14” and “v1.2.3” are not.
        if (after < text.Length &&
            (text[after] != ' ' || (after + 1 < text.Length && !char.IsUpper(text[after + 1]) && text[after + 1] is not '"' and not '“')))
            return false;
        var wordStart = index;
        while (wordStart > 0 && char.IsLetterOrDigit(text[wordStart - 1])) wordStart--;
        var word = text[wordStart..index];
        // Words of two letters or fewer, an empty word, and plain numbers such as "12." never end
        // a sentence.
        if (word.Length <= 2 || word.All(char.IsDigit)) return false;
        return word != "Mrs" && word != "Prof" && word != "Inc" && word != "Ltd" && word != "etc";
    }
}
