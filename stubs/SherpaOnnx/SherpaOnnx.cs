// Stand-in for sherpa-onnx's speaker diarization and speaker embedding API (package
// org.k2fsa.sherpa.onnx, not served here), with only the members Dallavel's speaker identification
// calls. No neural models run: speech runs are found by energy, each run gets a spectral
// embedding, and runs are clustered by cosine distance against the threshold. Everything is
// computed from the samples handed in; the model paths are only carried along.
// It also stands in for the offline recognizer that runs Qwen3-ASR on the CPU: loading
// fails, as the real loader does, when a model file named in the config is missing, and it
// recognizes no words: like stubs/transcribe-cpp, the text describes the voiced spans of the
// samples (their times and pitch).
using System.Globalization;

namespace SherpaOnnx;

public struct OfflineSpeakerSegmentationPyannoteModelConfig
{
    public string Model;
    public float WindowShiftRatio;
}

public struct OfflineSpeakerSegmentationModelConfig
{
    public OfflineSpeakerSegmentationPyannoteModelConfig Pyannote;
    public int NumThreads;
    public int Debug;
    public string Provider;
}

public struct SpeakerEmbeddingExtractorConfig
{
    public string Model;
    public int NumThreads;
    public int Debug;
    public string Provider;
}

public struct FastClusteringConfig
{
    public FastClusteringConfig() { }
    public int NumClusters = -1;
    public float Threshold = 0.5f;
}

public struct OfflineSpeakerDiarizationConfig
{
    public OfflineSpeakerDiarizationConfig() { }
    public OfflineSpeakerSegmentationModelConfig Segmentation;
    public SpeakerEmbeddingExtractorConfig Embedding;
    public FastClusteringConfig Clustering = new();
    public float MinDurationOn = 0.3f;
    public float MinDurationOff = 0.5f;
}

public delegate int OfflineSpeakerDiarizationProgressCallback(int numProcessedChunks, int numTotalChunks, IntPtr arg);

public class OfflineSpeakerDiarizationSegment
{
    public float Start;
    public float End;
    public int Speaker;
}

public class OfflineSpeakerDiarization : IDisposable
{
    readonly OfflineSpeakerDiarizationConfig _config;

    public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config) => _config = config;

    public int SampleRate => Voice.Rate;

    /// <summary>
    /// Speech runs (louder than the room, split at pauses of MinDurationOff), one embedding each,
    /// then each run joins the nearest speaker within the threshold or starts a new one.
    /// </summary>
    public OfflineSpeakerDiarizationSegment[] ProcessWithCallback(float[] samples, OfflineSpeakerDiarizationProgressCallback callback, IntPtr arg)
    {
        var runs = Voice.Runs(samples, _config.MinDurationOn, _config.MinDurationOff);
        var centroids = new List<(float[] Sum, int Count)>();
        var result = new List<OfflineSpeakerDiarizationSegment>();
        for (var i = 0; i < runs.Count; i++)
        {
            var (start, end) = runs[i];
            var embedding = Voice.Embed(samples.AsSpan(start, end - start));
            var best = -1;
            var bestDistance = double.MaxValue;
            for (var c = 0; c < centroids.Count; c++)
            {
                var d = 1 - Voice.Cosine(centroids[c].Sum, embedding);
                if (d < bestDistance) { bestDistance = d; best = c; }
            }
            var open = _config.Clustering.NumClusters <= 0 || centroids.Count < _config.Clustering.NumClusters;
            if (best < 0 || (bestDistance >= _config.Clustering.Threshold && open))
            {
                centroids.Add((embedding.ToArray(), 1));
                best = centroids.Count - 1;
            }
            else
            {
                var (sum, count) = centroids[best];
                for (var k = 0; k < sum.Length; k++) sum[k] += embedding[k];
                centroids[best] = (sum, count + 1);
            }
            result.Add(new OfflineSpeakerDiarizationSegment
            {
                Start = start / (float)Voice.Rate, End = end / (float)Voice.Rate, Speaker = best,
            });
            if (callback(i + 1, runs.Count, arg) != 0) break;
        }
        return result.ToArray();
    }

    public void Dispose() { }
}

public class OnlineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    internal bool Finished;

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        if (sampleRate != Voice.Rate) throw new ArgumentException("16 kHz expected", nameof(sampleRate));
        Samples.AddRange(samples);
    }

    public void InputFinished() => Finished = true;

    public void Dispose() { }
}

public class SpeakerEmbeddingExtractor : IDisposable
{
    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config) { }

    public int Dim => Voice.Bands;

    public OnlineStream CreateStream() => new();

    /// <summary>Ready once input is finished and holds at least a quarter second.</summary>
    public bool IsReady(OnlineStream stream) => stream.Finished && stream.Samples.Count >= Voice.Rate / 4;

    public float[] Compute(OnlineStream stream) => Voice.Embed(stream.Samples.ToArray());

    public void Dispose() { }
}

public struct OfflineQwen3AsrModelConfig
{
    public string ConvFrontend;
    public string Encoder;
    public string Decoder;
    public string Tokenizer;
}

public struct OfflineModelConfig
{
    public OfflineQwen3AsrModelConfig Qwen3Asr;
    public int NumThreads;
}

public struct OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig;
}

public class OfflineRecognizerResult
{
    public string Text { get; internal set; } = "";
}

public class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = new();

    public OfflineRecognizerResult Result { get; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        if (sampleRate != Voice.Rate) throw new ArgumentException("16 kHz expected", nameof(sampleRate));
        Samples.AddRange(samples);
    }

    public void Dispose() { }
}

public class OfflineRecognizer : IDisposable
{
    /// <summary>Fails when the Qwen3-ASR model files or the tokenizer folder are not there.</summary>
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var qwen = config.ModelConfig.Qwen3Asr;
        foreach (var (name, file) in new[] { ("conv frontend", qwen.ConvFrontend), ("encoder", qwen.Encoder), ("decoder", qwen.Decoder) })
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new InvalidOperationException($"qwen3-asr {name} '{file}' does not exist");
        if (string.IsNullOrEmpty(qwen.Tokenizer) || !Directory.Exists(qwen.Tokenizer))
            throw new InvalidOperationException($"qwen3-asr tokenizer '{qwen.Tokenizer}' does not exist");
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream) => stream.Result.Text = Voice.Describe(stream.Samples.ToArray());

    public void Dispose() { }
}

/// <summary>The signal measures behind the stand-in.</summary>
static class Voice
{
    public const int Rate = 16000;
    public const int Bands = 24;
    const int Frame = 400; // 25 ms

    /// <summary>Sample ranges of speech: frames above a level derived from the quietest and loudest.</summary>
    public static List<(int Start, int End)> Runs(float[] samples, float minOn, float minOff)
    {
        var frames = samples.Length / Frame;
        var level = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var i = 0; i < Frame; i++) sum += samples[f * Frame + i] * (double)samples[f * Frame + i];
            level[f] = Math.Sqrt(sum / Frame);
        }
        var runs = new List<(int, int)>();
        if (frames == 0) return runs;
        var sorted = level.OrderBy(x => x).ToArray();
        var threshold = Math.Max(0.005, Math.Max(sorted[frames / 10] * 4, sorted[^1] / 30));
        var gap = Math.Max(1, (int)(minOff * Rate / Frame));
        int? start = null;
        var last = 0;
        for (var f = 0; f <= frames; f++)
        {
            var loud = f < frames && level[f] >= threshold;
            if (loud) { start ??= f; last = f; }
            else if (start is { } s && (f == frames || f - last > gap))
            {
                if ((last + 1 - s) * Frame >= minOn * Rate) runs.Add((s * Frame, (last + 1) * Frame));
                start = null;
            }
        }
        return runs;
    }

    /// <summary>
    /// Log energy in bands spaced evenly in pitch from 80 Hz to 4 kHz, averaged over the frames and
    /// centred, so it tells voices apart by where their energy sits.
    /// </summary>
    public static float[] Embed(ReadOnlySpan<float> audio)
    {
        var sums = new double[Bands];
        var frames = 0;
        for (var at = 0; at + Frame <= audio.Length; at += Frame)
        {
            var frame = audio.Slice(at, Frame);
            for (var b = 0; b < Bands; b++)
            {
                var hz = 80 * Math.Pow(4000 / 80.0, b / (double)(Bands - 1));
                // Goertzel power of one frequency.
                var w = 2 * Math.Cos(2 * Math.PI * hz / Rate);
                double s1 = 0, s2 = 0;
                foreach (var x in frame) { var s0 = x + w * s1 - s2; s2 = s1; s1 = s0; }
                sums[b] += Math.Log(1e-9 + s1 * s1 + s2 * s2 - w * s1 * s2);
            }
            frames++;
        }
        if (frames == 0) return new float[Bands];
        var mean = sums.Average();
        return sums.Select(x => (float)((x - mean) / frames)).ToArray();
    }

    /// <summary>
    /// Each voiced span (20 ms frames louder than -45 dBFS and within 26 dB of the loudest, ended by
    /// 200 ms below that, at least 100 ms long) as its times and mean pitch; empty under 0.1 s.
    /// </summary>
    public static string Describe(float[] samples)
    {
        const int frame = 320;
        if (samples.Length < 1600) return "";
        var frames = samples.Length / frame;
        var rms = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var i = 0; i < frame; i++) sum += samples[f * frame + i] * (double)samples[f * frame + i];
            rms[f] = Math.Sqrt(sum / frame);
        }
        var threshold = Math.Max(0.0056, rms.Max() / 20);
        var lines = new List<string>();
        for (var f = 0; f < frames;)
        {
            if (rms[f] < threshold) { f++; continue; }
            int start = f, quiet = 0, end = f;
            while (f < frames && quiet < 10) { if (rms[f] < threshold) quiet++; else { quiet = 0; end = f; } f++; }
            if (end - start + 1 < 5) continue;
            double hz = 0;
            var voiced = 0;
            for (var g = start; g + 2 <= end; g += 2)
            {
                var h = Pitch(samples.AsSpan(g * frame, 2 * frame));
                if (h > 0) { hz += h; voiced++; }
            }
            lines.Add(voiced > 0
                ? string.Create(CultureInfo.InvariantCulture, $"Voice from {start * 0.02:F2} to {(end + 1) * 0.02:F2} seconds at about {Math.Round(hz / voiced, MidpointRounding.AwayFromZero)} hertz.")
                : string.Create(CultureInfo.InvariantCulture, $"Sound from {start * 0.02:F2} to {(end + 1) * 0.02:F2} seconds."));
        }
        return string.Join(" ", lines);
    }

    /// <summary>Pitch of a 40 ms frame by autocorrelation over 60..400 Hz; 0 when nothing periodic.</summary>
    static double Pitch(ReadOnlySpan<float> x)
    {
        static double Lag(ReadOnlySpan<float> s, int lag)
        {
            double r = 0;
            for (var i = 0; i + lag < s.Length; i++) r += s[i] * (double)s[i + lag];
            return r;
        }
        var e = Lag(x, 0);
        if (e <= 0) return 0;
        int best = 0;
        double bestR = 0;
        for (var lag = Rate / 400; lag <= Rate / 60 && lag < x.Length; lag++)
        {
            var r = Lag(x, lag);
            if (r > bestR) { bestR = r; best = lag; }
        }
        if (best == 0 || bestR <= 0.3 * e) return 0;
        // The shortest period nearly as strong as the best, so a multiple of it is not taken instead.
        for (var lag = Rate / 400; lag < best; lag++)
        {
            var r = Lag(x, lag);
            if (r > 0.9 * bestR && r >= Lag(x, lag - 1) && r >= Lag(x, lag + 1)) return (double)Rate / lag;
        }
        return (double)Rate / best;
    }

    public static double Cosine(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++) { dot += a[i] * (double)b[i]; na += a[i] * (double)a[i]; nb += b[i] * (double)b[i]; }
        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }
}
