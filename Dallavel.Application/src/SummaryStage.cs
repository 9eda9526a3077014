namespace Dallavel.Application;

/// <summary>
/// The step a summarisation is on; see <see cref="SummaryStatus"/>.
/// </summary>
public enum SummaryStage
{
    Writing,
    Splitting,
    Part,
    Merging,
    Retrying,
}
