using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Dallavel.Transcription;

/// <summary>Whisper through Whisper.net: ggml-*.bin models, on the CPU or a GPU runtime.</summary>
public sealed class WhisperTranscriber : ISpeechTranscriber
{
    static readonly object Gate = new();
    /// <summary>Whether the native runtime was chosen with a GPU, null before the first model.</summary>
    static bool? _gpuRuntime;

    readonly WhisperFactory _factory;
    readonly Action<string> _log;

    /// <summary>
    /// Whisper.net loads one native runtime for the whole process, chosen by the first model: a
    /// GPU asked for after a CPU start only takes effect after a restart.
    /// </summary>
    public static bool GpuNeedsRestart { get; private set; }

    public string Source => "whisper-net";
    public string Device { get; }

    WhisperTranscriber(WhisperFactory factory, string device, Action<string> log)
    {
        _factory = factory; Device = device; _log = log;
    }

    public static Task<WhisperTranscriber> CreateAsync(string path, Action<string>? log, bool gpu, string? gpuName) => Task.Run(() =>
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Download the speech model from Settings > AI first.", path);
        var sink = log ?? (_ => { });
        lock (Gate)
        {
            if (_gpuRuntime == null)
            {
                RuntimeOptions.RuntimeLibraryOrder = gpu
                    ? [RuntimeLibrary.Vulkan, RuntimeLibrary.Cuda, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx]
                    : [RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx];
                _gpuRuntime = gpu;
            }
            else if (gpu && _gpuRuntime == false && !GpuNeedsRestart)
            {
                GpuNeedsRestart = true;
                sink("Whisper stays on the CPU until the app restarts: its runtime was loaded without the GPU");
            }
        }
        var factory = WhisperFactory.FromPath(path, new WhisperFactoryOptions { UseGpu = gpu && _gpuRuntime == true });
        var loaded = RuntimeOptions.LoadedLibrary;
        var onCpu = loaded is null or RuntimeLibrary.Cpu or RuntimeLibrary.CpuNoAvx || !gpu;
        sink($"whisper {Path.GetFileName(path)} loaded on {(onCpu ? "CPU" : loaded.ToString())}");
        return new WhisperTranscriber(factory, onCpu ? "CPU" : gpuName ?? loaded.ToString()!, sink);
    });

    /// <summary>A first encode, so a GPU that fails does so here rather than mid-job.</summary>
    public async Task WarmUpAsync()
    {
        await using var processor = _factory.CreateBuilder().WithLanguage("en").Build();
        await foreach (var _ in processor.ProcessAsync(new float[16000])) { }
    }

    public async Task<List<TranscriptSegment>> TranscribeAsync(
        byte[] pcm48kS16, int channels, string? language = null, CancellationToken ct = default)
    {
        var samples = PcmConvert.ToMono16k(pcm48kS16, channels);
        var segments = new List<TranscriptSegment>();
        await foreach (var s in Process(samples, language, false, ct).ConfigureAwait(false))
            segments.Add(s);
        return segments;
    }

    public async Task<List<TranscriptSegment>> TranscribeStreamAsync(
        IPcmSampleSource source, string? language = null,
        IProgress<TimeSpan>? progress = null, CancellationToken ct = default,
        bool translateToEnglish = false, WhisperDecodeOptions? options = null)
    {
        var segments = new List<TranscriptSegment>();
        await foreach (var chunk in new PcmChunker().ChunksAsync(source, ct).ConfigureAwait(false))
        {
            // Each overlap is heard twice; a segment belongs to the chunk whose stride it starts in.
            await foreach (var s in Process(chunk.Samples.AsMemory(0, chunk.Length), language, translateToEnglish, ct).ConfigureAwait(false))
                if (chunk.Start + s.Start < chunk.KeepUntil)
                    segments.Add(s with { Start = chunk.Start + s.Start, End = chunk.Start + s.End });
            progress?.Report(chunk.Start + TimeSpan.FromSeconds(chunk.Length / 16000d));
        }
        return segments;
    }

    async IAsyncEnumerable<TranscriptSegment> Process(ReadOnlyMemory<float> samples, string? language, bool translate,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var builder = _factory.CreateBuilder()
            .WithLanguage(string.IsNullOrWhiteSpace(language) || language == "auto" ? "auto" : language == "zh-Hant" ? "zh" : language)
            .WithThreads(CpuTopology.PhysicalCores);
        if (translate) builder = builder.WithTranslate();
        await using var processor = builder.Build();
        await foreach (var s in processor.ProcessAsync(samples, ct).ConfigureAwait(false))
            yield return new TranscriptSegment(s.Start, s.End, s.Text, string.IsNullOrEmpty(s.Language) ? null : s.Language);
    }

    public void Dispose() => _factory.Dispose();
}

/// <summary>48 kHz 16-bit interleaved PCM to 16 kHz mono floats.</summary>
static class PcmConvert
{
    /// <summary>Averages the channels and every three frames into one sample.</summary>
    public static float[] ToMono16k(byte[] pcm48kS16, int channels)
    {
        var pcm = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(pcm48kS16.AsSpan(0, pcm48kS16.Length & ~1));
        var frames = pcm.Length / Math.Max(1, channels);
        var samples = new float[frames / 3];
        for (var i = 0; i < samples.Length; i++)
        {
            var sum = 0;
            for (var k = 0; k < 3 * channels; k++) sum += pcm[i * 3 * channels + k];
            samples[i] = sum / (3f * channels * 32768f);
        }
        return samples;
    }
}
