namespace Dallavel.Core.Logic;

/// <summary>
/// The rows of the action-item list: groups, state headers and items, from the items and the
/// view's options. Pure, so the list can be rebuilt on any change.
/// </summary>
public static class ActionListing
{
    public sealed record Entry(string AudioPath, string? Folder, DateTimeOffset RecordedAt, bool Done, DateTimeOffset? DoneAt);

    /// <summary>Grouped by project folder, by recording, or by state (overdue, pending, completed).</summary>
    public enum Mode { Folder, Recording, State }

    public enum RowKind { Item, Group, Overdue, Pending, Completed, NoMatches }

    public enum Tint { Pending, Overdue, Completed }

    /// <param name="Index">An item row's index into the input.</param>
    /// <param name="First">A group's first item, as an index into the input.</param>
    /// <param name="Count">The items under a state header.</param>
    public sealed record Row(RowKind Kind, string Id)
    {
        public int Index { get; init; } = -1;
        public int First { get; init; } = -1;
        public int Count { get; init; }
        public int Recordings { get; init; }
        public int PendingCount { get; init; }
        public bool Expanded { get; init; }
        public Tint Tint { get; init; }
    }

    /// <summary>
    /// Folder mode lists the open items per folder, then one foldable completed block. The other
    /// modes show done items only when <paramref name="showCompleted"/> is on. An open item older
    /// than <paramref name="overdueDays"/> is overdue. <paramref name="visible"/> (indices into the
    /// input) limits the items, null meaning all. When no open item is left, a NoMatches row leads.
    /// </summary>
    public static IReadOnlyList<Row> Rows(Entry[] input, Mode mode, bool showCompleted, bool completedExpanded,
        int overdueDays, DateTimeOffset now, int[]? visible)
    {
        var indices = visible ?? Enumerable.Range(0, input.Length).ToArray();
        bool Overdue(int i) => !input[i].Done && now - input[i].RecordedAt > TimeSpan.FromDays(overdueDays);
        Tint TintOf(int i) => input[i].Done ? Tint.Completed : Overdue(i) ? Tint.Overdue : Tint.Pending;
        Row Item(int i) => new(RowKind.Item, $"item:{i}") { Index = i, Tint = TintOf(i) };

        var open = indices.Where(i => !input[i].Done).ToList();
        var done = indices.Where(i => input[i].Done).ToList();
        var rows = new List<Row>();
        if (open.Count == 0) rows.Add(new(RowKind.NoMatches, "none"));

        if (mode == Mode.State)
        {
            var overdue = open.Where(Overdue).ToList();
            var pending = open.Where(i => !Overdue(i)).ToList();
            if (overdue.Count > 0)
            {
                rows.Add(new(RowKind.Overdue, "overdue") { Count = overdue.Count });
                rows.AddRange(overdue.Select(Item));
            }
            if (pending.Count > 0)
            {
                rows.Add(new(RowKind.Pending, "pending") { Count = pending.Count });
                rows.AddRange(pending.Select(Item));
            }
            if (showCompleted && done.Count > 0)
            {
                rows.Add(new(RowKind.Completed, "completed") { Count = done.Count, Expanded = true });
                rows.AddRange(done.Select(Item));
            }
            return rows;
        }

        var shown = mode == Mode.Folder || !showCompleted ? open : indices.ToList();
        var groups = shown.GroupBy(i => mode == Mode.Folder ? "folder:" + input[i].Folder : "recording:" + input[i].AudioPath);
        foreach (var group in groups)
        {
            rows.Add(new(RowKind.Group, group.Key)
            {
                First = group.First(),
                Count = group.Count(),
                Recordings = group.Select(i => input[i].AudioPath).Distinct().Count(),
                PendingCount = group.Count(i => !input[i].Done),
            });
            rows.AddRange(group.Select(Item));
        }

        if (mode == Mode.Folder && done.Count > 0)
        {
            rows.Add(new(RowKind.Completed, "completed") { Count = done.Count, Expanded = completedExpanded });
            if (completedExpanded) rows.AddRange(done.Select(Item));
        }
        return rows;
    }

    /// <summary>Done and total over all items, whatever is visible.</summary>
    public static (int Done, int Total) Count(Entry[] input) => (input.Count(e => e.Done), input.Length);
}
