/*
 * Moves recordings into per-deletion folders under a hidden .trash directory beside recordings,
 * and restores the one deleted most recently. Delete and RestoreLatest share one lock. Both pass
 * paths through CheckRecording, which rejects anything that is not an .m4a inside recordings or
 * that lies under a linked folder. Each trash entry is a GUID-named folder holding the moved file
 * plus a restore.json with the original full path and the deletion time.
 */
using System.IO;
using System.Text.Json;

namespace Dallavel.Application;

// 手动删除的恢复入口：录音移入隐藏 .trash，恢复时取最近删除的一项。
public sealed class LibraryTrashService
{
    private readonly string _recordings, _trash;
    private readonly object _gate = new();
    public LibraryTrashService(string root)
    {
        // Both roots are made absolute once, so the prefix checks in CheckRecording compare like
        // with like.
        _recordings = Path.GetFullPath(Path.Combine(root, "recordings"));
        _trash = Path.GetFullPath(Path.Combine(root, ".trash"));
    }

    // 只接受 recordings 下的 .m4a
    private void CheckRecording(string path)
    {
        path = Path.GetFullPath(path);
        // Appending the separator stops a sibling such as recordings-old from passing the prefix
        // test, and it also rejects the recordings folder itself.
        if (!path.StartsWith(_recordings + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !Path.GetExtension(path).Equals(".m4a", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid recording path");
        // 祖先也不能是链接：路径中任一级文件夹被换成指向别处的符号链接，录音就会从那里的磁盘被拿走
        for (var d = Path.GetDirectoryName(path); d != null && d.StartsWith(_recordings, StringComparison.OrdinalIgnoreCase);
            d = Path.GetDirectoryName(d))
            if (Directory.Exists(d) && File.GetAttributes(d).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Linked recording folders cannot be modified");
    }

    public void Delete(string audioPath)
    {
        lock (_gate)
        {
            CheckRecording(audioPath);
            // A fresh GUID folder for each deletion keeps two files with the same name from
            // colliding in the trash.
            var entry = Path.Combine(_trash, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(entry);
            var moved = LibraryFileOperations.Move(audioPath, entry);
            // The manifest is written after the move. If writing it fails, the file is moved back
            // to its original folder and the error is rethrown, so the recording is not left in
            // the trash without a manifest.
            try { File.WriteAllText(Path.Combine(entry, "restore.json"), JsonSerializer.Serialize(new TrashEntry(Path.GetFullPath(audioPath), DateTimeOffset.UtcNow))); }
            catch { LibraryFileOperations.Move(moved, Path.GetDirectoryName(audioPath)!); throw; }
        }
    }

    // 返回恢复后的完整路径；无恢复项时返回 null
    public string? RestoreLatest()
    {
        lock (_gate)
        {
            // Returns null when the trash has never been created.
            if (!Directory.Exists(_trash)) return null;
            var entries = new List<(string Dir, TrashEntry Entry)>();
            // Entry folders that are reparse points, or whose restore.json is missing or
            // unreadable, are left out of the candidates.
            foreach (var dir in Directory.EnumerateDirectories(_trash))
                // 条目目录被换成链接时读出的路径不可信
                if (!File.GetAttributes(dir).HasFlag(FileAttributes.ReparsePoint))
                    try { var entry = JsonSerializer.Deserialize<TrashEntry>(File.ReadAllText(Path.Combine(dir, "restore.json"))); if (entry != null) entries.Add((dir, entry)); }
                    catch (Exception ex) when (ex is IOException or JsonException) { } // 损坏清单跳过而不是误恢复其它文件
            // Picks the latest DeletedAt. On an empty list the default tuple has a null Entry,
            // which returns null below.
            var newest = entries.OrderByDescending(e => e.Entry.DeletedAt).FirstOrDefault();
            if (newest.Entry == null) return null;
            // The stored path is validated again before use, since restore.json is an ordinary
            // file on disk.
            CheckRecording(newest.Entry.OriginalPath);
            var restored = LibraryFileOperations.Move(Path.Combine(newest.Dir, Path.GetFileName(newest.Entry.OriginalPath)),
                Path.GetDirectoryName(newest.Entry.OriginalPath)!);
            File.Delete(Path.Combine(newest.Dir, "restore.json"));
            // The entry folder is removed only when nothing else remains in it.
            if (!Directory.EnumerateFileSystemEntries(newest.Dir).Any()) Directory.Delete(newest.Dir);
            return restored;
        }
    }
    private sealed record TrashEntry(string OriginalPath, DateTimeOffset DeletedAt);
}
