using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallavel.Core.Logic;

/// What to do when a meeting stops recording: run the transcriber over the kept audio again,
/// and with what.
///
/// It stays off until a model is on disk, unless the person has stored a decision. After that
/// the setting is whatever the person left it at.
public static class AutoRetranscribe
{
    /// The switch in the settings file.
    public const string EnabledKey = "autoRetranscribeAfterRecording";

    /// The model the second pass uses, by id.
    public const string ModelKey = "localTranscribeModel";

    /// Below this there is nothing to subtitle.
    public const double MinimumSeconds = 5.0;

    /// A save that has never stored a decision is on once there is a model on disk.
    /// From then on the setting is whatever the person left it at.
    public static bool IsEnabled(bool? stored, bool qwenOnDisk) =>
        stored ?? qwenOnDisk;

    /// <summary>
    /// The checks run in a fixed order, and that order decides which Reason is reported: switched
    /// off, then too short, then edited by hand, then no model.
    /// </summary>
    public static Decision Decide(
        bool enabled,
        string? storedModel,
        IReadOnlyList<string> available,
        bool hasManualEdits,
        double seconds)
    {
        if (!enabled) return Decision.Skip(Reason.SwitchedOff);
        // Written negated so that a NaN length also counts as too short. 4.9 s is skipped and 5.0
        // s runs.
        if (!(seconds >= MinimumSeconds)) return Decision.Skip(Reason.TooShort);

        // Anything a person typed stays theirs: a re-run would replace it.
        if (hasManualEdits) return Decision.Skip(Reason.EditedByHand);

        // A stored model that is no longer available falls back to the first available one. An
        // empty list gives NoModel.
        var model = Pick(storedModel, available);
        return model is null ? Decision.Skip(Reason.NoModel) : Decision.Run(model);
    }

    /// What an unset or stale stored choice resolves to: the stored model when it is in the
    /// list, and the first available one otherwise.
    public static string? Pick(string? stored, IReadOnlyList<string> available) =>
        stored is not null && available.Contains(stored) ? stored : available.FirstOrDefault();

    /// <summary>
    /// `base` becomes `whisper-base`. WhisperVariant reverses this and gives null for an id without
    /// the prefix.
    /// </summary>
    public static string WhisperId(string variant) => "whisper-" + variant;

    public static string? WhisperVariant(string id) =>
        id.StartsWith("whisper-", StringComparison.Ordinal) ? id["whisper-".Length..] : null;

    /// <summary>
    /// The factories always set exactly one of Model and Skipped.
    /// </summary>
    public readonly record struct Decision(string? Model, Reason? Skipped)
    {
        /// True when there is a model to run over the audio.
        public bool Runs => Model is not null;

        public static Decision Run(string model) => new(model, null);

        public static Decision Skip(Reason reason) => new(null, reason);

        public override string ToString() => Runs ? "run(" + Model + ")" : $"skip({Skipped})";
    }

    /// Why a meeting produced no subtitles, for the page to say.
    public enum Reason { SwitchedOff, NoModel, EditedByHand, TooShort, UnreadableAudio }
}
