/*
 * Holds display data for the history view: a fixed list of language codes, a palette mapping color
 * names to brushes, small records for folder choices and the document header, and EntryRow, which
 * models one transcript line with observable text and highlight flags plus preformatted time
 * strings.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallavel.Application;
using Dallavel.App.Platform;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.App.ViewModels;

public partial class HistoryViewModel : ObservableObject, IDisposable, ITranscribePanelHost, IAnalysisPanelHost
{
    private static readonly string[] Languages = ["auto", "zh", "en", "ja", "ko", "de", "fr", "es", "zh-Hant", "ru"];

    /// <summary>
    /// Brushes are built once, when the type is first used, and shared by every instance.
    /// </summary>
    private static readonly Dictionary<string, IBrush> PaletteBrushes = new()
    {
        ["blue"] = Brush("#3695E2"),
        ["green"] = Brush("#2A9B62"),
        ["orange"] = Brush("#DE8925"),
        ["pink"] = Brush("#DB6DAD"),
        ["purple"] = Brush("#9867D4"),
        ["teal"] = Brush("#2A9B9C"),
        ["brown"] = Brush("#9B785E"),
        ["gray"] = Brush("#8B929C"),
    };
}

public sealed record FolderOption(string Key, string Label, string Name, IBrush Color, int Depth = 1);

public sealed record DocumentHeader(HistoryViewModel Owner);

public partial class EntryRow : ObservableObject
{
    /// <summary>
    /// Only these three fields notify bindings when changed; other values are fixed by the
    /// constructor, except Index, which code in the same assembly may reassign.
    /// </summary>
    [ObservableProperty] private string _text;
    [ObservableProperty] private bool _isCurrent;
    [ObservableProperty] private bool _isFound;

    public Guid Id { get; }
    public string TimeText { get; }
    public string OffsetText { get; }
    public string ClockText => "(" + TimeText + ")";
    public string SpeakerText { get; }
    public bool IsMic { get; }
    public TimeSpan Offset { get; }
    public bool WasEdited { get; }
    public int Index { get; internal set; }

    public EntryRow(Guid id, string timeText, string speakerText, string text, bool isMic, TimeSpan offset, bool wasEdited)
    {
        Id = id;
        TimeText = timeText;
        SpeakerText = speakerText;
        _text = text;
        IsMic = isMic;
        Offset = offset;
        WasEdited = wasEdited;
        // Negative offsets show as zero, and hours appear only from one hour up: 3725 seconds
        // gives 1:02:05, while 75 seconds gives 01:15.
        TimeSpan shown = offset < TimeSpan.Zero ? TimeSpan.Zero : offset;
        OffsetText = shown.TotalHours >= 1d
            ? $"{(int)shown.TotalHours}:{shown.Minutes:00}:{shown.Seconds:00}"
            : $"{shown.Minutes:00}:{shown.Seconds:00}";
    }
}
