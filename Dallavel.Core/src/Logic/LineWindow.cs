namespace Dallavel.Core.Logic;

/// <summary>
/// A window [Start, End) over a transcript's line list. Past a threshold,
/// a transcript shows only this window. The window follows the position
/// being worked on, and the host keeps it and applies the moves.
/// </summary>
public readonly record struct LineRange(int Start, int End)
{
    /// <summary>
    /// Never negative, even when End is below Start.
    /// </summary>
    public int Count => Math.Max(0, End - Start);

    public bool IsEmpty => End <= Start;

    public bool Contains(int index) => index >= Start && index < End;
}

public static class LineWindow
{
    /// <summary>Past this many lines the list is windowed at all.</summary>
    public const int Threshold = 3000;

    /// <summary>Lines per window.</summary>
    public const int Size = 1200;

    /// <summary>How far a window reaches before the position it is anchored
    /// on, and how far it grows at a time.</summary>
    public const int Step = 600;

    /// <summary>
    /// Exactly 3000 lines are still shown whole.
    /// </summary>
    public static bool IsWindowed(int total) => total > Threshold;

    /// <summary>
    /// A negative total gives an empty window.
    /// </summary>
    private static LineRange Whole(int total) => new(0, Math.Max(0, total));

    /// <summary>Where a workspace bound to a transcript starts looking.</summary>
    public static LineRange Initial(int total) =>
        IsWindowed(total) ? new LineRange(0, Size) : Whole(total);

    /// <summary>
    /// The carried window checked against a newly reported transcript
    /// length. It returns the carried window while it still fits, else
    /// <see cref="Initial"/>.
    /// </summary>
    public static LineRange Fitted(LineRange window, int total)
    {
        if (!IsWindowed(total))
            return Whole(total);
        // The size is not checked, so a window grown by the Extended moves survives while it stays
        // inside the list.
        return window.IsEmpty || window.Start < 0 || window.End > total
            ? Initial(total)
            : window;
    }

    /// <summary>
    /// A window of <see cref="Size"/> lines around
    /// <paramref name="index"/>. It starts <see cref="Step"/> lines before
    /// the index and is clamped at the ends.
    /// </summary>
    public static LineRange Around(int index, int total)
    {
        if (!IsWindowed(total))
            return Whole(total);
        // total is above Threshold, which is above Size, so total minus Size is positive. Index
        // 2000 of 5000 gives [1400, 2600); index 4900 clamps to [3800, 5000).
        int start = Math.Min(Math.Max(0, index - Step), total - Size);
        return new LineRange(start, start + Size);
    }

    /// <summary>
    /// Whether a move to <paramref name="index"/> must re-anchor the window
    /// around it. That is so when the index lies outside the window, or
    /// within <paramref name="margin"/> of an edge that can still travel
    /// that way.
    /// </summary>
    public static bool MustMove(int index, LineRange window, int total, int margin = 30)
    {
        if (!IsWindowed(total))
            return false;
        if (!window.Contains(index))
            return true;
        // An edge already at 0 or at total cannot travel, so the margin does not apply there.
        if (window.Start > 0 && index < window.Start + margin)
            return true;
        return window.End < total && index >= window.End - margin;
    }

    /// <summary>Grows the window downward by a <see cref="Step"/>, up to
    /// the end of the list.</summary>
    public static LineRange ExtendedDown(LineRange window, int total) =>
        new(window.Start, Math.Min(total, window.End + Step));

    /// <summary>Grows the window upward by a <see cref="Step"/>, down to
    /// the first line.</summary>
    public static LineRange ExtendedUp(LineRange window) =>
        new(Math.Max(0, window.Start - Step), window.End);
}
