using System.Text.RegularExpressions;

namespace Dallavel.App.Rendering;

/// <summary>
/// Reads the little markdown the minutes, notes and chat answers use into blocks of spans:
/// headings, bullets, table rows and paragraphs, with bold text, citations
/// (〔name @HH:mm:ss〕) and clock times (14:04:12) picked out so a view can make them clickable.
/// </summary>
public static partial class MarkdownRenderer
{
    public enum BlockKind { Heading, Bullet, TableRow, Paragraph }
    public enum SpanKind { Text, Bold, Citation, Time }

    public sealed record Span(SpanKind Kind, string Text);
    public sealed record Block(BlockKind Kind, int Level, IReadOnlyList<Span> Spans);

    private static readonly string[] ChapterHeadings = ["章节", "chapters", "chapter"];

    [GeneratedRegex(@"〔([^〕]*@\s*\d{1,2}:\d{2}(?::\d{2})?)〕|\*\*(.+?)\*\*|(?<![\d:])(\d{1,2}:\d{2}:\d{2})(?![\d:])")]
    private static partial Regex InlinePattern();

    /// <summary>The blocks of a markdown text; with <paramref name="hideChapters"/> the chapter
    /// section (its heading and everything up to the next heading) is left out.</summary>
    public static IReadOnlyList<Block> Parse(string? markdown, bool hideChapters = false)
    {
        var blocks = new List<Block>();
        var skipping = false;
        foreach (var raw in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('#'))
            {
                var level = line.TakeWhile(c => c == '#').Count();
                var title = line[level..].Trim();
                skipping = hideChapters && ChapterHeadings.Any(h => title.Contains(h, StringComparison.OrdinalIgnoreCase));
                if (!skipping) blocks.Add(new Block(BlockKind.Heading, level, Inline(title)));
                continue;
            }
            if (skipping) continue;
            if (line.StartsWith('|'))
            {
                var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                // The separator row (---|---) carries nothing to show.
                if (cells.All(c => c.Trim(':', '-').Length == 0)) continue;
                blocks.Add(new Block(BlockKind.TableRow, 0, Inline(string.Join("  ·  ", cells.Where(c => c.Length > 0)))));
            }
            else if (line.StartsWith("- ") || line.StartsWith("* ") || line.StartsWith("+ "))
                blocks.Add(new Block(BlockKind.Bullet, 0, Inline(line[2..].Trim())));
            else
                blocks.Add(new Block(BlockKind.Paragraph, 0, Inline(line)));
        }
        return blocks;
    }

    /// <summary>A line's spans: plain text, bold, citations and clock times.</summary>
    public static IReadOnlyList<Span> Inline(string text)
    {
        var spans = new List<Span>();
        var at = 0;
        foreach (Match match in InlinePattern().Matches(text))
        {
            if (match.Index > at) spans.Add(new Span(SpanKind.Text, text[at..match.Index]));
            if (match.Groups[1].Success) spans.Add(new Span(SpanKind.Citation, match.Groups[1].Value.Trim()));
            else if (match.Groups[2].Success) spans.Add(new Span(SpanKind.Bold, match.Groups[2].Value));
            else spans.Add(new Span(SpanKind.Time, match.Groups[3].Value));
            at = match.Index + match.Length;
        }
        if (at < text.Length) spans.Add(new Span(SpanKind.Text, text[at..]));
        return spans;
    }
}
