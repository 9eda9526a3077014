/*
 * Moves recordings together with their transcript sidecar files, and flattens a folder tree into a
 * destination. Move checks both target names before touching anything, moves the audio first, and
 * moves it back if the sidecar move fails. DisbandFolder walks non-hidden subfolders depth-first
 * and groups each directory's files by case-insensitive stem, so a recording and its sidecars move
 * as one unit under one free stem. It undoes a partly moved group, deletes files that
 * FolderService.IsLitter flags, and removes directories left empty.
 */
using Dallavel.Core.Logic;
using Dallavel.Core.Storage;

namespace Dallavel.Application;

/// <summary>
/// 音频库的文件操作：录音的移动（录音和旁路文件一起移动）以及文件夹的瓦解。
/// </summary>
public static class LibraryFileOperations
{
    /// <summary>
    /// 把一段录音连同它的旁路文件（仅在存在时）一起移动到
    /// destDir 下，旁路文件与录音一一对应的关系完整保留。
    /// 目标已存在时不覆盖，而是抛出带说明的错误。
    /// </summary>
    /// <param name="audioPath">要移动的录音的绝对路径。</param>
    /// <param name="destDir">目标文件夹的绝对路径（不存在时会被创建）。</param>
    public static string Move(string audioPath, string destDir)
    {
        var sourceJson = TranscriptStore.JsonPathFor(audioPath);
        var destAudio = Path.Combine(destDir, Path.GetFileName(audioPath));
        var destJson = TranscriptStore.JsonPathFor(destAudio);
        // Both conflicts are checked before the directory is created or any file moves, so a
        // refusal leaves the disk unchanged.
        if (File.Exists(destAudio))
            throw new IOException(Bilingual.Pick("目标已存在同名录音: " + Path.GetFileName(destAudio), "A recording with the same name is already there: " + Path.GetFileName(destAudio)));
        if (File.Exists(destJson))
            throw new IOException(Bilingual.Pick("目标已存在同名转写: " + Path.GetFileName(destJson), "A transcript with the same name is already there: " + Path.GetFileName(destJson)));
        Directory.CreateDirectory(destDir);
        File.Move(audioPath, destAudio);
        if (File.Exists(sourceJson))
        {
            try
            {
                File.Move(sourceJson, destJson);
            }
            catch
            {
                // Moving the audio back keeps it paired with its sidecar at the original location;
                // a failure of this rollback is swallowed so that the sidecar error is the one
                // rethrown.
                try { File.Move(destAudio, audioPath); } catch { }
                throw;
            }
        }
        return destAudio;
    }

    /// <summary>
    /// 把一个文件夹瓦解到 destination：子文件夹（以 . 开头的除外）递归平铺到这一层，
    /// 同名时换一个空闲的名字。音频和它的旁路文件一起移动、永不覆盖。
    /// 返回搬到 destination 后的音频文件路径；清空的文件夹随之删除。
    /// </summary>
    /// <param name="folderDir">要瓦解的文件夹的绝对路径，必须已经存在。</param>
    /// <param name="destination">瓦解目标的绝对路径（不存在时会被创建）。</param>
    public static IReadOnlyList<string> DisbandFolder(string folderDir, string destination)
    {
        var moved = new List<string>();
        Directory.CreateDirectory(destination);
        Disband(folderDir, destination, moved);
        return moved;
    }

    private static void Disband(string directory, string destination, List<string> moved)
    {
        // ToArray takes a snapshot of the listing because the recursive call may delete the
        // subdirectory while the loop runs.
        foreach (var sub in Directory.EnumerateDirectories(directory).ToArray())
        {
            if (Path.GetFileName(sub).StartsWith('.')) continue;   // 隐藏文件夹不平铺
            Disband(sub, destination, moved);
        }
        foreach (var group in Directory.EnumerateFiles(directory).ToArray()
            .Where(f => !FolderService.IsLitter(Path.GetFileName(f)))
            .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase))
        {
            // The predicate tells FreeStem whether a candidate stem is taken in destination. It
            // compares stems case-insensitively because the wildcard note.* also matches names
            // like note.old.m4a, whose stem is note.old and does not count as taken.
            var stem = FolderPath.FreeStem(group.Key ?? "",
                candidate => Directory.EnumerateFiles(destination, candidate + ".*")
                    .Any(existing => string.Equals(Path.GetFileNameWithoutExtension(existing),
                        candidate, StringComparison.OrdinalIgnoreCase)));
            var moves = new List<(string From, string To)>();
            try
            {
                foreach (var src in group)
                {
                    var dst = Path.Combine(destination, stem + Path.GetExtension(src));
                    File.Move(src, dst);
                    moves.Add((src, dst));
                }
            }
            catch
            {
                // 这个录音的音频和旁路文件搬了一半，就退回去。
                foreach (var m in moves)
                {
                    try { File.Move(m.To, m.From); } catch { }
                }
                throw;
            }
            // Only .m4a targets are added, so the returned list holds audio paths and no sidecars.
            moved.AddRange(moves.Where(d => d.To.EndsWith(".m4a",
                StringComparison.OrdinalIgnoreCase)).Select(d => d.To));
        }
        foreach (var stray in Directory.EnumerateFiles(directory)
            .Where(f => FolderService.IsLitter(Path.GetFileName(f))).ToArray())
        {
            try
            {
                File.SetAttributes(stray, FileAttributes.Normal);   // 去掉只读属性才能删除
                File.Delete(stray);
            }
            catch { }
        }
        // This check runs after litter is removed, so a folder holding only litter is deleted; a
        // skipped hidden subfolder keeps its parent in place.
        if (!Directory.EnumerateFileSystemEntries(directory).Any())
            Directory.Delete(directory);
    }
}
