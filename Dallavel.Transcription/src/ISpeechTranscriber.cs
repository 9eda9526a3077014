namespace Dallavel.Transcription;

/// <summary>
/// Start and End are offsets into the decoded track, not the recording; BuildEntries adds the
/// recording start to Start and does not use End.
/// </summary>
public record TranscriptSegment(
    TimeSpan Start, TimeSpan End, string Text, string? Language = null);

// Language on a segment is the engine's detection for it, null where the
// engine does not report one.
public interface ISpeechTranscriber : IDisposable
{
    string Source { get; } // stamped into the transcript as its source
    // Where decode runs; "CPU" unless the transcriber says otherwise.
    string Device => "CPU";
    // 48 kHz 16-bit PCM, interleaved over the given channels
    Task<List<TranscriptSegment>> TranscribeAsync(
        byte[] pcm48kS16, int channels, string? language = null,
        CancellationToken ct = default);
    // Pull-based 16 kHz mono floats (see AudioDecoder.OpenPcm16kMonoFloat);
    // peak memory independent of track length
    // progress reports audio decoded; ct stops the decode
    Task<List<TranscriptSegment>> TranscribeStreamAsync(
        IPcmSampleSource source, string? language = null,
        IProgress<TimeSpan>? progress = null, CancellationToken ct = default,
        bool translateToEnglish = false, WhisperDecodeOptions? options = null);
}
