namespace Dallavel.Core.Logic;

/// <summary>What one recording does to the speaker library when its speakers are separated or renamed.</summary>
public static class SpeakerMemory
{
    /// <summary>
    /// Speaker labels are stored under this prefix in the names map; other keys pass through
    /// untouched.
    /// </summary>
    public const string SystemPrefix = "system#";

    public static string NameKey(string label) => SystemPrefix + label;

    /// <summary>
    /// The speaker names after the speakers are separated again, the labels that were named from the
    /// library, and the names those labels were given.
    /// </summary>
    public sealed record Applied(
        Dictionary<string, string> Names,
        IReadOnlyList<string> Auto,
        IReadOnlyDictionary<string, string> AutoNames);

    public static Applied AfterSeparation(
        IReadOnlyDictionary<string, string>? oldNames,
        IReadOnlyCollection<string>? oldAuto,
        IReadOnlyDictionary<string, float[]> oldVoices,
        IReadOnlyDictionary<string, float[]> newVoices,
        IReadOnlyCollection<string> newLabels,
        IReadOnlyList<KnownVoice> library,
        float accept,
        float margin)
    {
        oldNames ??= new Dictionary<string, string>();
        var oldAutoSet = new HashSet<string>(oldAuto ?? [], StringComparer.Ordinal);
        // Names the user gave before separation are matched first, against their old voices; those
        // names are then kept out of the library match.
        var typedNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in oldNames)
            if (key.StartsWith(SystemPrefix, StringComparison.Ordinal))
            {
                var label = key[SystemPrefix.Length..];
                var trimmed = value?.Trim() ?? "";
                // Labels named automatically from the library don't count as typed names. Blank
                // names are ignored.
                if (trimmed.Length > 0 && !oldAutoSet.Contains(label)) typedNames[label] = trimmed;
            }
        // Each typed name becomes a one-sample person built from its old voice. They are ordered
        // by label so the result doesn't depend on dictionary order.
        var own = typedNames
            .Where(pair => oldVoices.TryGetValue(pair.Key, out var voice) && voice.Length > 0)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new KnownVoice
            {
                Id = "own-" + pair.Key,
                Name = pair.Value,
                Samples = { new VoiceSample { Source = pair.Key, Vector = oldVoices[pair.Key] } }
            })
            .ToList();
        // Names compare trimmed and case-insensitive, so "Ana" and " ana " are one person. Library
        // people carrying a typed name are left out.
        var userKeys = new HashSet<string>(typedNames.Values.Select(Key), StringComparer.Ordinal);
        var people = library.Where(person => !userKeys.Contains(Key(person.Name))).ToList();
        var first = VoiceMatch.Assign(newVoices, own, accept, margin);
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in oldNames)
            if (!key.StartsWith(SystemPrefix, StringComparison.Ordinal)) names[key] = value;
        foreach (var (label, person) in first) names[NameKey(label)] = person;
        var newSet = new HashSet<string>(newLabels, StringComparer.Ordinal);
        var used = new HashSet<string>(first.Values.Select(Key), StringComparer.Ordinal);
        // A typed name that no voice matched still stays on its own label. This holds only if the
        // label survives separation and the name wasn't given to another label.
        foreach (var (label, person) in typedNames.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            if (!used.Contains(Key(person)) && newSet.Contains(label) && !names.ContainsKey(NameKey(label)))
            {
                names[NameKey(label)] = person;
                used.Add(Key(person));
            }
        // The library only gets labels that are still unnamed after the typed names.
        var fromLibrary = VoiceMatch.Assign(
            newVoices.Where(pair => !names.ContainsKey(NameKey(pair.Key))).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            people, accept, margin);
        foreach (var (label, person) in fromLibrary) names[NameKey(label)] = person;
        // Only library matches are reported as automatic, sorted by label.
        return new Applied(names, fromLibrary.Keys.OrderBy(label => label, StringComparer.Ordinal).ToList(), fromLibrary);
    }

    /// <summary>
    /// Which automatic voice marks survive after names are edited: only labels whose name is unchanged
    /// since matching stay automatic, so anyone who gets a different name afterwards is left out, and
    /// one who keeps its name keeps its mark.
    /// </summary>
    public static List<string> AutoAfterEdit(
        IReadOnlyCollection<string> auto, IReadOnlyDictionary<string, string>? autoNames, IReadOnlyDictionary<string, string>? names)
    {
        var kept = new List<string>();
        foreach (var label in auto ?? [])
        {
            if (names == null || !names.TryGetValue(NameKey(label), out var now)) continue;
            var trimmed = now?.Trim() ?? "";
            if (trimmed.Length == 0) continue;
            // A label with no remembered name keeps its mark. The comparison ignores case and
            // outer spaces.
            if (autoNames == null || !autoNames.TryGetValue(label, out var remembered) || Key(remembered) == Key(trimmed))
                if (!kept.Contains(label)) kept.Add(label);
        }
        kept.Sort(StringComparer.Ordinal);
        return kept;
    }

    /// <summary>
    /// Replace whatever this recording contributed with what these names and voices say now: a name
    /// can change because the user typed one, because matching decided one, or because both changed,
    /// and what the library learns must follow that rather than follow its history.
    /// </summary>
    public static List<KnownVoice> SyncLibrary(
        IReadOnlyList<KnownVoice> library, string recordingFileName, IReadOnlyDictionary<string, string>? names,
        IReadOnlyDictionary<string, float[]> voices, IReadOnlyCollection<string>? auto, DateTimeOffset date, Func<string>? newId = null)
    {
        var fromAuto = new HashSet<string>(auto ?? [], StringComparer.Ordinal);
        // Starts from the library without this recording's contributions, so current names are
        // added back rather than stacked on older ones.
        var next = VoiceMatch.WithoutRecording(recordingFileName, library);
        // Labels go in ordinal order so entries are added in a repeatable order.
        foreach (var (label, voice) in voices.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // Automatically named labels are skipped so the library doesn't learn from its own
            // matches. Empty voices have nothing to add.
            if (fromAuto.Contains(label) || voice.Length == 0) continue;
            var name = names != null && names.TryGetValue(NameKey(label), out var typed) ? typed?.Trim() ?? "" : "";
            if (name.Length == 0) continue;
            next = VoiceMatch.Naming(VoiceMatch.Source(recordingFileName, label), name, voice, date, next, newId);
        }
        return next;
    }

    private static string Key(string name) => name.Trim().ToLowerInvariant();
}
