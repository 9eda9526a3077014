namespace Dallavel.Core.Logic;

using System.Globalization;

/// <summary>
/// The vocabulary the captions of a live conversation are held to.
/// </summary>
public static class VocabularyList
{
    /// <summary>Most terms kept.</summary>
    public const int Limit = 100;

    private const int LongestTerm = 40;

    /// <summary>
    /// ASCII and full-width commas and semicolons, and the ideographic enumeration comma, all
    /// separate terms.
    /// </summary>
    private static readonly char[] Separators = ['\n', '\r', ',', '，', ';', '；', '、'];

    /// <summary>
    /// Splits on commas, semicolons and line breaks, dropping blanks,
    /// overlong terms and repeats that differ only in case.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? text)
    {
        var terms = new List<string>();
        if (string.IsNullOrEmpty(text)) return terms;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var term = part.Trim();
            if (term.Length == 0) continue;
            // The cheap UTF-16 length goes first. Only a longer term has its text elements
            // counted, so 40 letters with combining marks or surrogate pairs still fit.
            if (term.Length > LongestTerm &&
                new StringInfo(term).LengthInTextElements > LongestTerm) continue;
            // Repeats that differ only in case keep the first spelling seen.
            if (!seen.Add(term.ToLowerInvariant())) continue;

            terms.Add(term);
            if (terms.Count == Limit) break;
        }
        return terms;
    }
}

/// <summary>
/// How long a window the recognizer works with needs to be.
/// </summary>
public static class LiveInterval
{
    public const double Shortest = 0.8;
    public const double Longest = 1.6;

    /// <summary>
    /// Next work interval: more room for the speaker's own pauses while
    /// the recognizer is the bottleneck, tighter captions while there is
    /// spare time. The gap between the thresholds keeps it from hunting.
    /// </summary>
    public static double Adjusted(double current, double load)
    {
        // Steps by a quarter per call, e.g. 0.8, 1.0, 1.25, 1.5625, then capped at 1.6. Between
        // 0.35 and 0.6 it holds.
        if (load > 0.6) return Math.Min(Longest, current * 1.25);
        if (load < 0.35) return Math.Max(Shortest, current / 1.25);
        return current;
    }
}

/// <summary>
/// How much of recent working time the recognizer has spent working:
/// 0 idle, 1 saturated. This is what the interval is adjusted by.
/// </summary>
public sealed class LiveLoad
{
    private readonly double _window;
    private readonly List<(double EndedAt, double Seconds)> _spans = [];

    public LiveLoad(double window = 10)
    {
        _window = window;
    }

    public void Worked(double seconds, double endingAt)
    {
        _spans.Add((endingAt, seconds));
        // Pruned against the newest span's end. Load filters again by its own now.
        _spans.RemoveAll(span => endingAt - span.EndedAt > _window);
    }

    public double Load(double now)
    {
        var sum = 0.0;
        foreach (var span in _spans)
            if (now - span.EndedAt <= _window) sum += span.Seconds;
        // Over one is a backlog, not a load worth rising for.
        return Math.Min(1, sum / _window);
    }
}

/// <summary>
/// What the system has recently played and been heard to say, kept
/// against time, so a caption can be checked for being an echo of it.
/// </summary>
public sealed class LiveSystemTrace
{
    private readonly double _keepSeconds;
    private readonly List<(double At, float Level)> _levels = [];
    private readonly List<(double At, string Text)> _lines = [];

    /// <summary>
    /// The utterance still being spoken, appended to the recent words.
    /// </summary>
    public string SpeakingNow { get; set; } = "";

    public LiveSystemTrace(double keepSeconds = 30)
    {
        _keepSeconds = keepSeconds;
    }

    public void Heard(ReadOnlySpan<float> samples, double endingAt)
    {
        if (samples.IsEmpty) return;

        var power = 0f;
        foreach (var s in samples) power += s * s;
        // One mean power per chunk, stamped with the chunk's end time.
        _levels.Add((endingAt, power / samples.Length));

        // Prune only once the oldest entry is well past the window.
        if (endingAt - _levels[0].At > _keepSeconds + 5)
            _levels.RemoveAll(level => endingAt - level.At > _keepSeconds);
    }

    public void Said(string text, double at)
    {
        _lines.Add((at, text));
        _lines.RemoveAll(line => at - line.At > _keepSeconds);
    }

    /// <summary>
    /// Mean level per frame over [from, to).
    /// </summary>
    public float[] FramePower(double from, double to, double frameSeconds = 0.1)
    {
        // A partial frame at the end is dropped: 0.35 s at 0.1 s gives 3 frames.
        var count = Math.Max(0, (int)Math.Floor((to - from) / frameSeconds));
        if (count <= 0) return [];

        var sums = new float[count];
        var counts = new int[count];
        foreach (var (at, level) in _levels)
        {
            // Entries are stamped at their end, so one ending up to a frame past to still covers
            // audio inside the window.
            if (at <= from || at > to + frameSeconds) continue;
            // Shifted back half a frame and clamped into range. At 0.25 s past from, 2.5 - 0.5
            // puts it in frame 2.
            var frame = Math.Min(count - 1, Math.Max(0, (int)((at - from) / frameSeconds - 0.5)));
            sums[frame] += level;
            counts[frame]++;
        }

        var powers = new float[count];
        // A frame no entry landed in reads as 0.
        for (var i = 0; i < count; i++)
            powers[i] = counts[i] > 0 ? sums[i] / counts[i] : 0;
        return powers;
    }

    /// <summary>
    /// The words said around the window, plus what is being said now.
    /// </summary>
    public string Text(double from, double to, double window)
    {
        var text = new System.Text.StringBuilder();
        foreach (var line in _lines)
            if (line.At >= from - window && line.At <= to + window) text.Append(line.Text);
        return text.Append(SpeakingNow).ToString();
    }

    /// <summary>
    /// What the microphone's own audio over one caption's window says
    /// about being a copy of what the system was playing then.
    /// </summary>
    public EchoVerdict Verdict(ReadOnlySpan<float> microphone,
        double from, double to, EchoGateOptions? options = null)
    {
        var o = options ?? new EchoGateOptions();
        var captured = FramePower(from, to, o.FrameSeconds);
        if (captured.Length == 0) return EchoVerdict.Clean;
        // The microphone span is read at 16000 Hz, and its whole length is taken as the caption's
        // window.
        return EchoGate.Verdict(EchoGate.FramePower(microphone, 16000, o),
            captured, 0, microphone.Length, 16000, o);
    }

    /// <summary>
    /// Whether a caption mostly repeats the words the system was heard
    /// saying around its window.
    /// </summary>
    public bool IsEchoed(string text, double from, double to,
        EchoGateOptions? options = null)
    {
        var o = options ?? new EchoGateOptions();
        var context = Text(from, to, o.TextWindowSeconds);
        // With nothing said around the window, no caption counts as an echo.
        if (context.Length == 0) return false;
        return EchoGate.EchoedShare(text, context) >= o.EchoedShare;
    }
}
