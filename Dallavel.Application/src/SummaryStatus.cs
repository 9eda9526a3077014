namespace Dallavel.Application;

/// <summary>Where a summarisation stands right now, typed rather than written so a page knows
/// what to do with it without parsing its own English. A chunked run reads "Part
/// <see cref="Part"/> of <see cref="Parts"/>".</summary>
public readonly record struct SummaryStatus(SummaryStage Stage, int Part = 0, int Parts = 0);
