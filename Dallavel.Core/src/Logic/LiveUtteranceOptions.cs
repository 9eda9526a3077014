namespace Dallavel.Core.Logic;

/// <summary>
/// Settings for finding, decoding and cutting utterances in the stream.
/// </summary>
public sealed record LiveUtteranceOptions
{
    /// <summary>
    /// Every seconds setting below becomes samples at this rate. MaxSeconds 10 is 160000 samples,
    /// and with CutSearchSeconds 3 a cut is sought between 7 and 10 s in.
    /// </summary>
    public int SampleRate { get; init; } = 16000;
    /// <summary>
    /// 800 samples at 16000 Hz. EndpointSeconds 0.4 is then 8 frames and MinimumSeconds 0.25 is 5.
    /// </summary>
    public double FrameSeconds { get; init; } = 0.05;

    /// <summary>A frame this loud opens an utterance.</summary>
    public double HighestOpenDb { get; init; } = -50.0;
    /// <summary>Below this, speech never counts, whatever the noise does.</summary>
    public double LowestOpenDb { get; init; } = -62.0;
    /// <summary>And this far above the noise, so the microphone being busy
    /// doesn't start dictation on its own.</summary>
    public double AboveNoiseDb { get; init; } = 12.0;
    /// <summary>How far under the open threshold an utterance may drift
    /// and still count as speech.</summary>
    public double HoldBelowOpenDb { get; init; } = 6.0;
    /// <summary>
    /// 80 frames of 0.05 s.
    /// </summary>
    public double NoiseWindowSeconds { get; init; } = 4.0;

    /// <summary>This much sustained silence ends an utterance.</summary>
    public double EndpointSeconds { get; init; } = 0.4;

    /// <summary>How much audio an utterance collects before it is first
    /// decoded, so there is a caption to be had while it is still going.</summary>
    public double FirstInterimSeconds { get; init; } = 0.5;
    /// <summary>Once started, decode again every this long.</summary>
    public double InterimSeconds { get; init; } = 0.8;

    /// <summary>
    /// In the first stretch of an utterance, nothing says whether it is a
    /// greeting, a name, or a sentence still to come, so it is decoded
    /// less often until it has grown out of that stretch.
    /// </summary>
    public double EarlySeconds { get; init; } = 3.0;

    /// <summary>
    /// And less often again while the decoding so far has kept changing
    /// the ending that was just written, since finishing there can only
    /// print things twice.
    /// </summary>
    public double EarlyShare { get; init; } = 0.625;

    /// <summary>An utterance running longer than this is cut.</summary>
    public double MaxSeconds { get; init; } = 10.0;

    /// <summary>When it must be cut, look this close to the limit for
    /// the quietest place in it.</summary>
    public double CutSearchSeconds { get; init; } = 3.0;

    /// <summary>Audio kept from before the open, so the first word isn't clipped.</summary>
    public double PrerollSeconds { get; init; } = 0.3;

    /// <summary>Silence kept after the last word, so the end of it isn't clipped.</summary>
    public double TailSeconds { get; init; } = 0.2;

    /// <summary>Utterances this short are discarded rather than decoded.</summary>
    public double MinimumSeconds { get; init; } = 0.25;
}
