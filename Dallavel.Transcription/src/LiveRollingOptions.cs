using Dallavel.Core.Logic;

namespace Dallavel.Transcription;

/// <summary>What the rolling model needs to know about one live-captioning round.</summary>
public sealed record LiveRollingOptions
{
    /// <summary>Settlement, the anchored head and the live window.</summary>
    public LiveCaptionOptions Caption { get; init; } = new();

    /// <summary>Headphone bleed identification, applied live.</summary>
    public EchoGateOptions Echo { get; init; } = new();

    /// <summary>Whether the microphone channel is checked for echo of the other side.</summary>
    public bool ScreenEcho { get; init; } = true;

    /// <summary>What each side speaks, with "auto" still to be decided by identifying the languages.</summary>
    public string Language { get; init; } = "auto";

    /// <summary>
    /// The microphone side's language, set apart from Language and taking the same "auto".
    /// </summary>
    public string MicLanguage { get; init; } = "auto";

    /// <summary>Seconds a settlement is shown later than it was decided.</summary>
    public double Offset { get; init; } = 0;

    /// <summary>How long, in seconds, a backlog of unsettled words may build up.</summary>
    public double BacklogSeconds { get; init; } = 30;

    /// <summary>How late, in seconds, a final result may arrive before it counts as late.</summary>
    public double LateFinalSeconds { get; init; } = 5;

    /// <summary>Late final results on one channel before the captioning gives up on it.</summary>
    public int LateFinalsToGiveUp { get; init; } = 4;

    /// <summary>Failures in a row before the captioning gives up on a channel.</summary>
    public int FailuresToGiveUp { get; init; } = 3;
}
