using Dallavel.Application.Contracts;
using Dallavel.Core.Logic;
using Dallavel.Transcription;

namespace Dallavel.Application;

/// <summary>The cross-session list: a name, how many clips back it up, and nothing else. The embeddings stay on disk.</summary>
public sealed record RememberedSpeaker(string Name, int Samples);

/// <summary>One row in a transcript's speaker panel. Pure data — the View turns it into form controls.</summary>
public sealed record SpeakerRow(string Label, string Name, bool IsAuto, bool HasVoice, int Lines);
