/*
 * Keeps a per-vault JSON library of remembered speaker voices plus a per-recording snapshot of
 * separated voice vectors, and keeps it in step with each recording's transcript. AfterSeparation
 * runs once speakers are separated: it reads the library, updates the transcript's names and
 * automatic marks through TranscriptStore.Mutate, records the snapshot and syncs the library. Name
 * edits (SetName, Confirm, Reject) change the transcript first and then call NamesSaved, which
 * prunes stale automatic marks and re-syncs. The file is loaded and saved under a static lock.
 * Unreadable or mismatched files load as empty and are renamed aside before being overwritten.
 */
using System.Text.Json;
using Dallavel.Core.Json;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.Application;

/// <summary>Cross-recording speaker voices. Matching logic: SpeakerMemory, VoiceMatch.</summary>
public sealed class SpeakerMemoryService(string libraryRoot, Func<bool>? enabled = null)
{
    public const string FileName = "speakers-windows.json";
    /// <summary>
    /// Stored in the file; Load treats a file with a different model as empty, so vectors from
    /// different models are never mixed.
    /// </summary>
    public const string VoiceModel = "3dspeaker-eres2net-base-sv-zh-cn-16k";
    /// <summary>
    /// Passed unchanged to SpeakerMemory.AfterSeparation as its acceptance and margin thresholds.
    /// </summary>
    public const float Accept = 0.40f, Margin = 0.10f;

    private readonly string _path = Path.Combine(libraryRoot, FileName);
    private readonly Func<bool> _enabled = enabled ?? (() => true);
    /// <summary>
    /// Static, so every instance, whatever its library root, shares one lock around
    /// load-modify-save.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Persists the library next to the recordings folder that owns audioPath
    /// — the vault root (…/{vault}/recordings/…). Null for recordings outside one.</summary>
    public static SpeakerMemoryService? ForRecording(string audioPath, Func<bool>? enabled = null)
    {
        // Checks the audio file's own folder and up to three ancestors. Each folder named
        // "recordings" sets the vault to its parent, so the outermost match in range wins. For
        // /v/recordings/sub/a.wav, depth 1 matches and the vault is /v.
        string? vault = null;
        var dir = Path.GetDirectoryName(Path.GetFullPath(audioPath));
        for (var depth = 0; dir is not null && depth <= 3; dir = Path.GetDirectoryName(dir), depth++)
            if (Path.GetFileName(dir!).Equals("recordings", StringComparison.OrdinalIgnoreCase)
                && Path.GetDirectoryName(dir) is { } parent)
                vault = parent;
        return vault is null ? null : new SpeakerMemoryService(vault, enabled);
    }

    /// <summary>
    /// Evaluated on every read, so AfterSeparation may see a different value at its two checks.
    /// </summary>
    public bool Enabled => _enabled();

    /// <summary>Applies re-enrollment and name inheritance right after separation
    /// and saves the library.</summary>
    public SpeakerMemory.Applied AfterSeparation(
        string audioPath,
        IReadOnlyDictionary<string, float[]> voices)
    {
        var fileName = Path.GetFileName(audioPath);
        lock (Gate)
        {
            var file = Load();
            // Voices saved for this file name by an earlier separation; empty on the first run.
            var oldVoices = file.Recordings.TryGetValue(fileName, out var old) ? old.Speakers : [];
            SpeakerMemory.Applied? applied = null;

            TranscriptStore.Mutate(audioPath, doc =>
            {
                // Only labelled System-channel entries count; Distinct keeps first-appearance
                // order.
                var labels = doc.Entries.Where(e => e.Channel == Channel.System && !string.IsNullOrEmpty(e.Speaker))
                    .Select(e => e.Speaker!).Distinct(StringComparer.Ordinal).ToList();
                // Voices for labels absent from the transcript are dropped, so the snapshot
                // matches what the transcript shows.
                var voicesNow = voices.Where(pair => labels.Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                applied = SpeakerMemory.AfterSeparation(
                    doc.SpeakerNames,
                    doc.AutoNamedSpeakers,
                    oldVoices,
                    voicesNow,
                    labels,
                    Enabled ? file.Voices : [],
                    Accept,
                    Margin);
                // Empty collections are stored as null rather than as empty values.
                doc.SpeakerNames = applied.Names.Count > 0 ? applied.Names : null;
                doc.AutoNamedSpeakers = applied.Auto.Count > 0 ? applied.Auto.ToList() : null;
                // Replaces any earlier snapshot. Entries are keyed by file name alone, so equal
                // names in one vault share an entry.
                file.Recordings[fileName] = new RecordingVoices
                {
                    Date = DateTimeOffset.UtcNow,
                    Speakers = voicesNow,
                    AutoNames = applied.AutoNames.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
                };
            });
            // If the Mutate callback did not run, applied is still null: nothing is saved and an
            // empty result is returned.
            if (applied is null) return new SpeakerMemory.Applied(new(), [], new Dictionary<string, string>());
            // Syncs the library from the snapshot just written above.
            if (Enabled && file.Recordings.TryGetValue(fileName, out var voicesOnFile))
                file.Voices = SpeakerMemory.SyncLibrary(
                    file.Voices, fileName, applied.Names, voicesOnFile.Speakers, applied.Auto, DateTimeOffset.UtcNow);
            // Saves even when disabled, so the per-recording snapshot persists.
            Save(file);
            return applied;
        }
    }

    /// <summary>After a name edit, drops automatic marks the edit overrode and
    /// syncs the voice library.</summary>
    public void NamesSaved(string audioPath)
    {
        var fileName = Path.GetFileName(audioPath);
        lock (Gate)
        {
            var file = Load();
            file.Recordings.TryGetValue(fileName, out var recording);
            var doc = TranscriptStore.LoadDoc(audioPath);
            // Without a transcript nothing is changed or saved.
            if (doc is null) return;
            var auto = SpeakerMemory.AutoAfterEdit(doc.AutoNamedSpeakers, recording?.AutoNames, doc.SpeakerNames);
            // Writes the transcript only when the marks computed from the loaded copy differ.
            if (!auto.SequenceEqual(doc.AutoNamedSpeakers ?? [], StringComparer.Ordinal))
                TranscriptStore.Mutate(audioPath, live =>
                {
                    // Recomputed on the live document because it may have changed since LoadDoc;
                    // doc then points at it, so the later sync uses its names.
                    auto = SpeakerMemory.AutoAfterEdit(live.AutoNamedSpeakers, recording?.AutoNames, live.SpeakerNames);
                    live.AutoNamedSpeakers = auto.Count > 0 ? auto : null;
                    doc = live;
                });
            // Without a snapshot there are no stored automatic names to prune and no voices to
            // sync.
            if (recording is null) return;
            var changed = false;
            // ToList snapshots the keys, since removing from a dictionary while enumerating it
            // throws.
            foreach (var label in recording.AutoNames.Keys.Where(label => !auto.Contains(label)).ToList())
                changed |= recording.AutoNames.Remove(label);
            if (Enabled)
            {
                var library = SpeakerMemory.SyncLibrary(
                    file.Voices, fileName, doc.SpeakerNames, recording.Speakers, auto, DateTimeOffset.UtcNow);
                // Compared so an unchanged library does not trigger a write.
                if (!Same(library, file.Voices)) { file.Voices = library; changed = true; }
            }
            if (changed) Save(file);
        }
    }

    public void SetName(string audioPath, string label, string? name)
    {
        // A null or whitespace-only name removes the entry instead of storing it.
        var trimmed = name?.Trim() ?? "";
        TranscriptStore.Mutate(audioPath, doc =>
        {
            var names = doc.SpeakerNames ?? new Dictionary<string, string>();
            if (trimmed.Length == 0) names.Remove(SpeakerMemory.NameKey(label));
            else names[SpeakerMemory.NameKey(label)] = trimmed;
            doc.SpeakerNames = names.Count > 0 ? names : null;
            // Any explicit edit of this label clears its automatic mark.
            var auto = (doc.AutoNamedSpeakers ?? []).Where(l => l != label).ToList();
            doc.AutoNamedSpeakers = auto.Count > 0 ? auto : null;
        });
        // Runs after the transcript write, so NamesSaved sees the edited names.
        NamesSaved(audioPath);
    }

    /// <summary>Confirms an automatically given name so it counts as the user's own.</summary>
    public void Confirm(string audioPath, string label)
    {
        TranscriptStore.Mutate(audioPath, doc =>
        {
            // Keeps the name and drops only the automatic mark.
            var auto = (doc.AutoNamedSpeakers ?? []).Where(l => l != label).ToList();
            doc.AutoNamedSpeakers = auto.Count > 0 ? auto : null;
        });
        NamesSaved(audioPath);
    }

    /// <summary>
    /// Clears both the name and the automatic mark for the label.
    /// </summary>
    public void Reject(string audioPath, string label) => SetName(audioPath, label, null);

    public IReadOnlyList<SpeakerRow> Speakers(string audioPath)
    {
        var doc = TranscriptStore.LoadDoc(audioPath);
        if (doc is null) return [];
        RecordingVoices? recording;
        // Only the snapshot lookup is locked; the transcript is read before it.
        lock (Gate) Load().Recordings.TryGetValue(Path.GetFileName(audioPath), out recording);
        var auto = doc.AutoNamedSpeakers ?? [];
        // One row per label with its name ("" if none), automatic flag, whether a voice is stored,
        // and entry count. Rows sort by trailing number, so "s2" precedes "s10".
        return doc.Entries.Where(e => e.Channel == Channel.System && !string.IsNullOrEmpty(e.Speaker))
            .GroupBy(e => e.Speaker!, StringComparer.Ordinal)
            .Select(group => new SpeakerRow(group.Key,
                doc.SpeakerNames is not null && doc.SpeakerNames.TryGetValue(SpeakerMemory.NameKey(group.Key), out var name) ? name : "",
                auto.Contains(group.Key),
                recording?.Speakers.ContainsKey(group.Key) == true,
                group.Count()))
            .OrderBy(row => LabelNumber(row.Label)).ThenBy(row => row.Label, StringComparer.Ordinal).ToList();
    }

    /// <summary>Remembered names not yet used for a speaker in this recording.</summary>
    public IReadOnlyList<string> Suggestions(string audioPath)
    {
        var doc = TranscriptStore.LoadDoc(audioPath);
        // Names already given to system labels, trimmed and compared ignoring case.
        var used = new HashSet<string>((doc?.SpeakerNames ?? new Dictionary<string, string>())
            .Where(pair => pair.Key.StartsWith("system#", StringComparison.Ordinal))
            .Select(pair => pair.Value.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // Keeps the culture-aware order of People.
        return People.Select(person => person.Name).Where(name => !used.Contains(name)).ToList();
    }

    public bool HasVoices(string audioPath)
    {
        lock (Gate) return Load().Recordings.TryGetValue(Path.GetFileName(audioPath), out var c) && c.Speakers.Count > 0;
    }

    public IReadOnlyList<RememberedSpeaker> People
    {
        get
        {
            // One entry per library voice with its sample count.
            lock (Gate)
                return Load().Voices.Select(v => new RememberedSpeaker(v.Name, v.Samples.Count))
                    .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    public void Forget(string name)
    {
        lock (Gate)
        {
            var file = Load();
            file.Voices = VoiceMatch.Forgetting(name, file.Voices);
            Save(file);
        }
    }

    public void Clear()
    {
        lock (Gate)
        {
            var file = Load();
            // Recording snapshots are kept; Save deletes the file only when both collections are
            // empty.
            file.Voices = [];
            Save(file);
        }
    }

    /// <summary>Forgets the stored voices and samples of a removed recording.</summary>
    public void RecordingRemoved(string fileName)
    {
        lock (Gate)
        {
            var file = Load();
            var removed = file.Recordings.Remove(fileName);
            var forgotten = VoiceMatch.WithoutRecording(fileName, file.Voices);
            // Saves only if a snapshot was removed or the library actually changed.
            var changed = removed || !Same(forgotten, file.Voices);
            file.Voices = forgotten;
            if (changed) Save(file);
        }
    }

    private LibraryFile Load()
    {
        try
        {
            if (!File.Exists(_path)) return new LibraryFile();
            var decoded = JsonSerializer.Deserialize<LibraryFile>(File.ReadAllText(_path), DallavelJson.Compact);
            // A wrong version or model yields an empty library, not an error.
            if (decoded is null || decoded.Version != 1 || decoded.Model != VoiceModel)
                return new LibraryFile();
            // JSON may supply null collections; these are normalized so callers can use them
            // directly.
            decoded.Voices ??= [];
            decoded.Recordings ??= [];
            return decoded;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        { return new LibraryFile(); }
    }

    private void Save(LibraryFile file)
    {
        // An empty library deletes the file, but only if it is readable, so an unreadable file is
        // never lost.
        if (file.Voices.Count == 0 && file.Recordings.Count == 0)
        {
            if (File.Exists(_path) && Readable()) File.Delete(_path);
            return;
        }
        // An unreadable file is renamed with a UTC timestamp before being replaced; the backup's
        // stem repeats FileName's.
        if (File.Exists(_path) && !Readable())
            File.Move(_path, Path.Combine(Path.GetDirectoryName(_path)!, $"speakers-windows.unreadable-{DateTime.UtcNow:yyyyMMddHHmmss}.json"), true);
        // Rounds the passed objects' vectors in place, changing the caller's data as well as the
        // output.
        foreach (var voice in file.Voices)
            foreach (var sample in voice.Samples) sample.Vector = Rounded(sample.Vector);
        foreach (var recording in file.Recordings.Values)
            foreach (var key in recording.Speakers.Keys.ToList())
                recording.Speakers[key] = Rounded(recording.Speakers[key]);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writes to a uniquely named temp file and then moves it over the target; finally removes
        // the temp if writing or moving failed.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(file, DallavelJson.Compact));
            File.Move(temp, _path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Same checks as Load, but reports failure as false.
    /// </summary>
    private bool Readable()
    {
        try
        {
            var decoded = JsonSerializer.Deserialize<LibraryFile>(File.ReadAllText(_path), DallavelJson.Compact);
            return decoded is not null && decoded.Version == 1 && decoded.Model == VoiceModel;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>
    /// Five decimal places, e.g. 0.1234567 becomes 0.12346.
    /// </summary>
    private static float[] Rounded(float[] vector) => vector.Select(x => MathF.Round(x, 5)).ToArray();

    /// <summary>
    /// Order-sensitive exact comparison of names, sample sources and vector elements.
    /// </summary>
    private static bool Same(IReadOnlyList<KnownVoice> a, IReadOnlyList<KnownVoice> b) =>
        a.Count == b.Count && a.Zip(b).All(pair => pair.First.Name == pair.Second.Name
            && pair.First.Samples.Count == pair.Second.Samples.Count
            && pair.First.Samples.Zip(pair.Second.Samples).All(s => s.First.Source == s.Second.Source && s.First.Vector.AsSpan().SequenceEqual(s.Second.Vector)));

    /// <summary>
    /// Parses trailing digits: "spk12" gives 12. No digits, or too many to fit an int, gives
    /// int.MaxValue, sorting those labels last.
    /// </summary>
    private static int LabelNumber(string label) =>
        int.TryParse(new string(label.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()), out var n) ? n : int.MaxValue;

    /// <summary>
    /// Per-recording snapshot: separated voice vectors and the automatic names given, keyed by
    /// label.
    /// </summary>
    private sealed class RecordingVoices
    {
        [System.Text.Json.Serialization.JsonPropertyName("date")] public DateTimeOffset Date { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("speakers")] public Dictionary<string, float[]> Speakers { get; set; } = [];
        [System.Text.Json.Serialization.JsonPropertyName("autoNames")] public Dictionary<string, string> AutoNames { get; set; } = [];
    }

    private sealed class LibraryFile
    {
        /// <summary>
        /// These defaults match what Load accepts, so a new file passes its own check.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("version")] public int Version { get; set; } = 1;
        [System.Text.Json.Serialization.JsonPropertyName("model")] public string Model { get; set; } = VoiceModel;
        [System.Text.Json.Serialization.JsonPropertyName("voices")] public List<KnownVoice> Voices { get; set; } = [];
        [System.Text.Json.Serialization.JsonPropertyName("recordings")] public Dictionary<string, RecordingVoices> Recordings { get; set; } = [];
    }
}
