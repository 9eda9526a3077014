namespace Dallavel.Application;

/// <summary>What summarising one recording did and came up with, as a page needs to say it.</summary>
public sealed record SummaryResult(string Summary, string Title, bool TitleSaved,
    bool Truncated, bool Retried, int Parts, string Provider);
