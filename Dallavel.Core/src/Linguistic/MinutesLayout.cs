using Dallavel.Core.Logic;

namespace Dallavel.Core.Linguistic;

/// <summary>
/// The "##" sections of AI minutes, named by their headings (the ones <see cref="AnalysisPrompt"/> asks for).
/// </summary>
public static class MinutesLayout
{
    public enum SectionKind { Overview, Actions, Chapters, Decisions, Notes, Other }

    /// <summary>One section; <see cref="Text"/> starts with its heading line.</summary>
    public sealed record Section(SectionKind Kind, string Text);

    static readonly (SectionKind Kind, string[] Words)[] Headings =
    {
        (SectionKind.Overview, new[] { "概述", "摘要", "overview", "summary" }),
        (SectionKind.Actions, new[] { "待办", "action" }),
        (SectionKind.Chapters, new[] { "章节", "chapter" }),
        (SectionKind.Decisions, new[] { "关键决定", "决定", "key decision", "decision" }),
        (SectionKind.Notes, new[] { "会议纪要", "纪要", "meeting notes", "notes" }),
    };

    /// <summary>
    /// Splits at level-one and level-two headings. Item1 is the text before the first heading;
    /// deeper headings ("###") stay inside their section.
    /// </summary>
    public static (string Preamble, IReadOnlyList<Section> Sections) Sections(string markdown)
    {
        var preamble = new List<string>();
        var sections = new List<Section>();
        List<string>? current = null;
        var kind = SectionKind.Other;
        foreach (var line in MinutesText.Lines(markdown ?? ""))
        {
            var trimmed = MinutesText.TrimSpaces(line);
            var level = trimmed.Length - trimmed.TrimStart('#').Length;
            if (level is 1 or 2)
            {
                if (current is not null) sections.Add(new(kind, string.Join("\n", current).TrimEnd()));
                current = new List<string> { trimmed };
                kind = KindOf(trimmed);
                continue;
            }
            (current ?? preamble).Add(line);
        }
        if (current is not null) sections.Add(new(kind, string.Join("\n", current).TrimEnd()));
        return (string.Join("\n", preamble).Trim(), sections);
    }

    /// <summary>
    /// The minutes with their sections in reading order: overview, action items, chapters,
    /// decisions, notes, then any other section, each kind keeping its own order.
    /// </summary>
    public static string ReadingOrder(string body)
    {
        var (preamble, sections) = Sections(body);
        if (sections.Count == 0) return body;
        return string.Join("\n\n", new[] { preamble }
            .Concat(sections.OrderBy(section => section.Kind).Select(section => section.Text))
            .Where(part => part.Length > 0));
    }

    static SectionKind KindOf(string heading)
    {
        var words = MinutesText.TrimSpaces(heading.TrimStart('#')).Replace("**", "").ToLowerInvariant();
        foreach (var (kind, names) in Headings)
            if (names.Any(name => words.StartsWith(name, StringComparison.Ordinal))) return kind;
        return SectionKind.Other;
    }
}
