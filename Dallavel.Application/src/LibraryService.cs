/*
 * Watches a library's recordings folder and turns it into LibrarySnapshot values that list .m4a
 * recordings with metadata from their transcript sidecars. Open creates the folder, starts a
 * recursive watcher whose every event calls Poke, and returns a first Scan. Poke rearms a 500 ms
 * one-shot timer, so a burst of events ends in a single RescanAndPublish, which raises
 * LibraryChanged from the timer's thread. Scan runs under its own lock, numbers each snapshot with
 * an increasing generation, and replaces the sidecar cache that ReadSidecar consults during the
 * next scan. Dispose stops the watcher and the timer.
 */
using System.IO;
using System.Text.Json;
using Dallavel.Core.Json;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.Application;

public sealed class LibraryService : IDisposable
{
    private readonly string _root;
    private readonly Action<string>? _log;
    private FileSystemWatcher? _watcher;
    private Timer? _debounce;
    /// <summary>
    /// Incremented atomically once per scan so subscribers can tell newer snapshots from older
    /// ones; it starts at 0, so the first snapshot carries 1.
    /// </summary>
    private int _generation;
    /// <summary>
    /// _gate guards creating and rearming the debounce timer, while _scanGate serialises whole
    /// scans so the scan from Open and a timer rescan never interleave their writes to _sidecars.
    /// </summary>
    private readonly object _gate = new(), _scanGate = new();
    /// <summary>
    /// Sidecar metadata cached by audio path, compared case-insensitively; it is replaced wholesale
    /// at the end of each scan and keeps only the entries seen in that scan.
    /// </summary>
    private Dictionary<string, Sidecar> _sidecars = new(StringComparer.OrdinalIgnoreCase);

    public event Action<LibrarySnapshot>? LibraryChanged;

    public string RecordingsDir => Path.Combine(_root, "recordings");
    public string FoldersMetaPath => Path.Combine(_root, ".folders-meta.json");

    public LibraryService(string libraryRoot, Action<string>? log = null)
    {
        _root = libraryRoot;
        _log = log;
    }

    // 目录监听 + 初始扫描
    public LibrarySnapshot Open()
    {
        Directory.CreateDirectory(RecordingsDir);
        _watcher = new FileSystemWatcher(RecordingsDir)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        _watcher.Created += (_, _) => Poke();
        _watcher.Changed += (_, _) => Poke();
        _watcher.Renamed += (_, _) => Poke();
        _watcher.Deleted += (_, _) => Poke();
        // Error also triggers a rescan, because a watcher buffer overflow drops events and a full
        // scan recovers the real state.
        _watcher.Error += (_, _) => Poke();
        _watcher.EnableRaisingEvents = true;
        return Scan();
    }

    // 合并密集事件：500ms 防抖后重新扫描
    public void Poke()
    {
        lock (_gate)
        {
            // Created only once, with both times infinite, so it stays idle until Change arms it.
            _debounce ??= new Timer(_ => RescanAndPublish(), null, Timeout.Infinite, Timeout.Infinite);
            // Each call pushes the single due time 500 ms ahead and sets no repeat period. Events
            // arriving 100 ms apart therefore cause one rescan, 500 ms after the last event.
            _debounce.Change(500, Timeout.Infinite);
        }
    }

    private void RescanAndPublish()
    {
        // This runs on a thread-pool thread, so handlers must marshal to their own thread.
        // Exceptions from the scan or from handlers are logged and do not escape the timer
        // callback.
        try { LibraryChanged?.Invoke(Scan()); }
        catch (Exception ex) { _log?.Invoke("library rescan failed: " + ex.Message); }
    }

    // 根目录和各项目文件夹分别非递归扫 .m4a；生成号随快照发布
    public LibrarySnapshot Scan()
    {
        lock (_scanGate)
        {
            var generation = Interlocked.Increment(ref _generation);
            var items = new List<LibraryItem>();
            var seen = new Dictionary<string, Sidecar>(StringComparer.OrdinalIgnoreCase);
            var projectFolders = FolderService.ProjectPaths(RecordingsDir);
            if (Directory.Exists(RecordingsDir))
            {
                // The root is scanned with a null folder, so loose recordings belong to no
                // project. Each project folder is then scanned non-recursively at the path built
                // from its components.
                AddDirectory(items, seen, RecordingsDir, null);
                foreach (var folder in projectFolders)
                    AddDirectory(items, seen, Path.Combine([RecordingsDir, ..FolderPath.Components(folder)]), folder);
            }
            // Swapping in the new dictionary drops cache entries for files that have disappeared.
            // Corrupted sidecars are never stored, so they are read again on every scan.
            _sidecars = seen;
            // 文件夹之间的顺序在库根的 .folders-meta.json
            var folders = FolderPath.Ordered(projectFolders, LoadFoldersMeta().FolderOrder ?? []);
            // Comparing b to a sorts by StartedAt descending, so the newest recording comes first.
            items.Sort((a, b) => b.StartedAt.CompareTo(a.StartedAt));
            return new LibrarySnapshot(folders, items, generation);
        }
    }

    private void AddDirectory(List<LibraryItem> items, Dictionary<string, Sidecar> seen,
        string directory, string? folder)
    {
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(directory, "*.m4a").ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; } // 扫描期间目录消失或无权访问
        foreach (var audio in files)
            AddIfStable(items, seen, audio, folder);
    }

    private void AddIfStable(List<LibraryItem> items, Dictionary<string, Sidecar> seen, string audio, string? folder)
    {
        // Files whose names begin with a dot are skipped.
        if (Path.GetFileName(audio).StartsWith('.'))
            return;
        try
        {
            var info = new FileInfo(audio);
            // A file written within the last 5 seconds may still be recording, so its length is
            // sampled twice, 15 ms apart, and any change skips it for now. Older files are taken
            // without this check.
            if (DateTime.UtcNow - info.LastWriteTimeUtc < TimeSpan.FromSeconds(5))
            {
                var len = info.Length;
                Thread.Sleep(15);
                info.Refresh();
                if (info.Length != len) return; // 仍在增长：下一轮扫描再收
            }
            var sidecar = ReadSidecar(audio);
            if (sidecar.State != SidecarState.Corrupted) seen[audio] = sidecar;
            items.Add(new LibraryItem(audio, folder, LibraryItem.TitleOf(sidecar.UserName, sidecar.AutoTitle, audio),
                RecordingSessionService.StartTimeOf(audio), info.Length, sidecar.State)
            { UserName = sidecar.UserName, AutoTitle = sidecar.AutoTitle, HasNotes = sidecar.HasNotes });
        }
        catch (IOException)
        {
            // 扫描途中条目消失：下一轮扫描自动收敛
        }
    }

    // 侧车读取带缓存（长度 + 写入时间）
    private Sidecar ReadSidecar(string audio)
    {
        // A cached entry is reused only when both the sidecar's byte length and its last write
        // time match the values stored when it was read; any change to either forces a fresh
        // TranscriptStore.Read.
        var metaInfo = new FileInfo(TranscriptStore.JsonPathFor(audio));
        if (!metaInfo.Exists)
            return new Sidecar(0, default, SidecarState.Missing, null, null, false);
        if (_sidecars.TryGetValue(audio, out var cached)
            && cached.Length == metaInfo.Length && cached.WriteUtc == metaInfo.LastWriteTimeUtc)
            return cached;
        var result = TranscriptStore.Read(audio);
        var userName = string.IsNullOrWhiteSpace(result.Document?.DisplayName) ? null : result.Document!.DisplayName!.Trim();
        // A display name equal to the audio file's own stem counts as unset; for example, the name
        // "standup" on standup.m4a becomes null.
        if (userName == Path.GetFileNameWithoutExtension(audio)) userName = null;
        var autoTitle = string.IsNullOrWhiteSpace(result.Document?.AutoTitle) ? null : result.Document!.AutoTitle!.Trim();
        return new Sidecar(metaInfo.Length, metaInfo.LastWriteTimeUtc, result.State, userName, autoTitle,
            !string.IsNullOrWhiteSpace(result.Document?.Notes));
    }

    // 缺失或损坏时回退默认顺序
    private FoldersMeta LoadFoldersMeta()
    {
        try
        {
            // A missing file, a JSON null literal, or any read or parse error each yields an empty
            // FoldersMeta. Scan treats a null FolderOrder as an empty list.
            if (File.Exists(FoldersMetaPath))
                return JsonSerializer.Deserialize<FoldersMeta>(File.ReadAllBytes(FoldersMetaPath), DallavelJson.Options) ?? new FoldersMeta();
        }
        catch (Exception ex) { _log?.Invoke(".folders-meta.json unreadable (" + ex.Message + ") — default order"); }
        return new FoldersMeta();
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
        _debounce?.Dispose();
        _debounce = null;
    }

    /// <summary>
    /// Length and WriteUtc serve as the cache key. A Missing sidecar carries 0 and default, but it
    /// is never compared, because ReadSidecar returns before the lookup when the file is absent.
    /// </summary>
    private sealed record Sidecar(long Length, DateTime WriteUtc, SidecarState State, string? UserName, string? AutoTitle, bool HasNotes);
}
