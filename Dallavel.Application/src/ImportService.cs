/*
 * Imports an external audio file into a recordings folder. The source is first converted into a
 * hidden temporary .m4a whose name starts with a dot, then renamed to a timestamped name. Finally
 * the source's file name is stored as the display name and "system" as the source through
 * TranscriptStore. Any failure deletes the temporary file and rethrows.
 */
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Application;

/// <summary>导入外部音频文件：转换为项目的录音格式，再注册进音频库。</summary>
public sealed class ImportService
{
    /// <param name="source">外部音频文件的路径。</param>
    /// <param name="recordingsDir">目标录音文件夹的路径。</param>
    /// <returns>导入后已注册进音频库的新文件路径。</returns>
    public async Task<string> ImportAsync(string source, string recordingsDir,
                                          CancellationToken ct = default)
    {
        if (!File.Exists(source))
            throw new FileNotFoundException(Bilingual.Pick("导入文件不存在", "The file to import does not exist"), source);
        Directory.CreateDirectory(recordingsDir);
        // The timestamp only has one-second resolution, so two imports in the same second could
        // share it; the GUID in N format (32 hex digits, no dashes) keeps the stems distinct.
        var stem = $"import_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}";
        var output = Path.Combine(recordingsDir, stem + ".m4a");
        // 隐藏临时名：音频库不会把它当作录音显示出来。
        var temporary = Path.Combine(recordingsDir, "." + stem + ".m4a");
        try
        {
            await AudioMedia.MergeToMonoAsync(source, temporary, ct);
            ct.ThrowIfCancellationRequested();
            // The rename runs only after conversion finishes and cancellation is checked, so a
            // half-written file never appears under the visible name.
            File.Move(temporary, output);
            TranscriptStore.Mutate(output, doc =>
            {
                doc.DisplayName = Path.GetFileNameWithoutExtension(source);
                doc.Sources = ["system"];
            });
            return output;
        }
        catch
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
    }
}
