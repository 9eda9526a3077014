namespace Dallavel.Transcription;

/// <summary>
/// Lines a speech model writes for silence, music or noise, and the loops it falls into.
/// </summary>
public static class RepeatFilter
{
    /// <summary>Credits and sign-offs the models were trained on and repeat over silence.</summary>
    static readonly string[] Hallucinations =
    [
        "字幕由Amara.org社区提供", "请不吝点赞 订阅 转发 打赏支持明镜与点点栏目", "谢谢观看", "感谢观看",
        "Thank you for watching", "Thanks for watching", "Subtitles by the Amara.org community",
    ];

    /// <summary>
    /// True for blank lines, lines that are only a bracketed tag such as [BLANK_AUDIO] or (music),
    /// lines of music notes and punctuation, and the known sign-offs.
    /// </summary>
    public static bool IsNonSpeech(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return true;
        if ((t[0] == '[' && t[^1] == ']') || (t[0] == '(' && t[^1] == ')') || (t[0] == '（' && t[^1] == '）')
            || (t[0] == '【' && t[^1] == '】') || (t[0] == '*' && t[^1] == '*'))
            return true;
        if (t.All(c => !char.IsLetterOrDigit(c))) return true;
        var bare = t.TrimEnd('.', '。', '!', '！', ' ');
        return Hallucinations.Any(h => bare.Equals(h, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps at most {max} items in a row with the same key; the rest of the run is dropped.
    /// </summary>
    public static IEnumerable<T> CollapseConsecutive<T>(IEnumerable<T> items, Func<T, string> key, int max)
    {
        string? last = null;
        var run = 0;
        foreach (var item in items)
        {
            var k = key(item);
            run = k == last ? run + 1 : 1;
            last = k;
            if (run <= max) yield return item;
        }
    }
}
