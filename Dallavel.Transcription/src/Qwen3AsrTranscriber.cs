using SherpaOnnx;

namespace Dallavel.Transcription;

/// <summary>
/// Qwen3-ASR through transcribe.cpp, or as an ONNX model folder through sherpa-onnx on the CPU.
/// The model hears at most a short utterance at a time, so tracks are cut into utterances at
/// pauses (UtteranceSplitter) and each is recognized alone.
/// </summary>
public sealed class Qwen3AsrTranscriber : ISpeechTranscriber, IUtteranceRecognizer
{
    const int Rate = 16000;
    readonly TranscribeCppModel? _model;
    readonly OfflineRecognizer? _onnx;

    Qwen3AsrTranscriber(TranscribeCppModel model) => _model = model;
    Qwen3AsrTranscriber(OfflineRecognizer onnx) => _onnx = onnx;

    public string Source => "qwen3-asr";
    /// <summary>"CPU" on the processor, the adapter's name on a GPU.</summary>
    public string Device => _model == null || _model.Device == "cpu" ? "CPU" : _model.Device;

    /// <summary>A GGUF model, on the GPU when asked for.</summary>
    public static Qwen3AsrTranscriber CreateGguf(string path, bool gpu, string? gpuName, Action<string>? log = null)
    {
        TranscribeCpp.Initialize(gpu, log);
        return new Qwen3AsrTranscriber(TranscribeCpp.LoadModel(path, gpu, gpuName, CpuTopology.PhysicalCores));
    }

    /// <summary>A model folder (conv_frontend.onnx, encoder.int8.onnx, decoder.int8.onnx, tokenizer/)
    /// runs through sherpa-onnx on the CPU; a file through transcribe.cpp.</summary>
    public static Qwen3AsrTranscriber Create(string path, Action<string>? log = null, string device = "cpu")
    {
        if (Directory.Exists(path))
        {
            var config = new OfflineRecognizerConfig();
            config.ModelConfig.Qwen3Asr.ConvFrontend = Path.Combine(path, "conv_frontend.onnx");
            config.ModelConfig.Qwen3Asr.Encoder = Path.Combine(path, "encoder.int8.onnx");
            config.ModelConfig.Qwen3Asr.Decoder = Path.Combine(path, "decoder.int8.onnx");
            config.ModelConfig.Qwen3Asr.Tokenizer = Path.Combine(path, "tokenizer");
            config.ModelConfig.NumThreads = CpuTopology.PhysicalCores;
            return new Qwen3AsrTranscriber(new OfflineRecognizer(config));
        }
        var gpu = device != "cpu";
        return CreateGguf(path, gpu, gpu ? device : null, log);
    }

    public UtteranceText RecognizeUtterance(float[] samples16kMono, string? prompt)
    {
        if (_onnx != null)
        {
            using var stream = _onnx.CreateStream();
            stream.AcceptWaveform(Rate, samples16kMono);
            _onnx.Decode(stream);
            return new UtteranceText(stream.Result.Text.Trim(), null);
        }
        var text = _model!.Recognize(samples16kMono, LocalVocabulary.Terms, prompt).Trim();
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
            var (text, language) = RecognizeUtterance(samples[span.Start..span.End], null);
            if (text.Length == 0) continue;
            segments.Add(new TranscriptSegment(from, start + TimeSpan.FromSeconds(span.End / (double)Rate), text, language));
        }
    }

    public void Dispose() { _model?.Dispose(); _onnx?.Dispose(); }
}
