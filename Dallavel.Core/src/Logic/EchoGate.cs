namespace Dallavel.Core.Logic;

using System.Globalization;
using System.Text;

/// <summary>
/// Settings for the echo gate. The gate tells a real speaker from the
/// microphone picking up the system audio. It uses the frame powers of
/// both recordings and, for lines, how much of their text the other side
/// already said.
/// </summary>
public sealed record EchoGateOptions
{
    /// <summary>
    /// Length of one power frame. At 16000 Hz the default 0.1 s is 1600 samples per frame.
    /// </summary>
    public double FrameSeconds { get; init; } = 0.1;

    /// <summary>A frame of the system audio counts as active from this
    /// level (dB of its mean square).</summary>
    public float SystemActiveDb { get; init; } = -50;

    /// <summary>The share of the span's frames in which the system audio
    /// has to be active.</summary>
    public double OverlapShare { get; init; } = 0.6;

    /// <summary>The system audio this many dB above the microphone makes
    /// the span an echo.</summary>
    public float EchoBelowDb { get; init; } = 24;

    /// <summary>From this margin up to <see cref="EchoBelowDb"/> the span
    /// is only a suspect.</summary>
    public float SuspectBelowDb { get; init; } = 6;

    /// <summary>A scrap has no background level to measure.</summary>
    public double MinSeconds { get; init; } = 0.4;

    /// <summary>The share of a line's letters that must already stand in
    /// what the other side said.</summary>
    public double EchoedShare { get; init; } = 0.45;

    /// <summary>
    /// How far before and after a suspect span the other side's lines are gathered for the text
    /// comparison.
    /// </summary>
    public double TextWindowSeconds { get; init; } = 6;
}

public static class EchoGate
{
    /// <summary>The mean square of each frame of
    /// <see cref="EchoGateOptions.FrameSeconds"/>.</summary>
    public static float[] FramePower(
        ReadOnlySpan<float> samples, int sampleRate = 16000,
        EchoGateOptions? options = null)
    {
        int frame = FrameLength(options ?? new EchoGateOptions(), sampleRate);
        // Trailing samples that do not fill a whole frame are dropped. For example, 16800 samples
        // at 1600 per frame give 10 frames.
        int frames = samples.Length / frame;
        float[] power = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float sum = 0;
            foreach (float x in samples.Slice(i * frame, frame))
                sum += x * x;
            power[i] = sum / frame;
        }
        return power;
    }

    /// <summary>
    /// Judges a span, given in samples, by the frame powers of the
    /// microphone and the system audio. The span is checked only where the
    /// system audio was active for most of it. The more the system audio
    /// outweighs the microphone, the likelier it is that the microphone
    /// only heard it.
    /// </summary>
    public static EchoVerdict Verdict(
        IReadOnlyList<float> microphone, IReadOnlyList<float> systemPower,
        int spanStart, int spanLength, int sampleRate = 16000,
        EchoGateOptions? options = null)
    {
        EchoGateOptions o = options ?? new EchoGateOptions();
        if (spanLength / (double)sampleRate < o.MinSeconds)
            return EchoVerdict.Clean; // a scrap has no background level to measure

        int frame = FrameLength(o, sampleRate);
        // The start frame holds spanStart and the end frame rounds down, but the range always
        // covers at least one frame and stops at the microphone's frame count. For example,
        // spanStart 8000 and length 8000 at 1600 per frame give frames 5 to 9.
        int from = spanStart / frame;
        int count = Math.Min(microphone.Count,
            Math.Max(from + 1, (spanStart + spanLength) / frame));
        // The span lies past the microphone frames or starts before zero, so there is nothing to
        // measure.
        if (count <= from || from < 0)
            return EchoVerdict.Clean;

        // dB to mean square: the default -50 dB gives a threshold of 1e-5.
        float threshold = MathF.Pow(10, o.SystemActiveDb / 10);
        float mics = 0, system = 0;
        int carried = 0;
        for (int i = from; i < count; i++)
        {
            mics += microphone[i];
            // System frames past the end of its list count as silent, so they lower the active
            // share.
            float sys = i < systemPower.Count ? systemPower[i] : 0;
            system += sys;
            if (sys >= threshold)
                carried++;
        }

        int frames = count - from;
        // Both sums must be positive for the log ratio below. Written as !(x > 0), the test also
        // rejects NaN.
        if (carried / (double)frames < o.OverlapShare || !(mics > 0) || !(system > 0))
            return EchoVerdict.Clean;
        // The ratio of summed powers in dB. A system sum 100 times the microphone's gives 20 dB,
        // which is a Suspect under the defaults (6 up to 24).
        float ratioDb = 10 * MathF.Log10(system / mics);
        return ratioDb >= o.EchoBelowDb ? EchoVerdict.Echo
            : ratioDb >= o.SuspectBelowDb ? EchoVerdict.Suspect
            : EchoVerdict.Clean;
    }

    /// <summary>
    /// The fraction of the letters and digits of <paramref name="text"/>
    /// that also stand, in order, in <paramref name="reference"/> (the
    /// longest common subsequence). It is 0 when none do and 1 when all do.
    /// </summary>
    public static double EchoedShare(string text, string reference)
    {
        // One id table serves both strings, so equal text elements get equal ids and the DP
        // compares ints.
        Dictionary<string, int> ids = new(StringComparer.Ordinal);
        int[] letters = Letters(text, ids), referenceLetters = Letters(reference, ids);
        if (letters.Length == 0 || referenceLetters.Length == 0)
            return 0;

        // The longest common subsequence by a two-row rolling DP, so no
        // full table is allocated.
        int[] previous = new int[referenceLetters.Length + 1];
        int[] current = new int[referenceLetters.Length + 1];
        foreach (int letter in letters)
        {
            // current[0] stays 0 throughout, which is the empty-prefix column.
            for (int j = 0; j < referenceLetters.Length; j++)
                current[j + 1] = letter == referenceLetters[j]
                    ? previous[j] + 1
                    : Math.Max(previous[j + 1], current[j]);
            (previous, current) = (current, previous);
        }
        // After the last swap, previous holds the final row. The share is over the text's own
        // letters, so a long reference does not lower it.
        return previous[referenceLetters.Length] / (double)letters.Length;
    }

    /// <summary>
    /// The indices of the lines in <paramref name="mine"/> that lie within
    /// half a second of a span in <paramref name="suspects"/>. Each such
    /// line must also have, by <see cref="EchoedShare(string, string)"/>,
    /// at least <see cref="EchoGateOptions.EchoedShare"/> of its text in
    /// what <paramref name="theirs"/> said within
    /// <see cref="EchoGateOptions.TextWindowSeconds"/> of that span.
    /// </summary>
    public static HashSet<int> EchoedLines(
        IReadOnlyList<(double At, string Text)> mine,
        IReadOnlyList<(double At, string Text)> theirs,
        IReadOnlyList<(double Start, double End)> suspects,
        EchoGateOptions? options = null)
    {
        EchoGateOptions o = options ?? new EchoGateOptions();
        HashSet<int> picked = [];
        if (suspects.Count == 0)
            return picked;

        for (int i = 0; i < mine.Count; i++)
        {
            var (at, text) = mine[i];
            (double Start, double End)? suspect = null;
            foreach (var span in suspects)
                if (at >= span.Start - 0.5 && at <= span.End + 0.5) { suspect = span; break; }
            if (suspect == null)
                continue;
            var (start, end) = suspect.Value;
            double low = start - o.TextWindowSeconds, high = end + o.TextWindowSeconds;
            var nearby = new StringBuilder();
            foreach (var (theirAt, theirText) in theirs)
                if (theirAt >= low && theirAt <= high)
                    nearby.Append(theirText);
            if (EchoedShare(text, nearby.ToString()) >= o.EchoedShare)
                picked.Add(i);
        }
        return picked;
    }

    /// <summary>
    /// At least one sample, so the frame count never divides by zero.
    /// </summary>
    private static int FrameLength(EchoGateOptions options, int sampleRate) =>
        Math.Max(1, (int)Math.Round(options.FrameSeconds * sampleRate, MidpointRounding.AwayFromZero));

    private static int[] Letters(string text, Dictionary<string, int> ids)
    {
        if (string.IsNullOrEmpty(text))
            return [];
        // Lower case and composed form, so case and composed or decomposed spellings compare
        // equal.
        string composed = Composed(text.ToLowerInvariant());
        var letters = new List<int>(composed.Length);
        TextElementEnumerator it = StringInfo.GetTextElementEnumerator(composed);
        while (it.MoveNext())
        {
            string element = it.GetTextElement();
            // An element is kept or skipped by its first rune only; combining marks after it go
            // along with it.
            Rune.DecodeFromUtf16(element, out Rune rune, out _);
            if (!Rune.IsLetter(rune) && !Rune.IsNumber(rune))
                continue;
            if (!ids.TryGetValue(element, out int id))
                ids.Add(element, id = ids.Count);
            letters.Add(id);
        }
        return letters.ToArray();
    }

    private static string Composed(string text)
    {
        try
        {
            return text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return text; // malformed input has nothing to compose
        }
    }
}
