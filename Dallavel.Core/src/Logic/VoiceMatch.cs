using System.Text.Json.Serialization;

namespace Dallavel.Core.Logic;

/// <summary>One past appearance of a known voice: which recording, and the fingerprint.</summary>
public sealed class VoiceSample
{
    /// When the appearance happened.
    [JsonPropertyName("date")]
    public DateTimeOffset Date { get; set; }

    /// The recording and speaker label the sample came from (see VoiceMatch.Source).
    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    /// The appearance's voiceprint.
    [JsonPropertyName("vector")]
    public float[] Vector { get; set; } = Array.Empty<float>();
}

/// <summary>
/// One voice on file. The stored fingerprint is the mean of every sample's unit vector,
/// re-normalized, so a voice sharpens as it is heard more and forgetting a recording
/// takes its sample back out.
/// </summary>
public sealed class KnownVoice
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("samples")]
    public List<VoiceSample> Samples { get; set; } = new();

    /// The normalized mean of the samples' vectors.
    [JsonIgnore]
    public float[] Vector => VoiceMatch.Mean(Samples.Select(s => s.Vector).ToList());
}

public static class VoiceMatch
{
    /// Most recent appearances kept per voice — the fingerprint is their mean.
    public const int MaxSamples = 12;

    /// Unit length; a vector of zero or non-finite magnitude is returned unchanged.
    public static float[] Normalized(IReadOnlyList<float> v)
    {
        double sum = 0;
        foreach (var x in v)
        {
            sum += (double)x * x;
        }
        var norm = (float)Math.Sqrt(sum);
        // The result is always a new array, so the caller's vector is never changed.
        var copy = v.ToArray();
        // Written negated so that a NaN norm is also returned unnormalized.
        if (!(norm > 0) || !float.IsFinite(norm))
        {
            return copy;
        }
        for (var i = 0; i < copy.Length; i++)
        {
            copy[i] /= norm;
        }
        return copy;
    }

    /// Cosine distance in 0...2 (1 - cosine); 0 identical, 1 orthogonal, 2 opposite;
    /// +infinity when either side is empty or zero or the dimensions differ so no caller matches.
    public static float Distance(IReadOnlyList<float> a, IReadOnlyList<float> b)
    {
        // Infinity never passes Assign's d < accept, so such pairs are never matched.
        if (a.Count == 0 || a.Count != b.Count)
        {
            return float.PositiveInfinity;
        }
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Count; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }
        if (!(na > 0) || !(nb > 0))
        {
            return float.PositiveInfinity;
        }
        // Rounding can land slightly outside 0...2.
        var result = (float)(1 - dot / (Math.Sqrt(na) * Math.Sqrt(nb)));
        // NaN can arise from infinite components.
        return float.IsNaN(result) ? float.PositiveInfinity : result;
    }

    /// Normalized mean of the unit vectors, each weighted 1. Vectors whose dimension
    /// differs from the first's contribute nothing; an empty input is an empty vector.
    public static float[] Mean(IReadOnlyList<IReadOnlyList<float>> vectors)
    {
        if (vectors.Count == 0)
        {
            return Array.Empty<float>();
        }
        // The first vector fixes the dimension even if most later ones differ.
        var dim = vectors[0].Count;
        var sum = new float[dim];
        var counted = 0;
        foreach (var v in vectors)
        {
            if (v.Count != dim)
            {
                continue;
            }
            // Each vector is normalized first, so loud and quiet samples weigh the same.
            var n = Normalized(v);
            for (var i = 0; i < dim; i++)
            {
                sum[i] += n[i];
            }
            counted++;
        }
        if (counted == 0)
        {
            return Array.Empty<float>();
        }
        for (var i = 0; i < dim; i++)
        {
            sum[i] /= counted;
        }
        // A mean of unit vectors is shorter than 1 unless they all agree, so it is rescaled. For
        // example, two orthogonal unit vectors average to length 0.707.
        return Normalized(sum);
    }

    /// Match recording speakers to known voices: one-to-one, ascending distance, accepted
    /// only within <paramref name="accept"/> and at least <paramref name="margin"/> nearer
    /// than the nearest voice of another name. A speaker whose nearest candidate fails the
    /// margin stays unknown.
    public static Dictionary<string, string> Assign(
        IReadOnlyDictionary<string, float[]> speakers,
        IReadOnlyList<KnownVoice> known,
        float accept,
        float margin)
    {
        var assigned = new Dictionary<string, string>(StringComparer.Ordinal);
        // Voices with no usable vector are dropped. From here on, Entry indexes this list, not
        // known.
        var entries = known
            .Select(k => (Name: k.Name, Vector: k.Vector))
            .Where(v => v.Vector.Length > 0)
            .ToList();
        if (entries.Count == 0)
        {
            return assigned;
        }
        // Every speaker-voice pair within accept, nearest first.
        var pairs = new List<(string Speaker, int Entry, float Distance)>();
        foreach (var (key, vector) in speakers)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                var d = Distance(vector, entries[i].Vector);
                if (d < accept)
                {
                    pairs.Add((key, i, d));
                }
            }
        }
        // Ties are broken by speaker label (ordinal) and then by entry index, so the result does
        // not depend on dictionary order.
        pairs.Sort((x, y) =>
        {
            var byDistance = x.Distance.CompareTo(y.Distance);
            if (byDistance != 0)
            {
                return byDistance;
            }
            var bySpeaker = string.CompareOrdinal(x.Speaker, y.Speaker);
            return bySpeaker != 0 ? bySpeaker : x.Entry.CompareTo(y.Entry);
        });
        var usedEntries = new HashSet<int>();
        var usedSpeakers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in pairs)
        {
            if (usedSpeakers.Contains(pair.Speaker) || usedEntries.Contains(pair.Entry))
            {
                continue;
            }
            // The speaker is marked used before the margin test, so a speaker whose nearest pair
            // fails the margin gets no later pair.
            usedSpeakers.Add(pair.Speaker);
            var runnerUp = float.PositiveInfinity;
            for (var j = 0; j < entries.Count; j++)
            {
                // Entries sharing the candidate's name are skipped, so two voices with one name
                // never block each other. Used entries and distances beyond accept still count.
                if (j != pair.Entry && entries[j].Name != entries[pair.Entry].Name)
                {
                    runnerUp = Math.Min(runnerUp, Distance(speakers[pair.Speaker], entries[j].Vector));
                }
            }
            // With no voice of another name, the runner-up is infinite and the margin always
            // passes.
            if (!(runnerUp - pair.Distance >= margin))
            {
                continue;
            }
            // An entry is claimed only on acceptance, so a voice rejected for one speaker stays
            // open to others.
            usedEntries.Add(pair.Entry);
            assigned[pair.Speaker] = entries[pair.Entry].Name;
        }
        return assigned;
    }

    /// Naming copies the recording's vector into the library under its (trimmed) name;
    /// the recording's own copy is replaced rather than duplicated. Returns the new
    /// library, newest sample last within a voice; a blank name or an empty vector only
    /// removes the recording's old samples. newId supplies the id of a new voice
    /// (default: an upper-case Guid).
    public static List<KnownVoice> Naming(
        string source,
        string name,
        float[] vector,
        DateTimeOffset date,
        IReadOnlyList<KnownVoice> library,
        Func<string>? newId = null)
    {
        // Every voice is copied, so the caller's library is never mutated. Dropping this source's
        // old samples first makes renaming a replacement. Voices left empty are removed.
        var result = library
            .Select(voice => Copy(voice, voice.Samples.Where(s => s.Source != source)))
            .Where(voice => voice.Samples.Count > 0)
            .ToList();
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0 || vector.Length == 0)
        {
            return result;
        }
        var sample = new VoiceSample { Source = source, Vector = vector, Date = date };
        // Names match trimmed and case-insensitively, and the existing voice keeps its own
        // spelling of the name.
        var existing = result.FirstOrDefault(voice => Key(voice.Name) == Key(trimmed));
        if (existing is null)
        {
            result.Add(new KnownVoice
            {
                Id = newId?.Invoke() ?? Guid.NewGuid().ToString().ToUpperInvariant(),
                Name = trimmed,
                Samples = [sample],
            });
            return result;
        }
        // existing is a copy from result with its own list, so adding here does not touch the
        // library.
        existing.Samples.Add(sample);
        if (existing.Samples.Count > MaxSamples)
        {
            // Sorted by date so the oldest samples go: a 13th sample drops the earliest one.
            existing.Samples = existing.Samples.OrderBy(s => s.Date).TakeLast(MaxSamples).ToList();
        }
        return result;
    }

    /// A copy missing every sample of one input recording. Voices left with no samples
    /// are omitted, exactly like <see cref="Naming"/> does, and the caller's list is
    /// never mutated.
    public static List<KnownVoice> WithoutRecording(string fileName, IReadOnlyList<KnownVoice> library)
    {
        // The "#" keeps "a.wav" from matching samples of "a.wav2". It must match the format built
        // by Source.
        var prefix = fileName + "#";
        return library
            .Select(voice => Copy(voice, voice.Samples.Where(s => !s.Source.StartsWith(prefix, StringComparison.Ordinal))))
            .Where(voice => voice.Samples.Count > 0)
            .ToList();
    }

    public static List<KnownVoice> Forgetting(string name, IReadOnlyList<KnownVoice> library)
    {
        // Names match trimmed and case-insensitively. Kept voices are the same instances, not
        // copies.
        return library.Where(voice => Key(voice.Name) != Key(name)).ToList();
    }

    /// The sample source key for one speaker label in one recording.
    public static string Source(string recordingFileName, string label)
    {
        // The "#" separator is what WithoutRecording matches on.
        return recordingFileName + "#" + label;
    }

    /// <summary>
    /// "Ann " and "ann" are the same voice.
    /// </summary>
    private static string Key(string name) => name.Trim().ToLowerInvariant();

    private static KnownVoice Copy(KnownVoice voice, IEnumerable<VoiceSample> samples)
    {
        return new KnownVoice { Id = voice.Id, Name = voice.Name, Samples = samples.ToList() };
    }

}
