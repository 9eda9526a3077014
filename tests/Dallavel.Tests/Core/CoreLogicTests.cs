/*
 * Pins the exact outputs of the pure helpers, so each test reads as a worked example of one
 * helper's rules. The helpers are: the start time parsed from a recording's file name, ordering
 * and rekeying slash-separated folder paths, splitting a title from generated text, sorting
 * minutes into kinds of section and reordering them, and building grouped action-item rows.
 */
using Dallavel.Core.Linguistic;
using Dallavel.Core.Logic;

namespace Dallavel.Tests.Core;

public class CoreLogicTests
{
    [Theory]
    [InlineData("veldalio_20240305_142233-2.m4a", "2024-03-05 14:22:33")]
    [InlineData("veldalio_20241399_000000.m4a", null)]
    [InlineData("meeting notes.m4a", null)]
    public void RecordingNameGivesTheLocalStartTime(string name, string? expected)
    {
        var date = RecordingName.Date(name);
        Assert.Equal(expected, date?.ToString("yyyy-MM-dd HH:mm:ss"));
        // The parsed time is taken as local wall-clock time, not UTC.
        if (date is { } d) Assert.Equal(DateTimeKind.Local, d.Kind);
    }

    [Fact]
    public void FolderPathsOrderDepthFirstAndRekeyOnlyWholeComponents()
    {
        // Listed paths come first in the given order: b leads the roots and a/y leads a's
        // children. The other paths follow sorted by the comparer, and Ordinal puts "AB" before
        // "a" because uppercase letters sort first. Each child is placed directly after its
        // parent.
        var ordered = FolderPath.Ordered(["b", "a/y", "a", "c/x", "a/x", "AB"], ["b", "a/y"], StringComparer.Ordinal);
        // c/x has no listed parent, so it sits at the root.
        Assert.Equal(["b", "AB", "a", "a/y", "a/x", "c/x"], ordered);
        // The A/B prefix is replaced by X and the rest is kept, so A/B/C becomes X/C.
        Assert.Equal("X/C", FolderPath.Rekeyed("A/B/C", "A/B", "X"));
        // "AB/c" starts with the letter A but not with the whole component A, so no rekey is
        // possible and the result is null.
        Assert.Null(FolderPath.Rekeyed("AB/c", "A", "X"));
        // An empty filter matches only a recording with no folder.
        Assert.True(FolderPath.Matches(null, ""));
        Assert.False(FolderPath.Matches("a", ""));
        // Matching works on whole components, so "a" does not match "ab".
        Assert.False(FolderPath.Matches("ab", "a"));
        // A path of three components is refused children.
        Assert.False(FolderPath.CanHaveChildren("a/b/c"));
    }

    [Fact]
    public void TitleSplitKeepsParagraphBreaks()
    {
        // The labelled title line loses its label, brackets and closing punctuation, while the
        // CRLF text keeps its blank lines between paragraphs.
        var (title, rest) = MeetingTitle.Split("标题：《周会》。\r\n\r\n## 概述\r\n第一段\r\n\r\n第二段");

        Assert.Equal("周会", title);
        // Line endings come back as LF.
        Assert.Equal("## 概述\n第一段\n\n第二段", rest);
    }

    [Fact]
    public void MinutesSectionsAreNamedByHeadingAndPutInReadingOrder()
    {
        // Summary maps to Overview and keeps its ### subsection, and an unknown heading maps to
        // Other.
        const string minutes = "intro\n## Summary\ns\n### detail\nd\n## Chapters\n| 00:00 | A | a |\n## Key Decisions\nk\n## Action Items\n| Item |\n## Other\no";

        var (preamble, sections) = MinutesLayout.Sections(minutes);

        Assert.Equal("intro", preamble);
        Assert.Equal([MinutesLayout.SectionKind.Overview, MinutesLayout.SectionKind.Chapters, MinutesLayout.SectionKind.Decisions,
            MinutesLayout.SectionKind.Actions, MinutesLayout.SectionKind.Other], sections.Select(s => s.Kind));
        Assert.Equal("## Summary\ns\n### detail\nd", sections[0].Text);
        // Reading order puts the preamble first and Action Items right after the overview, ahead
        // of Chapters and Decisions. Sections are joined by blank lines.
        Assert.Equal("intro\n\n## Summary\ns\n### detail\nd\n\n## Action Items\n| Item |\n\n## Chapters\n| 00:00 | A | a |\n\n## Key Decisions\nk\n\n## Other\no",
            MinutesLayout.ReadingOrder(minutes));
    }

    [Fact]
    public void ActionRowsGroupOpenItemsByFolderAndFoldTheDoneOnes()
    {
        var now = new DateTimeOffset(2024, 3, 20, 12, 0, 0, TimeSpan.Zero);
        // Each entry is dated daysAgo before now, and a done entry is completed at now.
        ActionListing.Entry E(string audio, string? folder, int daysAgo, bool done = false) =>
            new(audio, folder, now.AddDays(-daysAgo), done, done ? now : null);
        var input = new[] { E("r1", "P", 10), E("r1", "P", 10, done: true), E("r2", null, 1), E("r3", "P", 2) };

        // With a 7-day threshold, r1's open item from 10 days ago is Overdue and r3's item from 2
        // days ago is Pending. Folder P groups both, r2 forms a second group, and the done item
        // folds into one Completed row.
        var folded = ActionListing.Rows(input, ActionListing.Mode.Folder, false, false, 7, now, null);

        Assert.Equal([ActionListing.RowKind.Group, ActionListing.RowKind.Item, ActionListing.RowKind.Item,
            ActionListing.RowKind.Group, ActionListing.RowKind.Item, ActionListing.RowKind.Completed], folded.Select(r => r.Kind));
        Assert.Equal((0, 2, 2), (folded[0].First, folded[0].Recordings, folded[0].PendingCount));
        Assert.Equal([ActionListing.Tint.Overdue, ActionListing.Tint.Pending], new[] { folded[1].Tint, folded[2].Tint });
        Assert.Equal(2, folded[3].First);
        Assert.Equal(folded.Select(r => r.Id).Distinct().Count(), folded.Count);
        var expanded = ActionListing.Rows(input, ActionListing.Mode.Folder, false, true, 7, now, null);
        // Expanded, the last row is the done item, and its Index 1 is its position in the input.
        Assert.Equal(1, expanded[^1].Index);
        // One of the four entries is done.
        Assert.Equal((1, 4), ActionListing.Count(input));
        // A search that leaves only done items says so first.
        var none = ActionListing.Rows(input, ActionListing.Mode.State, false, false, 7, now, [1]);
        Assert.Equal(ActionListing.RowKind.NoMatches, Assert.Single(none).Kind);
    }
}
