using Dallavel.App.Platform;

namespace Dallavel.App.ViewModels;

/// <summary>
/// The same tip in both languages; the pair goes to LocalizationService.T.
/// </summary>
public sealed record TranscriptHeader(HistoryViewModel Owner);

/// <summary>
/// A hint row at an end of the stretch of a long transcript that the list currently holds.
/// </summary>
public sealed record TranscriptHint(HistoryViewModel Owner, bool IsTop, string Text, string ButtonText)
{
    public string Tip => LocalizationService.T(
        "这场转写很长，列表里一次只放一段；跳转和查找会自动换到对应的一段。",
        "This transcript is very long, so the list holds one stretch of it at a time. Jumps and find move to the right stretch by themselves.");
}
