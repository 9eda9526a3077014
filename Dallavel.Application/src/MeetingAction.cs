using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dallavel.Core.Json;
using Dallavel.Core.Logic;
using Dallavel.Core.Storage;

namespace Dallavel.Application;

/// <summary>
/// An action item picked out of a saved AI summary, tied back to the recording it came from.
/// </summary>
public sealed record MeetingAction(
    string Key,
    string AudioPath,
    string RecordingTitle,
    string Content,
    string Owner,
    DateTimeOffset RecordedAt = default,
    string Folder = null,
    string Timestamp = null)
{
}

/// <summary>
/// Keeps track of which action items have been ticked off. A completed row is remembered
/// here by the recording it lives in and its own wording, apart from the summary itself.
/// </summary>
public sealed class ActionItemsService(string root)
{
    private readonly string _path = Path.Combine(root, "action-items.json");

    private Dictionary<string, CompletionState> _states;
    private (long Len, DateTime Utc) _statesStamp;
    private readonly object _gate = new();
    private sealed record Parsed(long Length, DateTime WriteUtc, string Title, string Folder,
                                 IReadOnlyList<MeetingAction> Actions);
    private Dictionary<string, Parsed> _parsed = new(StringComparer.OrdinalIgnoreCase);

    public bool IsDone(string key) =>
        States().GetValueOrDefault(key)?.Done ?? false;

    public DateTimeOffset? DoneAt(string key) =>
        States().GetValueOrDefault(key)?.DoneAt;

    private Dictionary<string, CompletionState> States()
    {
        lock (_gate)
        {
            var fi = new FileInfo(_path);
            var stamp = fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : (0L, default(DateTime));
            // The cache is reused until the file's length or write time changes. A missing file
            // has the stamp (0, default), which still differs from the null cache on first use.
            if (_states is null || stamp != _statesStamp) { _states = Load(); _statesStamp = stamp; }
            return _states;
        }
    }

    public IReadOnlyDictionary<string, CompletionState> Marks() => States();

    public int DoneCount(IEnumerable<string> keys)
    {
        var states = States();
        lock (_gate) return keys.Count(key => states.GetValueOrDefault(key)?.Done ?? false);
    }

    private Dictionary<string, CompletionState> Load()
    {
        if (!File.Exists(_path)) return [];
        return JsonSerializer.Deserialize<Dictionary<string, CompletionState>>(
                   File.ReadAllText(_path), DallavelJson.Options)
               ?? throw new IOException(Bilingual.Pick("行动项状态读取失败", "Could not read the saved state of the action items"));
    }

    public void SetDone(string key, bool done)
    {
        lock (_gate)
        {
            // The state is reloaded from disk rather than taken from the cache, so a change
            // written by another instance since the last read isn't overwritten.
            var states = Load();
            // Unticking removes the entry instead of storing false, so the file only ever holds
            // completed items.
            if (done) states[key] = new CompletionState(true, DateTimeOffset.UtcNow);
            else states.Remove(key);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The state is written to a uniquely named temp file and then moved over the real one,
            // so a reader never sees a half-written file and two writers never share a temp name.
            var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(states, DallavelJson.Options));
            File.Move(tmp, _path, overwrite: true);
            var fi = new FileInfo(_path);
            // The cache takes the stamp of this write, so the next read doesn't reload the file it
            // just wrote.
            _states = states; _statesStamp = (fi.Length, fi.LastWriteTimeUtc);
        }
    }

    /// <summary>Parses the "## Action Items" table out of a summary.</summary>
    public static IReadOnlyList<MeetingAction> Extract(LibraryItem item, string summary)
    {
        var list = new List<MeetingAction>();
        var inSection = false;
        string[] headers = null;

        foreach (var raw in summary.Split('\n'))
        {
            // Trimming also drops the '\r' left over from CRLF line endings.
            var line = raw.Trim();
            if (line.StartsWith('#'))
            {
                // A matching heading resets the headers, so the next pipe row is read as a new
                // table's header.
                if (Regex.IsMatch(line, @"行动项|待办|Action Items|Actions|To.?Do", RegexOptions.IgnoreCase))
                {
                    inSection = true; headers = null; continue;
                }
                if (inSection) break; // the next heading ends the section
            }
            if (!inSection) continue;

            string content;
            string owner = "—";
            string timestamp = null;

            if (line.StartsWith('|'))
            {
                var cols = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                if (headers is null) { headers = cols; continue; }                // header row
                if (cols.All(c => Regex.IsMatch(c, @"^[:\-\s]+$"))) continue;     // separator row
                var ownerCol = Array.FindIndex(headers, c => Regex.IsMatch(c, @"负责人|Owner|Assignee", RegexOptions.IgnoreCase));
                var contentCol = Array.FindIndex(headers,
                    c => !Regex.IsMatch(c, @"负责人|Owner|Assignee|时间|Time", RegexOptions.IgnoreCase));
                // If every header names an owner or a time, contentCol is -1 and column 0 is used.
                content = cols.ElementAtOrDefault(Math.Max(0, contentCol)) ?? "";
                // A missing column gives index -1, which ElementAtOrDefault turns into null.
                owner = cols.ElementAtOrDefault(ownerCol) ?? "—";
                var timeCol = Array.FindIndex(headers, c => Regex.IsMatch(c, @"时间|Time", RegexOptions.IgnoreCase));
                timestamp = cols.ElementAtOrDefault(timeCol);
            }
            else
            {
                // This accepts "- ", "* ", "1. " or "1) ", with an optional [ ] or [x] box after
                // it. Other lines in the section are skipped, and bullet items keep the "—" owner.
                var m = Regex.Match(line, @"^(?:[-*]\s+|\d+[.)]\s+)(?:\[[ xX]\]\s*)?(.+)$");
                if (!m.Success) continue;
                content = m.Groups[1].Value;
            }

            if (content is "" or "无" or "None" or "—") continue; // placeholders for "nothing to do"

            // A time written into the item text itself (a bracketed "@hh:mm:ss" tag or a bare
            // time) is taken out of the content and used as the item's timestamp.
            var timeTag = Regex.Match(content, @"[〔【\[][^〕】\]]*?@(\d{2}:\d{2}:\d{2})[^〕】\]]*[〕】\]]|@?(\d{2}:\d{2}:\d{2})");
            // A time tag in the item's text wins over the time column. For "Send draft
            // 【@00:12:34】" the timestamp is "00:12:34" and the content is "Send draft".
            if (timeTag.Success) { timestamp = timeTag.Groups[1].Success ? timeTag.Groups[1].Value : timeTag.Groups[2].Value; content = content.Remove(timeTag.Index, timeTag.Length).Trim(); }
            var t = Regex.Match(timestamp ?? "", @"\d{2}:\d{2}:\d{2}");
            // Only the hh:mm:ss part is kept. A cell of "about 00:05:10" gives "00:05:10", and
            // anything without that pattern gives null.
            timestamp = t.Success ? t.Value : null;

            // The row's identity is the recording it lives in plus its own wording, with
            // the owner left out: reassigning the work shouldn't count as finishing it.
            var norm = Regex.Replace(content.ToLowerInvariant(), @"\s+", " ").Trim();
            // Case and runs of whitespace are folded before hashing, and any time tag is already
            // stripped, so such edits keep the tick. Two rows with the same wording in one
            // recording share a key and are ticked together.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(norm))).ToLowerInvariant()[..16];
            list.Add(new MeetingAction(
                Path.GetFileName(item.AudioPath) + "::" + hash, item.AudioPath,
                item.DisplayName, content, owner, item.StartedAt, item.Folder, timestamp));
        }
        return list;
    }

    /// <summary>
    /// The action items across every saved summary. Each recording's table is parsed once and
    /// reused until that transcript, its title or its folder changes. The ticks aren't part
    /// of the parse.
    /// </summary>
    public IReadOnlyList<MeetingAction> All(IEnumerable<LibraryItem> items)
    {
        var list = new List<MeetingAction>();
        var next = new Dictionary<string, Parsed>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, Parsed> cached;
        // The cache is taken under the lock, but files are read and parsed outside it, so slow
        // reads don't block the tick lookups.
        lock (_gate) cached = _parsed;

        foreach (var item in items)
        {
            var file = new FileInfo(TranscriptStore.JsonPathFor(item.AudioPath));
            if (!file.Exists) continue;
            // The title and folder are copied into every action, so a rename or a move also forces
            // a new parse.
            if (!cached.TryGetValue(item.AudioPath, out var parsed)
                || parsed.Length != file.Length || parsed.WriteUtc != file.LastWriteTimeUtc
                || parsed.Title != item.DisplayName || parsed.Folder != item.Folder)
            {
                var doc = TranscriptStore.LoadDoc(item.AudioPath);
                parsed = new Parsed(file.Length, file.LastWriteTimeUtc, item.DisplayName, item.Folder,
                    Extract(item, string.IsNullOrWhiteSpace(doc?.CloudSummary) ? doc?.LocalSummary ?? "" : doc.CloudSummary));
            }
            next[item.AudioPath] = parsed;
            list.AddRange(parsed.Actions);
        }

        lock (_gate) _parsed = next; // a deleted recording's entry dies with this swap
        return list;
    }

    /// <param name="Done">Whether the item has been ticked off</param>
    /// <param name="DoneAt">When it was ticked off</param>
    public sealed record CompletionState(
        [property: System.Text.Json.Serialization.JsonPropertyName("done")] bool Done,
        [property: System.Text.Json.Serialization.JsonPropertyName("doneAt")] DateTimeOffset? DoneAt);
}

/// <summary>One row of the model picker behind a single AI service.</summary>
public sealed record AiServiceChoice(
    string Label,           // what the row shows
    string Model,
    bool IsCurrent,
    bool IsLocal);
