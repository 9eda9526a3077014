// The choice rules shared by the Start pickers.

namespace Dallavel.Core.Logic;

public static class TranscribeChoices
{
    public sealed record Offer(
        string Id,
        string Title,
        string Trait,
        long Bytes,
        bool Downloaded,
        bool SlowHere = false
    );

    /// Every model, Qwen first: the first Qwen model is the recommendation.
    public static IReadOnlyList<TranscribeChoice> List(
        IReadOnlyList<Offer> qwen,
        IReadOnlyList<Offer> whisper,
        string? suggestedWhisper
    )
    {
        // Only Whisper offers can be flagged slow here; Qwen choices always carry SlowHere false.
        // Recommended starts false everywhere and is set below on at most one choice.
        var choices = qwen
            .Select(o => new TranscribeChoice(o.Id, TranscribeChoice.EngineKind.Qwen, o.Title, o.Trait, o.Bytes, o.Downloaded, false, false))
            .Concat(whisper.Select(o => new TranscribeChoice(o.Id, TranscribeChoice.EngineKind.Whisper, o.Title, o.Trait, o.Bytes, o.Downloaded, false, o.SlowHere)))
            .ToList();

        // The first Qwen choice in offer order takes the badge whenever any Qwen model is offered,
        // even if it is not downloaded.
        var recommended = choices.FindIndex(c => c.Engine == TranscribeChoice.EngineKind.Qwen);
        // No Qwen model offered: the suggested Whisper model takes the badge.
        if (recommended < 0 && suggestedWhisper is not null)
        {
            // A suggested id that matches no choice leaves the index at -1, so nothing is
            // recommended.
            recommended = choices.FindIndex(c => c.Id == suggestedWhisper);
        }
        if (recommended >= 0)
        {
            choices[recommended] = choices[recommended] with { Recommended = true };
        }
        return choices;
    }

    /// The model a fresh Start opens with: what was used last (if it is still here),
    /// else a downloaded model that is not slow here, else any downloaded model, else
    /// the recommendation, else the first — never a model that is not on this machine
    /// while one is.
    public static TranscribeChoice? Preselected(string? stored, IReadOnlyList<TranscribeChoice> choices)
    {
        // A stored id counts only if that model is downloaded; otherwise the chain falls through.
        // An empty list yields null.
        return (stored is null ? null : choices.FirstOrDefault(c => c.Id == stored && c.Downloaded))
            ?? choices.FirstOrDefault(c => c.Downloaded && !c.SlowHere)
            ?? choices.FirstOrDefault(c => c.Downloaded)
            ?? choices.FirstOrDefault(c => c.Recommended)
            ?? choices.FirstOrDefault();
    }
}
