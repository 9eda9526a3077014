/*
 * Decodes a recording to 16 kHz mono float samples and runs sherpa-onnx offline diarization to get
 * speaker-numbered time segments in seconds. Optionally it also builds one unit-length voice
 * vector per speaker from the stretches where that speaker talks alone. IdentifyWithVoicesAsync
 * awaits the decode, then runs Separate and SpeakerVoices.Compute one after the other on a
 * thread-pool task over the same buffer, of which only the first Count samples hold audio. Labels
 * and Apply turn the native speaker ids into names numbered by first appearance and write them
 * onto mixed-channel transcript entries.
 */
using Dallavel.Core.Models;
using SherpaOnnx;

namespace Dallavel.Transcription;

/// <summary>
/// Start and End are seconds from the beginning of the decoded audio; Speaker is the native cluster
/// id, not a display number.
/// </summary>
public sealed record SpeakerSegment(double Start, double End, int Speaker);

/// <summary>One recognition result: who spoke, and — when requested — what
/// each of them sounds like.</summary>
public sealed record SpeakerDiarization(
    IReadOnlyList<SpeakerSegment> Segments,
    IReadOnlyDictionary<int, float[]> Voices);

/// <summary>
/// Offline speaker diarization through sherpa-onnx: pyannote segments the mix
/// and a speaker embedding model embeds each segment, clustering decides who is who.
/// The embedding vectors can be kept too.
/// </summary>
public static class SpeakerDiarizer
{
    /// <summary>One shot: decode, separate, return.</summary>
    public static async Task<IReadOnlyList<SpeakerSegment>> IdentifyAsync(
        string audioPath, int track,
        string segmentationModel, string embeddingModel,
        IProgress<double>? progress = null, CancellationToken ct = default) =>
        (await IdentifyWithVoicesAsync(audioPath, track,
            segmentationModel, embeddingModel, progress, ct, voices: false)).Segments;

    /// <summary>
    /// Returns the segments together with a vector per speaker, or an empty dictionary when voices
    /// is false.
    /// </summary>
    public static async Task<SpeakerDiarization> IdentifyWithVoicesAsync(
        string audioPath, int track,
        string segmentationModel, string embeddingModel,
        IProgress<double>? progress = null, CancellationToken ct = default,
        bool voices = true)
    {
        var (samples, count) = await DecodeAsync(audioPath, track, ct);
        return await Task.Run(() =>
        {
            var segments = Separate(samples, segmentationModel, embeddingModel, progress, ct);
            var embeddings = new Dictionary<int, float[]>();
            if (voices)
            {
                // A failed voice pass drops only the vectors and keeps the segments; cancellation
                // is still rethrown.
                try
                {
                    embeddings = SpeakerVoices.Compute(
                        samples.AsSpan(0, count), segments, embeddingModel, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    embeddings = [];
                }
            }
            return new SpeakerDiarization(segments, embeddings);
        }, ct);
    }

    // Up to four hours; the buffer holds the probed duration plus five
    // seconds of slack at 16 kHz.
    public static async Task<(float[] Samples, int Count)> DecodeAsync(
        string audioPath, int track, CancellationToken ct = default)
    {
        var probe = await AudioMedia.ProbeAsync(audioPath, ct);
        // The probed duration must lie in (0, 14400] seconds, i.e. at most four hours.
        if (probe.DurationSeconds is <= 0 or > 14400)
            throw new InvalidOperationException("Speaker recognition supports recordings up to four hours.");
        // A 60 s recording gives (60 + 5) × 16000 = 1,040,000 floats; checked turns an int
        // overflow into an exception.
        var capacity = checked((int)Math.Ceiling((probe.DurationSeconds + 5) * 16000));
        // The limit is 1 GiB or a quarter of available memory, whichever is smaller; four hours
        // needs (14405 × 16000) × 4 = 921,920,000 bytes, just under 1 GiB.
        if ((long)capacity * sizeof(float) >
            Math.Min(1L << 30, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 4))
            throw new InvalidOperationException(
                "This recording needs too much memory for speaker recognition. Split it into shorter recordings.");
        var samples = new float[capacity];
        var count = 0;
        using (var source = AudioDecoder.OpenPcm16kMonoFloat(audioPath, track))
        {
            while (count < samples.Length)
            {
                // Reads at most ten seconds (160,000 samples) per call, and never past the end of
                // the buffer.
                var read = await source.ReadSamplesAsync(
                    samples.AsMemory(count, Math.Min(10 * 16000, samples.Length - count)), ct);
                if (read == 0) break;
                count += read;
            }
            // A full buffer means the decoder produced more than duration plus five seconds, and
            // the rest would be silently cut, so it is raised instead.
            if (count == samples.Length)
                throw new IOException("Decoded audio exceeds its reported duration.");
        }
        if (count == 0) throw new IOException("The recording has no decodable audio.");
        return (samples, count);
    }

    /// <summary>Runs the heavy pass on the caller's thread — wrap it in
    /// Task.Run before calling from UI code.</summary>
    public static IReadOnlyList<SpeakerSegment> Separate(float[] samples,
        string segmentationModel, string embeddingModel,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var config = new OfflineSpeakerDiarizationConfig();
        config.Segmentation.Pyannote.Model = segmentationModel;
        config.Segmentation.Pyannote.WindowShiftRatio = 0.1f;
        config.Embedding.Model = embeddingModel;
        // -1 leaves the number of speakers open, so the 0.5 threshold decides how many clusters
        // form.
        config.Clustering.NumClusters = -1;
        config.Clustering.Threshold = 0.5f;
        using var diarization = new OfflineSpeakerDiarization(config);
        // The samples are decoded at 16 kHz, so models expecting any other rate are rejected.
        if (diarization.SampleRate is not 16000) throw new InvalidOperationException("Invalid speaker models.");
        OfflineSpeakerDiarizationProgressCallback callback = (done, total, _) =>
        {
            // A non-zero return tells the native pass to stop; the check after processing then
            // turns the stop into an OperationCanceledException.
            if (ct.IsCancellationRequested) return 1;
            // Reports a fraction from 0 to 1, and 0 when the native side reports no chunks in
            // total.
            progress?.Report(total == 0 ? 0 : (double)done / total);
            return 0;
        };
        var native = diarization.ProcessWithCallback(samples, callback, IntPtr.Zero);
        ct.ThrowIfCancellationRequested();
        return native.Select(s => new SpeakerSegment(s.Start, s.End, s.Speaker)).ToArray();
    }

    /// <summary>Speakers in order of first appearance are named 说话人1,
    /// 说话人2, …; the dictionary maps the native ids onto them.</summary>
    public static IReadOnlyDictionary<int, string> Labels(IReadOnlyList<SpeakerSegment> segments) =>
        segments.OrderBy(s => s.Start).Select(s => s.Speaker).Distinct()
            .Select((speaker, index) => (speaker, index))
            .ToDictionary(x => x.speaker, x => $"说话人{x.index + 1}");

    /// <summary>
    /// Names every mixed-channel entry after the segment it falls into. Entries
    /// in gaps take the segment whose midpoint is closest.
    /// Returns the number of distinct speakers found.
    /// </summary>
    public static int Apply(IReadOnlyList<SpeakerSegment> segments,
        IEnumerable<TranscriptEntry> entries, DateTimeOffset start)
    {
        // Sorting by start makes the containment search below pick the earliest segment when
        // segments overlap.
        var ordered = segments.OrderBy(s => s.Start).ToArray();
        // With no segments the entries keep their current speaker and 0 is returned.
        if (ordered.Length == 0) return 0;
        var labels = Labels(ordered);
        foreach (var entry in entries.Where(e => e.Channel == Channel.Mixed))
        {
            var offset = (entry.Timestamp - start).TotalSeconds;
            // Boundaries count as inside. Otherwise the closest midpoint wins: with segments [0,4]
            // and [10,12], an entry at 6 s is 4 s from midpoint 2 and 5 s from 11, so it takes the
            // first.
            var hit = ordered.FirstOrDefault(s => offset >= s.Start && offset <= s.End)
                      ?? ordered.MinBy(s => Math.Abs((s.Start + s.End) / 2 - offset))!;
            entry.Speaker = labels[hit.Speaker];
        }
        return labels.Count;
    }
}

/// <summary>
/// The vectors behind each speaker's voice.
/// </summary>
public static class SpeakerVoices
{
    /// <summary>
    /// Identifier of the embedding model this voice pipeline is paired with.
    /// </summary>
    public const string ModelId = "3dspeaker-eres2net-base-sv-zh-cn-16k";
    const int SampleRate = 16000;
    /// <summary>
    /// Solo stretches of at least this many seconds are preferred.
    /// </summary>
    public const double PreferredSeconds = 2;
    /// <summary>
    /// Fallback minimum used only when no solo stretch reaches PreferredSeconds.
    /// </summary>
    public const double ShortestSeconds = 0.8;
    /// <summary>
    /// Longer stretches are trimmed to this length around their centre.
    /// </summary>
    public const double LongestSeconds = 12;
    /// <summary>
    /// Once the chosen stretches reach this total, no more are taken.
    /// </summary>
    public const double BudgetSeconds = 120;

    /// <summary>Computes one voice vector per speaker.</summary>
    public static Dictionary<int, float[]> Compute(ReadOnlySpan<float> samples,
        IReadOnlyList<SpeakerSegment> segments, string embeddingModel,
        CancellationToken ct = default)
    {
        var result = new Dictionary<int, float[]>();
        if (segments.Count == 0) return result;
        // One extractor is reused for every speaker and released after the loop.
        using var embedder = new Embedder(embeddingModel);
        foreach (var speaker in segments.Select(s => s.Speaker).Distinct())
        {
            ct.ThrowIfCancellationRequested();
            var voice = Embed(embedder, samples, Pick(segments, speaker), ct);
            // A speaker whose stretches yield no embedding is left out of the result.
            if (voice is not null) result[speaker] = voice;
        }
        return result;
    }

    /// <summary>Averages the normalised embeddings of every stretch, weighted by
    /// length, and renormalises.</summary>
    public static float[]? Embed(Embedder embedder, ReadOnlySpan<float> samples,
        IEnumerable<(double Start, double End)> stretches,
        CancellationToken ct = default)
    {
        double[]? sum = null;
        foreach (var (begin, end) in stretches)
        {
            ct.ThrowIfCancellationRequested();
            // Seconds become sample indices clamped to the buffer, with j never below i, so an
            // out-of-range stretch yields an empty or short slice.
            var i = Math.Clamp((int)(begin * SampleRate), 0, samples.Length);
            var j = Math.Clamp((int)(end * SampleRate), i, samples.Length);
            var embedding = embedder.Embed(samples[i..j]);
            // The embedder returns null for slices under half a second or when the model gives no
            // usable vector.
            if (embedding is null) continue;
            var norm = 0.0;
            foreach (var x in embedding) norm += (double)x * x;
            norm = Math.Sqrt(norm);
            if (norm <= 0) continue;
            sum ??= new double[embedding.Length];
            // The first valid embedding fixes the dimension; any later one of another length is
            // skipped.
            if (sum.Length != embedding.Length) continue;
            // Dividing by the norm makes each embedding a unit vector scaled by its duration: a 3
            // s stretch with norm 2 gets weight 1.5 and adds 3 × the unit vector.
            var weight = (j - i) / (double)SampleRate / norm;
            for (var k = 0; k < sum.Length; k++) sum[k] += embedding[k] * weight;
        }
        if (sum is null) return null;
        var length = Math.Sqrt(sum.Sum(x => x * x));
        // Returns null when nothing was summed or the sum cancels to zero length.
        return length > 0 ? sum.Select(x => (float)(x / length)).ToArray() : null;
    }

    /// <summary>
    /// Stretches from one person alone, talking long enough to identify them:
    /// the longest ones, up to a time budget.
    /// </summary>
    public static IReadOnlyList<(double Start, double End)> Pick(
        IReadOnlyList<SpeakerSegment> segments, int speaker)
    {
        var solo = Alone(segments, speaker);
        var usable = solo.Where(p => p.End - p.Start >= PreferredSeconds).ToList();
        // Speakers with no solo stretch of 0.8 s or more get an empty list.
        if (usable.Count == 0) usable = solo.Where(p => p.End - p.Start >= ShortestSeconds).ToList();
        var stretches = new List<(double Start, double End)>();
        var total = 0.0;
        // Longest stretches first, ties broken by earlier start.
        foreach (var (start, end) in usable.OrderByDescending(p => p.End - p.Start).ThenBy(p => p.Start))
        {
            // The budget is checked before adding, so the total can pass 120 s by up to one 12 s
            // stretch.
            if (total >= BudgetSeconds) break;
            var length = Math.Min(end - start, LongestSeconds);
            var center = (start + end) / 2;
            // A 10–40 s stretch keeps 12 s around its centre 25, giving 19–31.
            stretches.Add((center - length / 2, center + length / 2));
            total += length;
        }
        // Returned in time order regardless of the length ranking.
        stretches.Sort((a, b) => a.Start.CompareTo(b.Start));
        return stretches;
    }

    /// <summary>Where one person speaks with nobody else on top of them.</summary>
    public static IReadOnlyList<(double Start, double End)> Alone(
        IReadOnlyList<SpeakerSegment> segments, int speaker)
    {
        // Others are sorted by start so the scan over them can stop early.
        var others = segments.Where(s => s.Speaker != speaker).OrderBy(s => s.Start).ToArray();
        var result = new List<(double, double)>();
        foreach (var current in segments.Where(s => s.Speaker == speaker).OrderBy(s => s.Start))
        {
            var cursor = current.Start;
            foreach (var other in others)
            {
                // No later segment can overlap once one starts at or after this segment's end.
                if (other.Start >= current.End) break;
                // Segments ending before the cursor were already accounted for.
                if (other.End <= cursor) continue;
                if (other.Start > cursor) result.Add((cursor, other.Start));
                // For a segment 0–10 s overlapped by 3–5 s, 0–3 is added here and the cursor moves
                // to 5; the tail 5–10 is added after the loop.
                cursor = Math.Max(cursor, other.End);
                if (cursor >= current.End) break;
            }
            if (cursor < current.End) result.Add((cursor, current.End));
        }
        return result;
    }

    /// <summary>Owns the embedder's unmanaged state.</summary>
    public sealed class Embedder : IDisposable
    {
        readonly SpeakerEmbeddingExtractor _extractor;

        public Embedder(string embeddingModel)
        {
            _extractor = new SpeakerEmbeddingExtractor(new SpeakerEmbeddingExtractorConfig
            {
                Model = embeddingModel,
                NumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                Debug = 0,
                Provider = "cpu",
            });
        }

        public int Dimension => _extractor.Dim;

        public float[]? Embed(ReadOnlySpan<float> audio)
        {
            // 8000 samples is half a second at 16 kHz; shorter slices give no embedding.
            if (audio.Length < 8000) return null;
            using var stream = _extractor.CreateStream();
            stream.AcceptWaveform(SampleRate, audio.ToArray());
            stream.InputFinished();
            // Returns null when the extractor reports that the stream is not ready to compute.
            if (!_extractor.IsReady(stream)) return null;
            var embedding = _extractor.Compute(stream);
            // Empty vectors and any containing NaN or infinity are treated as no result.
            return embedding.Length > 0 && embedding.All(float.IsFinite) ? embedding : null;
        }

        public void Dispose() => _extractor.Dispose();
    }
}
