using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.Transcription;

/// <summary>
/// Turns decoded segments into transcript entries and writes them through TranscriptStore,
/// replacing each committed channel's earlier entries.
/// </summary>
public sealed class TranscriptionPipeline
{
    private readonly ISpeechTranscriber _transcriber;
    private readonly Action<string> _log;

    public TranscriptionPipeline(ISpeechTranscriber transcriber, Action<string>? log = null)
    {
        _transcriber = transcriber;
        // A null log becomes a no-op, so callers never check it.
        _log = log ?? (_ => { });
    }

    // Whole track in one decode.
    public async Task<TranscriptDocument> TranscribeChannelAsync(
        string audioPath, byte[] pcm48kS16, int channels,
        Channel channel, DateTimeOffset recordingStartUtc, string? language = null)
    {
        var segments = await _transcriber.TranscribeAsync(pcm48kS16, channels, language);
        _log($"{channel}: {segments.Count} segments");
        return Commit(audioPath, new[]
        {
            new TrackTranscript(channel,
                BuildEntries(segments, channel, recordingStartUtc, language), language),
        }, _transcriber.Source);
    }

    // Streams the track from the recording off ffmpeg's stdout rather
    // than buffering it whole; the caller decides when to commit it.
    // ct stops the decode mid-way; progress reports audio decoded.
    public async Task<TrackTranscript> TranscribeTrackAsync(
        string audioPath, int streamIndex, Channel channel,
        DateTimeOffset recordingStartUtc, string? language = null,
        IProgress<TimeSpan>? progress = null, CancellationToken ct = default,
        bool translateToEnglish = false,
        WhisperDecodeOptions? options = null)
    {
        // Disposed when this method exits, including on cancellation or a failed decode.
        using var pcm = AudioDecoder.OpenPcm16kMonoFloat(audioPath, streamIndex);
        var segments = await _transcriber.TranscribeStreamAsync(
            pcm, language, progress, ct, translateToEnglish, options);
        var entries = BuildEntries(segments, channel, recordingStartUtc, language,
            translatedToEnglish: translateToEnglish);
        _log($"{channel}: {segments.Count} segments, {entries.Count} kept");
        return new TrackTranscript(channel, entries, language);
    }

    public async Task<TranscriptDocument> TranscribeChannelStreamingAsync(
        string audioPath, int streamIndex, Channel channel,
        DateTimeOffset recordingStartUtc, string? language = null,
        IProgress<TimeSpan>? progress = null, CancellationToken ct = default,
        bool translateToEnglish = false)
    {
        var track = await TranscribeTrackAsync(audioPath, streamIndex, channel,
            recordingStartUtc, language, progress, ct, translateToEnglish);
        return Commit(audioPath, new[] { track }, _transcriber.Source);
    }

    // Whisper's segment timestamps are relative to the decoded track;
    // shift onto the recording timeline, drop non-speech and collapse
    // consecutive repeats.
    public static List<TranscriptEntry> BuildEntries(
        IReadOnlyList<TranscriptSegment> segments, Channel channel,
        DateTimeOffset recordingStartUtc, string? language,
        bool translatedToEnglish = false)
    {
        // Trimmed before normalizing and filtering; normalization gets both the requested language
        // and the segment's own detection.
        var timed = segments
            .Select(s => (s.Start, Text: translatedToEnglish
                ? s.Text.Trim() // already English, no script to normalize
                : ChineseVariant.Normalize(s.Text.Trim(), language, s.Language)))
            .Where(s => !RepeatFilter.IsNonSpeech(s.Text))
            .ToList();
        // Repeats are collapsed after non-speech is dropped, so lines separated only by dropped
        // noise still count as consecutive. A Start of 00:01:05 on a recording begun at 10:00:00
        // gives 10:01:05.
        return RepeatFilter.CollapseConsecutive(timed, s => s.Text, 3).Select(s =>
            new TranscriptEntry
            {
                Channel = channel,
                Text = s.Text,
                Timestamp = recordingStartUtc + s.Start
            }).ToList();
    }

    public static TranscriptDocument Commit(
        string audioPath, IReadOnlyList<TrackTranscript> tracks,
        string source = "whisper-net")
        => TranscriptStore.Mutate(audioPath, doc => Replace(doc, tracks, source));

    private static void Replace(TranscriptDocument doc,
        IReadOnlyList<TrackTranscript> tracks, string source)
    {
        // All committed channels are cleared before any entries are added, so two tracks sharing a
        // channel both survive.
        foreach (var track in tracks) // clear before adding (rerun safety)
            doc.Entries.RemoveAll(e => e.Channel == track.Channel);
        foreach (var track in tracks)
            doc.Entries.AddRange(track.Entries);
        // Tracks are appended one after another; sorting interleaves them by time before
        // near-duplicates are merged.
        doc.Entries.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
        // Merge near-duplicate entries that land close together.
        doc.Entries = TranscriptDedup.Deduplicate(doc.Entries, 1.5, 0.7);
        doc.TranscriptSource = source;
        // A track with no language leaves AudioLanguage as it was.
        foreach (var track in tracks)
            if (track.Language != null)
                doc.AudioLanguage = track.Language; // last detection wins
    }

    // Commits an automatic transcript unless it recognized nothing or the
    // stored transcript has been edited by hand; the live captions it
    // replaces are backed up first.
    public static AutomaticCommit CommitKeepingLive(
        string audioPath, IReadOnlyList<TrackTranscript> tracks, string source)
    {
        // An empty track list also counts as nothing recognized.
        if (tracks.All(track => track.Entries.Count == 0))
            return AutomaticCommit.NothingRecognized;

        // Checked again inside the mutation below.
        if (HasManualEdits(TranscriptStore.LoadDoc(audioPath)))
            return AutomaticCommit.EditedByHand;

        var outcome = AutomaticCommit.Replaced;
        TranscriptStore.Mutate(audioPath, doc =>
        {
            // Re-read inside the mutation: an edit saved since the first
            // check must still win.
            if (HasManualEdits(doc)) outcome = AutomaticCommit.EditedByHand;
            else
            {
                outcome = AutomaticCommit.Replaced;
                // Back up before Replace removes the channels' existing entries.
                LiveCaptionBackup.Keep(doc);
                Replace(doc, tracks, source);
            }
        });
        // Holds whatever the mutation decided.
        return outcome;
    }

    // A transcript somebody has corrected is not a live one any more.
    public static bool HasManualEdits(TranscriptDocument? doc)
        => doc?.Entries.Any(e => e.Modified) == true;

    public enum AutomaticCommit { Replaced, NothingRecognized, EditedByHand, KeptLiveBecauseNoSpeech = NothingRecognized }
}
