/*
 * One channel's transcript entries and language, held until commit; a null language leaves the
 * stored document's language unchanged.
 */
using Dallavel.Core.Models;

namespace Dallavel.Transcription;

public sealed record TrackTranscript(Channel Channel , List<TranscriptEntry> Entries, string? Language);
