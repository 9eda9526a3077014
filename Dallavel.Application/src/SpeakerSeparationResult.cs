namespace Dallavel.Application;

/// <summary>A clip's speakers as they were just written into the transcript.</summary>
/// <param name="Speakers">How many distinct speakers were labelled.</param>
/// <param name="Recognized">How many were named from the speaker library.</param>
/// <param name="AutoNamed">The names that were filled in with no one's help — what the
/// user is about to be told about, in that order.</param>
public sealed record SpeakerSeparationResult(int Speakers, int Recognized,
    IReadOnlyList<string> AutoNamed);
