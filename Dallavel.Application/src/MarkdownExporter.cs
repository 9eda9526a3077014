/*
 * Renders a transcript document as Markdown and writes it either to one file or to a batch of
 * uniquely named files. Render emits a title block followed by cloud summary, local summary, notes
 * and transcript sections, each only when non-blank. Every label is chosen in Chinese or English
 * through the English switch. SpeakerName supplies the speaker for each transcript line, and
 * SafeStem turns display names into file names for ExportBatchTo.
 */
using System.IO;
using System.Text;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.Application;

// Markdown 导出：说话人依次按 通道#标签 → 标签 → 通道名 → 默认称呼 解析。
public static class MarkdownExporter
{
    /// <summary>
    /// This can be replaced to decide the language elsewhere; it is called again on every T call.
    /// </summary>
    public static Func<bool> English { get; set; } = () => Bilingual.English;
    private static string T(string zh, string en) => English() ? en : zh;

    public static string Render(string audioPath, TranscriptDocument doc, IReadOnlyDictionary<string, string>? channelNames = null)
    {
        var sb = new StringBuilder();
        var title = doc.DisplayName ?? Path.GetFileNameWithoutExtension(audioPath);
        // The recording time is derived from the audio path rather than from the document.
        var time = RecordingSessionService.StartTimeOf(audioPath);
        sb.AppendLine("# " + T("Veldalio 会议记录", "Veldalio Meeting Notes"));
        sb.AppendLine();
        sb.AppendLine(T($"- 录音：{title}", $"- Recording: {title}"));
        sb.AppendLine(T($"- 时间：{time:yyyy-MM-dd HH:mm}", $"- Time: {time:yyyy-MM-dd HH:mm}"));
        sb.AppendLine();
        var summary = doc.CloudSummary;
        var localSummary = TranscriptStore.EffectiveLocalSummary(doc);
        if (!string.IsNullOrWhiteSpace(summary))
        {
            // The Chinese heading shows the raw provider value, while the English heading passes
            // it through AiServiceLabelText.
            sb.AppendLine("## " + T("AI 纪要", "AI Notes") + (doc.CloudSummaryProvider != null
                ? T($"（{doc.CloudSummaryProvider}）", $" ({AiServiceLabelText.Display(doc.CloudSummaryProvider, true)})") : ""));
            sb.AppendLine();
            sb.AppendLine(summary.Trim());
            sb.AppendLine();
        }
        if (!string.IsNullOrWhiteSpace(localSummary))
        {
            sb.AppendLine("## " + T("本地总结", "Local Summary"));
            sb.AppendLine();
            sb.AppendLine(localSummary.Trim());
            sb.AppendLine();
        }
        if (!string.IsNullOrWhiteSpace(doc.Notes))
        {
            sb.AppendLine("## " + T("笔记", "Notes"));
            sb.AppendLine();
            sb.AppendLine(doc.Notes.Trim());
            sb.AppendLine();
        }
        if (doc.Entries.Count > 0)
        {
            sb.AppendLine("## " + T("转写", "Transcript"));
            sb.AppendLine();
            foreach (var e in doc.Entries)
            {
                var who = SpeakerName(e, doc, channelNames);
                // Timestamps are converted to local time, so the same entry shows different clock
                // times in different time zones.
                sb.AppendLine($"**[{who} {e.Timestamp.ToLocalTime():HH:mm:ss}]** {e.Text}");
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }

    private static string SpeakerName(TranscriptEntry e, TranscriptDocument doc,
        IReadOnlyDictionary<string, string>? channelNames)
    {
        // Key is the lowercased channel plus "#speaker", e.g. Mic with speaker "2" gives
        // "mic#2"; with no speaker, just "mic".
        var binding = e.Channel.ToString().ToLowerInvariant() + (e.Speaker == null ? "" : "#" + e.Speaker);
        if (doc.SpeakerNames?.TryGetValue(binding, out var name) == true) return name;
        if (e.Speaker != null && doc.SpeakerNames?.TryGetValue(e.Speaker, out name) == true) return name;
        if (channelNames != null && channelNames.TryGetValue(binding, out name)) return name;
        // With no speaker, the microphone channel is "Me" and every other channel is "Remote". A
        // named speaker with no bound name falls through to SpeakerLabelText.
        if (e.Speaker == null)
            return e.Channel == Channel.Microphone ? T("我", "Me") : T("对方", "Remote");
        return SpeakerLabelText.Display(e.Speaker, English());
    }

    public static void ExportTo(string audioPath, TranscriptDocument doc, string mdPath)
    {
        // Writes UTF-8 without a byte order mark and replaces any existing file. No channel names
        // are passed, so only document names and defaults apply.
        File.WriteAllText(mdPath, Render(audioPath, doc), new UTF8Encoding(false));
    }

    // 目标文件已存在则追加 ` (2)` 等序号，不覆盖
    public static IReadOnlyList<string> ExportBatchTo(IReadOnlyList<LibraryItem> items, string directory)
    {
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
        // 先加载全部文档：任一项不可读则整批不写
        var prepared = items.Select(item => new { item, doc = TranscriptStore.LoadDoc(item.AudioPath) ?? throw new InvalidOperationException("No readable transcript: " + item.DisplayName) }).ToList();
        var written = new List<string>();
        foreach (var work in prepared)
        {
            var item = work.item;
            var doc = work.doc;
            var stem = SafeStem(doc.DisplayName ?? item.DisplayName);
            // i counts attempts: 0 gives "stem.md", 1 gives "stem (2).md", and 2 gives "stem
            // (3).md".
            for (var i = 0; ; i++)
            {
                var path = Path.Combine(directory, stem + (i == 0 ? "" : $" ({i + 1})") + ".md");
                FileStream stream;
                // CreateNew fails when the file already exists, so checking and creating happen in
                // one step and nothing is overwritten. An IOException for a path that does not
                // exist is rethrown.
                try { stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
                catch (IOException) when (File.Exists(path)) { continue; } // 已存在则换下一个序号
                // Only this item's file is deleted on failure; files already written for earlier
                // items remain.
                try { using (stream) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(Render(item.AudioPath, doc)); }
                catch { File.Delete(path); throw; } // 写入失败时删除本项刚创建的文件
                written.Add(path);
                break;
            }
        }
        return written;
    }

    // Windows 文件名非法字符 → _，去掉首尾空白和结尾的点；设备保留名（CON、COM1 等）前加 _
    private static string SafeStem(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // A name made only of dots or spaces, such as "...", trims down to an empty string and
        // becomes "Meeting".
        var s = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (s.Length == 0)
            s = "Meeting";
        // Cut to 120 characters, then trim again any trailing dots the cut exposed.
        if (s.Length > 120)
            s = s[..120].TrimEnd('.');
        // Only the part before the first dot is checked, so "con.notes" and "COM3" get a leading
        // underscore, while "COM10" and "CONSOLE" do not.
        var upper = s.Split('.')[0].ToUpperInvariant();
        if (upper is "CON" or "PRN" or "AUX" or "NUL"
            || upper.Length == 4 && (upper.StartsWith("COM") || upper.StartsWith("LPT")) && upper[3] is >= '1' and <= '9')
            s = "_" + s;
        return s;
    }
}
