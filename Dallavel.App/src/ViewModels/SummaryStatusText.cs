using Dallavel.App.Platform;
using Dallavel.Application;

namespace Dallavel.App.ViewModels;

/// <summary>What the library says about a summary run: its stages while it runs and its done line.</summary>
public static class SummaryStatusText
{
    /// <summary>The done line: which service wrote the notes, and whether it split, cut or retried.</summary>
    public static string Done(SummaryResult result)
    {
        var text = LocalizationService.T("AI 分析完成", "AI analysis complete");
        if (!string.IsNullOrWhiteSpace(result.Provider)) text += " · " + result.Provider;
        if (result.Parts > 1) text += LocalizationService.T($" · 分 {result.Parts} 段分析", $" · analyzed in {result.Parts} sections");
        if (result.Truncated) text += LocalizationService.T(" · 转写过长，已截断", " · transcript too long, shortened");
        if (result.Retried) text += LocalizationService.T(" · 重试过一次", " · retried once");
        return text;
    }

    /// <summary>A stage as text; stages without one, such as Writing, give null.</summary>
    public static string? For(SummaryStatus status) => status.Stage switch
    {
        SummaryStage.Part => LocalizationService.T($"正在分析第 {status.Part}/{status.Parts} 段…", $"Summarizing section {status.Part}/{status.Parts}…"),
        SummaryStage.Merging => LocalizationService.T("正在合并完整会议纪要…", "Merging meeting notes…"),
        SummaryStage.Retrying => LocalizationService.T("AI 服务暂时繁忙，正在重试一次…", "The AI service is busy; trying once more…"),
        SummaryStage.Splitting => LocalizationService.T("转写较长，改为分段分析…", "The transcript is too long for one request; analyzing it in sections…"),
        _ => null,
    };
}

/// <summary>A model download's progress, as the library's status strip shows it.</summary>
public readonly record struct DownloadStatus(string Label, long Received, long Total)
{
    public string Text() => Total > 0
        ? $"{Label} {Received * 100 / Total}% ({Received / 1048576} / {Total / 1048576} MB)"
        : $"{Label} {Received / 1048576} MB";
}

public static class SummaryStatusDownload
{
    extension(SummaryStatus)
    {
        /// <summary>A download's progress in the same status strip as a summary's stages.</summary>
        public static DownloadStatus Download(string label, long received, long total) => new(label, received, total);
    }
}
