/*
 * Keeps a tree of project directories under the library's recordings folder, plus one JSON
 * metadata file that holds per-project colors and an explicit display order. Every mutating method
 * takes the same lock, validates the slash-separated path through Resolve, reloads metadata,
 * changes the file system, and then writes metadata through Save. The project list itself comes
 * from walking directories, so metadata only decorates what exists on disk. If the metadata write
 * fails after a directory change, Create removes the new empty directory and Rename moves the
 * directory back before rethrowing.
 */
using Dallavel.Core.Json;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Dallavel.Application;

/// <summary>
/// Mutations are serialized under one lock with an atomically replaced metadata
/// file; each method reloads fresh metadata inside the lock (no lost updates).
/// </summary>
public sealed class FolderService
{
    /// <summary>
    /// Absolute path; Resolve only accepts results that begin with this value plus a directory
    /// separator.
    /// </summary>
    private readonly string _recordings;
    private readonly string _metadata;
    private readonly object _gate = new();
    public static readonly string[] Palette = ["blue", "green", "orange", "pink", "purple", "teal", "brown", "gray"];
    /// <summary>OS metadata files that must never block ordinary deletion.</summary>
    private static readonly HashSet<string> Litter = new(StringComparer.OrdinalIgnoreCase)
        { ".DS_Store", "Thumbs.db", "desktop.ini" };
    /// <summary>
    /// Case-insensitive match on a bare file name, so "THUMBS.DB" counts as litter too.
    /// </summary>
    internal static bool IsLitter(string fileName) => Litter.Contains(fileName);

    public FolderService(string libraryRoot)
    {
        // Both paths are made absolute once here, so later prefix checks compare absolute paths.
        _recordings = Path.Combine(Path.GetFullPath(libraryRoot), "recordings");
        _metadata = Path.Combine(Path.GetFullPath(libraryRoot), ".folders-meta.json");
    }

    public FoldersMeta Load()
    {
        // The lock is reentrant, so mutating methods can call Load while already holding _gate.
        lock (_gate)
        {
            // A missing file means no colors and no order yet; a file whose JSON deserializes to
            // null is treated as corrupt and throws.
            if (!File.Exists(_metadata)) return new();
            return JsonSerializer.Deserialize<FoldersMeta>(File.ReadAllBytes(_metadata), DallavelJson.Options)
                ?? throw new InvalidDataException("Invalid project metadata");
        }
    }

    /// <summary>
    /// Callers hold _gate. The payload goes to a uniquely named temp file and is then moved over
    /// the target, so a reader sees either the old file or the new one, never a partial write.
    /// </summary>
    private void Save(FoldersMeta meta)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_metadata)!);
        var tmp = _metadata + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(meta, DallavelJson.Options));
            File.Move(tmp, _metadata, overwrite: true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    public static IReadOnlyList<string> ProjectPaths(string recordingsDirectory)
    {
        var paths = new List<string>();
        if (!Directory.Exists(recordingsDirectory)) return paths;
        // Depth-first walk that adds each parent before its children. Depth starts at 1 and
        // recursion stops once it reaches FolderPath.MaxDepth.
        static void Walk(string directory, string? parent, int depth, ref List<string> paths)
        {
            IEnumerable<string> subdirs;
            // ToArray forces the listing inside the try, so access errors surface here and the
            // branch is skipped instead of failing the whole walk.
            try { subdirs = Directory.EnumerateDirectories(directory).ToArray(); }
            catch (IOException) { return; }
            catch (UnauthorizedAccessException) { return; }
            foreach (var subdir in subdirs)
            {
                var name = Path.GetFileName(subdir);
                // hidden directories are never project paths
                if (string.IsNullOrEmpty(name) || name.StartsWith('.')) continue;
                var path = FolderPath.Child(name, parent);
                paths.Add(path);
                if (depth < FolderPath.MaxDepth) Walk(subdir, path, depth + 1, ref paths);
            }
        }
        Walk(recordingsDirectory, null, 1, ref paths);
        return paths;
    }

    public IReadOnlyList<string> ProjectPaths() => ProjectPaths(_recordings);

    /// <summary>Colors inherit: a project without its own color shows its ancestor's.</summary>
    public static string? ColorOf(FoldersMeta meta, string path)
    {
        // Checks the path itself, then each ancestor from FolderPath.Parent until it returns null;
        // the nearest own color wins, otherwise the result is null.
        for (var target = path; target is not null; target = FolderPath.Parent(target))
            if (meta.FolderColors.TryGetValue(target, out var color)) return color;
        return null;
    }

    private static void CheckLevel(string name)
    {
        // Rejects empty names, leading dots (hidden folders, which ProjectPaths skips),
        // surrounding whitespace, trailing dots and characters invalid in file names.
        if (name.Length == 0 || name is "." or ".." || name.StartsWith('.')
            || name != name.Trim() || name.EndsWith('.') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Invalid project name");
        // Only the text before the first dot is tested, so "Com3.notes" is rejected as well,
        // because "Com3" matches regardless of case.
        if (Regex.IsMatch(name.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase))
            throw new ArgumentException("Reserved Windows project name");
    }

    /// <summary>Resolves a "/"-separated relative path to a directory under recordings/ (≤3 levels).</summary>
    public string Resolve(string path)
    {
        // A backslash would act as a second separator on Windows and let one segment hide two
        // levels.
        if (path.Contains('\\')) throw new ArgumentException("Invalid project name");
        // An empty path splits into one empty segment, which CheckLevel rejects; DirectoryOf
        // handles the empty root case before it gets here.
        var segments = path.Split('/');
        if (segments.Length > FolderPath.MaxDepth) throw new ArgumentException("Projects nest three levels at most");
        foreach (var s in segments) CheckLevel(s);
        var full = Path.GetFullPath(Path.Combine([_recordings, ..segments]));
        // The trailing separator keeps a sibling such as "recordings2" from passing and keeps the
        // recordings root itself from being returned.
        if (!full.StartsWith(_recordings + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Project escapes library");
        // lexical validation cannot see a symlink/junction swapped in mid-flight
        if (Directory.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Linked folders cannot be modified");
        return full;
    }

    /// <summary>Recording directory for a project; empty path is the library root.</summary>
    public string DirectoryOf(string path) => string.IsNullOrEmpty(path) ? _recordings : Resolve(path);

    /// <summary>
    /// Steps run in this order: clean the name, check depth, resolve, refuse existing, load
    /// metadata, create the directory, then place the new path first in the order and save.
    /// </summary>
    public string Create(string name, string? parent = null)
    {
        lock (_gate)
        {
            var cleaned = FolderPath.CleanName(name);
            if (cleaned.Length == 0) throw new ArgumentException("Invalid project name");
            if (!string.IsNullOrEmpty(parent) && !FolderPath.CanHaveChildren(parent))
                throw new InvalidOperationException("Projects nest three levels at most");
            var path = FolderPath.Child(cleaned, parent);
            var directory = Resolve(path);
            if (Directory.Exists(directory)) throw new IOException("Project already exists");
            var meta = Load();
            Directory.CreateDirectory(directory);
            meta.FolderOrder ??= [];
            // Removing the path before inserting it at index 0 keeps it listed exactly once, even
            // if an old entry for the same path remained.
            meta.FolderOrder.Remove(path);
            meta.FolderOrder.Insert(0, path);
            try { Save(meta); }
            catch
            {
                // don't leave an empty orphan directory behind
                if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
                throw;
            }
            return path;
        }
    }

    /// <summary>
    /// The new name stays under the same parent. The directory moves first, and metadata is rekeyed
    /// afterwards.
    /// </summary>
    public string Rename(string path, string newName)
    {
        lock (_gate)
        {
            var cleaned = FolderPath.CleanName(newName);
            if (cleaned.Length == 0) throw new ArgumentException("Invalid project name");
            var newPath = FolderPath.Child(cleaned, FolderPath.Parent(path));
            var from = Resolve(path);
            var to = Resolve(newPath);
            // The comparison ignores case, so a rename that only changes letter case is refused
            // here.
            if (from.Equals(to, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Choose a different project name");
            if (Directory.Exists(to)) throw new IOException("Project already exists");
            var meta = Load();
            Directory.Move(from, to);
            try
            {
                // descendants travel with every path segment replaced in place
                foreach (var key in meta.FolderColors.Keys.ToArray())
                    if (FolderPath.Rekeyed(key, path, newPath) is { } newKey)
                    { var color = meta.FolderColors[key]; meta.FolderColors.Remove(key); meta.FolderColors[newKey] = color; }
                // Order entries are rewritten in place, so the renamed project and its descendants
                // keep their positions.
                if (meta.FolderOrder is { } order)
                    for (var i = 0; i < order.Count; i++)
                        if (FolderPath.Rekeyed(order[i], path, newPath) is { } k) order[i] = k;
                Save(meta);
            }
            catch { Directory.Move(to, from); throw; }
            return newPath;
        }
    }

    /// <summary>
    /// Removes only genuinely empty projects.
    /// </summary>
    public IReadOnlyList<string> RemoveKeepingRecordings(string path)
    {
        // The order matters: the project directory is disbanded first, and metadata is only
        // touched once the directory is confirmed gone. The list returned by DisbandFolder is
        // passed back to the caller unchanged.
        lock (_gate)
        {
            var directory = Resolve(path);
            var meta = Load();
            var orphans = LibraryFileOperations.DisbandFolder(directory, DirectoryOf(FolderPath.Parent(path)));
            // never erase metadata for a project that was not deleted
            if (Directory.Exists(directory))
                throw new IOException("Project contains other files; folder retained");
            // color entries for the removed subtree go as well
            foreach (var key in meta.FolderColors.Keys.Where(k => FolderPath.IsSameOrInside(k, path)).ToArray())
                meta.FolderColors.Remove(key);
            // Entries for the removed subtree are dropped, and the remaining placements keep their
            // order.
            meta.FolderOrder?.RemoveAll(k => FolderPath.IsSameOrInside(k, path));
            Save(meta);
            return orphans;
        }
    }

    public void SetColor(string path, string? color)
    {
        lock (_gate)
        {
            // Coloring requires an existing directory, not just a valid path.
            if (!Directory.Exists(Resolve(path))) throw new DirectoryNotFoundException();
            var meta = Load();
            // Clearing a color removes only this path's own entry, so ColorOf falls back to an
            // ancestor's color. Palette matching is case-sensitive.
            if (color is null) meta.FolderColors.Remove(path);
            else if (Palette.Contains(color)) meta.FolderColors[path] = color;
            else throw new ArgumentException("Unknown project color");
            Save(meta);
        }
    }

    /// <summary>Effective order: explicit placements first, then the remaining projects.</summary>
    public IReadOnlyList<string> Ordered(FoldersMeta? meta = null)
        => FolderPath.Ordered(ProjectPaths(), (meta ?? Load()).FolderOrder ?? []);

    /// <summary>
    /// Moves a project among siblings that share its parent by delta positions, clamped to the
    /// ends. For example, siblings [a, b, c] with c and delta -5 clamp to index 0, giving [c, a,
    /// b].
    /// </summary>
    public void Reorder(string path, int delta)
    {
        lock (_gate)
        {
            // Resolve is called only to validate the path; the result is unused.
            _ = Resolve(path);
            var meta = Load();
            // Passing meta avoids a second Load, so the effective order matches the metadata that
            // is later saved.
            var effective = Ordered(meta);
            var parent = FolderPath.Parent(path);
            // relative order is preserved; other parents keep their position
            var siblings = effective.Where(p => FolderPath.Parent(p) == parent).ToList();
            var from = siblings.IndexOf(path);
            // A path with no directory on disk is not in the effective list, so nothing changes.
            if (from < 0) return;
            var to = Math.Clamp(from + delta, 0, siblings.Count - 1);
            if (to == from) return;
            siblings.RemoveAt(from);
            siblings.Insert(to, path);
            // The reordered siblings come first in the preference list, followed by every other
            // project, and FolderPath.Ordered fits them against the effective list.
            meta.FolderOrder = [.. FolderPath.Ordered(effective,
                siblings.Concat(effective.Where(p => FolderPath.Parent(p) != parent)))];
            Save(meta);
        }
    }

    public void SortAlphabetically()
    {
        lock (_gate)
        {
            var meta = Load();
            // An empty preference list discards every explicit placement and stores the order
            // FolderPath.Ordered produces without any placements.
            meta.FolderOrder = [.. FolderPath.Ordered(ProjectPaths(), [])];
            Save(meta);
        }
    }
}
