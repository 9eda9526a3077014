using System.Globalization;

namespace Dallavel.Core.Logic;

/// One row of a summary's chapter table: time, title and gist.
public readonly record struct SummaryChapter(string Time, string Title, string Gist);

/// A chapter window: from its start up to the next chapter's (or the recording's
/// end, for the last one), titled with that chapter.
public readonly record struct ChapterSpan(
    int Index, double Start, double End, string Title, string Gist);

public static class SummaryChapters
{
    static readonly string[] Headings = { "章节", "chapters", "chapter" };

    /// The chapter table's rows under its heading: Separator rows (`---|`) carry
    /// no time and are dropped, as are rows without a title.
    public static IReadOnlyList<SummaryChapter> Parse(string markdown)
    {
        var inside = false;
        var chapters = new List<SummaryChapter>();
        foreach (var raw in MinutesText.Lines(markdown ?? ""))
        {
            var line = MinutesText.TrimSpaces(raw);
            if (line.StartsWith('#'))
            {
                // Any heading after the chapter table ends the parse, so only the first matching
                // section is read.
                if (inside) break;
                var heading = MinutesText.TrimSpaces(line.TrimStart('#')).ToLowerInvariant();
                // Prefix match on the lowercased heading, so "Chapters (auto)" also opens the
                // table.
                inside = Headings.Any(word => heading.StartsWith(word, StringComparison.Ordinal));
                continue;
            }
            if (!inside || !line.StartsWith('|')) continue;
            var row = Cells(line);
            // The time may sit in any column; the first cell that reads as a time wins. Separator
            // and header rows have none and are skipped.
            var timeIndex = row.FindIndex(cell => NormalizedTime(cell) != null);
            if (timeIndex < 0) continue;
            // The cells left, in order, give the title and then the gist.
            var texts = row.Where((_, index) => index != timeIndex).Select(Strip).ToList();
            if (texts.Count == 0 || texts[0].Length == 0) continue;
            chapters.Add(new SummaryChapter(
                NormalizedTime(row[timeIndex])!,
                texts[0],
                texts.Count > 1 ? texts[1] : ""));
        }
        return chapters;
    }

    static List<string> Cells(string line)
    {
        var cells = line.Split('|').Select(MinutesText.TrimSpaces).ToList();
        // Drops the empty piece before the leading pipe; the trailing one goes only when the row
        // is closed with a pipe.
        cells.RemoveAt(0);
        if (cells.Count > 0 && line.EndsWith('|')) cells.RemoveAt(cells.Count - 1);
        return cells;
    }

    /// ASR timestamps arrive loose — `21:6:9`, `01:39:56` — and compare badly as
    /// strings, so every discovered time is normalized to hh:mm:ss.
    public static string? NormalizedTime(string cell)
    {
        // Two parts are read as hh:mm, so "12:30" becomes "12:30:00", and "21:6:9" becomes
        // "21:06:09".
        var parts = Strip(cell ?? "").Split(':');
        if (parts.Length != 2 && parts.Length != 3) return null;
        var numbers = new int[3];
        for (var index = 0; index < parts.Length; index++)
        {
            var number = parts[index];
            // Each part must be one or two ASCII digits, which keeps int.Parse from throwing.
            if (number.Length is > 2 or 0 || !number.All(c => c is >= '0' and <= '9')) return null;
            numbers[index] = int.Parse(number, CultureInfo.InvariantCulture);
        }
        if (numbers[0] >= 24 || numbers[1] >= 60 || numbers[2] >= 60) return null;
        return $"{numbers[0]:00}:{numbers[1]:00}:{numbers[2]:00}";
    }

    /// The time of day a normalized `hh:mm:ss` chapter time names.
    public static int? SecondsOfDay(string time)
    {
        var normalized = NormalizedTime(time);
        if (normalized == null) return null;
        var numbers = normalized.Split(':').Select(part => int.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        return numbers[0] * 3600 + numbers[1] * 60 + numbers[2];
    }

    /// A recording's start as seconds of its local day.
    public static int SecondsOfDay(DateTime localStart) => (int)localStart.TimeOfDay.TotalSeconds;

    /// The chapters of the server's summary, or of the local one when the
    /// server's is blank.
    public static IReadOnlyList<SummaryChapter> Of(string? cloudSummary, string? localSummary)
        => Parse(string.IsNullOrWhiteSpace(cloudSummary) ? localSummary : cloudSummary);

    /// The chapter spans of a recording that starts at the given time of day and
    /// runs `duration` seconds: each chapter from its own start up to the next
    /// one, in file order. A chapter is kept when its offset falls within the file
    /// and past the previous kept chapter's. A chapter starting a minute or less
    /// before the recording clamps to its start; one earlier than that is read
    /// as the next day.
    public static IReadOnlyList<ChapterSpan> Spans(
        IEnumerable<SummaryChapter>? chapters, int startSecondsOfDay, double duration)
    {
        // The negated test also rejects a NaN duration.
        if (chapters == null || !(duration > 0)) return Array.Empty<ChapterSpan>();
        var starts = new List<(double Offset, SummaryChapter Chapter)>();
        foreach (var chapter in chapters)
        {
            if (SecondsOfDay(chapter.Time) is not { } seconds) continue;
            var offset = seconds - startSecondsOfDay;
            // With a start of 23:59:30 (86370) and a chapter at 00:01:00 (60), -86310 becomes 90.
            if (offset < -60) offset += 86400; // just past midnight of the next day
            // Offsets of -60 to -1 clamp to 0.
            offset = Math.Max(0, offset);
            if (offset >= duration) continue;
            // Offsets must strictly rise. Duplicates, out-of-order rows and a second chapter
            // clamped to 0 are dropped.
            if (starts.Count > 0 && offset <= starts[starts.Count - 1].Offset) continue;
            starts.Add((offset, chapter));
        }
        return starts.Select((item, index) => new ChapterSpan(
            index, item.Offset,
            index + 1 < starts.Count ? starts[index + 1].Offset : duration,
            item.Chapter.Title, item.Chapter.Gist)).ToList();
    }

    /// A chapter's offset into its recording, for seek/locate:
    /// null if the time is unreadable or past the end of the file.
    public static double? Offset(string time, int startSecondsOfDay, double duration = 0)
    {
        if (SecondsOfDay(time) is not { } own) return null;
        var offset = own - startSecondsOfDay;
        if (offset < -60) offset += 86400;
        offset = Math.Max(0, offset);
        // A duration of 0, the default, or NaN puts no upper bound on the offset.
        return !(duration > 0) || offset < duration ? offset : null;
    }

    /// Timeline-style seconds: `m:ss` under an hour, `h:mm:ss` past one.
    public static string Clock(double seconds)
    {
        // NaN, infinities and negative values show as 0:00. Fractions are floored, so 3725.9 gives
        // "1:02:05".
        long rounded = (long)Math.Max(0, Math.Floor(double.IsFinite(seconds) ? seconds : 0));
        return rounded < 3600
            ? $"{rounded / 60}:{rounded % 60:00}"
            : $"{rounded / 3600}:{rounded / 60 % 60:00}:{rounded % 60:00}";
    }

    /// The chapter a playback time has reached — the last one starting at or
    /// before it, because a chapter that begins at second 0 must be on screen
    /// from the first sample. Before the first chapter's own start there is no
    /// current one: none has been reached.
    public static ChapterSpan? Current(double time, IReadOnlyList<ChapterSpan>? spans)
    {
        if (spans == null) return null;
        // Spans rise by Start, so scanning from the end finds the latest started one first.
        for (var index = spans.Count - 1; index >= 0; index--)
            if (spans[index].Start <= time) return spans[index];
        return null;
    }

    static string Strip(string cell) =>
        cell.Replace("**", "").Replace("`", "").Trim(' ', '*', '_', '[', ']');
}
