using System.Runtime.CompilerServices;

namespace Dallavel.Transcription;

/// <summary>What <see cref="LiveRollingSession"/> does in a rolling session, counted up.</summary>
public sealed record LiveRollingStats
{
    /// <summary>Sentences ended at a pause.</summary>
    public required int Pauses { get; init; }
    /// <summary>Sentences cut at a sentence end out of the middle of the window.</summary>
    public required int SentenceCuts { get; init; }
    /// <summary>Sentences cut at a comma out of the middle of the window.</summary>
    public required int ClauseCuts { get; init; }
    /// <summary>Sentences cut at once because the window was full and the words piled up without an end.</summary>
    public required int ForcedCuts { get; init; }
    /// <summary>Interim results produced.</summary>
    public required int Interims { get; init; }
    /// <summary>Interims that were not run.</summary>
    public required int InterimsReplaced { get; init; }
    /// <summary>Finals run to the end.</summary>
    public required int Finals { get; init; }
    /// <summary>Finals that were dropped.</summary>
    public required int FinalsDropped { get; init; }
    /// <summary>Sentences dropped because they were the participant's own voice echoed back.</summary>
    public required int EchoesSkipped { get; init; }
    /// <summary>Sentences a text check flagged but that weren't echoes, so they were kept.</summary>
    public required int SuspectsKept { get; init; }
    /// <summary>How far behind the audio each interim arrived, in seconds.</summary>
    public IReadOnlyList<double> InterimLags { get; init; } = Array.Empty<double>();
    /// <summary>How long each final took after it was asked for, in seconds.</summary>
    public IReadOnlyList<double> FinalDelays { get; init; } = Array.Empty<double>();
    /// <summary>How long each final came after the speaker stopped, in seconds.</summary>
    public IReadOnlyList<double> AfterSpeech { get; init; } = Array.Empty<double>();
    /// <summary>Seconds the recognizer spent running at all.</summary>
    public required double BusySeconds { get; init; }
    /// <summary>Seconds the session ran.</summary>
    public required double RunSeconds { get; init; }
    /// <summary>The interval the refresher was at the end, in seconds.</summary>
    public required double InterimSeconds { get; init; }

    /// <summary>The middle number, or NaN for nothing.</summary>
    public static double Median(IReadOnlyList<double> values)
    {
        // ElementAt would throw on an empty list, so empty lists give NaN instead.
        if (values.Count == 0)
            return double.NaN;
        // With an even count this takes the upper of the two middle values rather than their
        // average, so {1, 2, 3, 4} gives 3. OrderBy sorts a copy and leaves the input list in its
        // order.
        return values.OrderBy(v => v).ElementAt(values.Count / 2);
    }

    /// <summary>The number that share of the way up.</summary>
    public static double Percentile(IReadOnlyList<double> values, double share)
    {
        if (values.Count == 0)
            return double.NaN;
        // The index is count × share rounded down, capped at the last element so a share of 1.0
        // gives the maximum. With 10 values, share 0.9 gives index 9, the largest.
        return values.OrderBy(v => v).ElementAt(Math.Min(values.Count - 1, (int)(values.Count * share)));
    }

    /// <summary>
    /// An empty delay list prints its median as NaN. The busy share falls back to 0 when RunSeconds
    /// is zero, to avoid dividing by zero.
    /// </summary>
    public override string ToString() =>
        $"{Pauses} sentences ended at a pause, {SentenceCuts} cut at a sentence end, {ClauseCuts} at a comma, {ForcedCuts} cut when the window was full; " +
        $"{Finals} finals, median {Median(FinalDelays):F2}s after being asked for ({Median(AfterSpeech):F2}s after the speaker stopped), {FinalsDropped} dropped; " +
        $"{Interims} interims, median {Median(InterimLags):F2}s behind the audio, {InterimsReplaced} not run; " +
        $"echo: {EchoesSkipped} sentences dropped, {SuspectsKept} suspects kept; " +
        $"recognizing took {(RunSeconds > 0 ? 100.0 * BusySeconds / RunSeconds : 0):F0}% of the time, refresh interval now {InterimSeconds:F1}s";
}
