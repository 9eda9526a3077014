namespace Dallavel.Transcription;

/// <summary>
/// Qwen3-ASR through transcribe.cpp. The model hears at most a short utterance at a time, so
/// tracks are cut into utterances at pauses (UtteranceSplitter) and each is recognized alone.
/// </summary>
public sealed class Qwen3AsrTranscriber : ISpeechTranscriber, IUtteranceRecognizer
{
    const int Rate = 16000;
    readonly TranscribeCppModel _model;

    Qwen3AsrTranscriber(TranscribeCppModel model) => _model = model;

    public string Source => "qwen3-asr";
    /// <summary>"CPU" on the processor, the adapter's name on a GPU.</summary>
    public string Device => _model.Device == "cpu" ? "CPU" : _model.Device;

    /// <summary>A GGUF model, on the GPU when asked for.</summary>
    public static Qwen3AsrTranscriber CreateGguf(string path, bool gpu, string? gpuName, Action<string>? log = null)
    {
        TranscribeCpp.Initialize(gpu, log);
        return new Qwen3AsrTranscriber(TranscribeCpp.LoadModel(path, gpu, gpuName, CpuTopology.PhysicalCores));
    }

    public static Qwen3AsrTranscriber Create(string path, Action<string>? log = null, string device = "cpu")
    {
        var gpu = device != "cpu";
        TranscribeCpp.Initialize(gpu, log);
        return new Qwen3AsrTranscriber(TranscribeCpp.LoadModel(path, gpu, gpu ? device : null, CpuTopology.PhysicalCores));
    }

    public UtteranceText RecognizeUtterance(float[] samples16kMono, string? prompt)
    {
        var text = _model.Recognize(samples16kMono, LocalVocabulary.Terms, prompt).Trim();
        return new UtteranceText(text, _model.DetectedLanguage.Length > 0 ? _model.DetectedLanguage : null);
    }

    public Task<List<TranscriptSegment>> TranscribeAsync(
        byte[] pcm48kS16, int channels, string? language = null, CancellationToken ct = default)
    {
        var samples = PcmConvert.ToMono16k(pcm48kS16, channels);
        return Task.Run(() =>
        {
            var segments = new List<TranscriptSegment>();
            Recognize(samples, samples.Length, TimeSpan.Zero, TimeSpan.MaxValue, segments, ct);
            return segments;
        }, ct);
    }

    /// <summary>The language is detected per utterance; translation is Whisper's alone.</summary>
    public async Task<List<TranscriptSegment>> TranscribeStreamAsync(
        IPcmSampleSource source, string? language = null,
        IProgress<TimeSpan>? progress = null, CancellationToken ct = default,
        bool translateToEnglish = false, WhisperDecodeOptions? options = null)
    {
        var segments = new List<TranscriptSegment>();
        await foreach (var chunk in new PcmChunker().ChunksAsync(source, ct).ConfigureAwait(false))
        {
            await Task.Run(() => Recognize(chunk.Samples, chunk.Length, chunk.Start, chunk.KeepUntil, segments, ct), ct).ConfigureAwait(false);
            progress?.Report(chunk.Start + TimeSpan.FromSeconds(chunk.Length / (double)Rate));
        }
        return segments;
    }

    /// <summary>Cuts {count} samples into utterances and adds the text of those that start before {keepUntil}.</summary>
    void Recognize(float[] samples, int count, TimeSpan start, TimeSpan keepUntil, List<TranscriptSegment> segments, CancellationToken ct)
    {
        foreach (var span in UtteranceSplitter.Split(samples.AsSpan(0, count), new AudioSpan(0, count), Rate))
        {
            ct.ThrowIfCancellationRequested();
            var from = start + TimeSpan.FromSeconds(span.Start / (double)Rate);
            if (from >= keepUntil) break;
            var text = _model.Recognize(samples.AsSpan(span.Start, span.Length), LocalVocabulary.Terms, null).Trim();
            if (text.Length == 0) continue;
            segments.Add(new TranscriptSegment(from, start + TimeSpan.FromSeconds(span.End / (double)Rate), text,
                _model.DetectedLanguage.Length > 0 ? _model.DetectedLanguage : null));
        }
    }

    public void Dispose() => _model.Dispose();
}
