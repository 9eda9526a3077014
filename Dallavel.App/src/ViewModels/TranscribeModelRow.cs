using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallavel.App.Platform;
using Dallavel.Core.Logic;

namespace Dallavel.App.ViewModels;

/// <summary>
/// One transcription choice with its notes, as the dialog shows it. Built from
/// <c>TranscribeChoice</c> by the view model, never constructed from storage itself.
/// </summary>
public partial class TranscribeModelRow : ObservableObject
{
    /// <summary>
    /// Keeps the choice as given; every text except the tags is read from it.
    /// </summary>
    public TranscribeModelRow(TranscribeChoice choice)
    {
        Choice = choice;
    }

    public TranscribeChoice Choice { get; }

    public string Title => Choice.Title;
    public string Trait => Choice.Trait;

    /// <summary>
    /// Selection is the only state a row changes and announces; the rest reads straight from
    /// Choice.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public bool Recommended => Choice.Recommended;
    public string RecommendedTag => LocalizationService.T("推荐", "Recommended");

    public bool SlowHere => Choice.SlowHere;
    public string SlowTag => LocalizationService.T("较慢", "Slow");

    /// <summary>
    /// A downloaded model shows that fact; one still to fetch shows its download size instead.
    /// </summary>
    public string Status => Choice.Downloaded
        ? LocalizationService.T("已下载", "Downloaded")
        : TranscribePanelViewModel.Size(Choice.Bytes);

    public bool Downloaded => Choice.Downloaded;
}

/// <summary>
/// What opening the transcription choices reads: the choices themselves, which one was used
/// last, and the facts that restrict changing it.
/// </summary>
/// <param name="Choices">Every on-device model plus the cloud choice when a key is saved.</param>
/// <param name="StoredModel">What the person used last time, empty for cloud.</param>
/// <param name="LocalOnly">Speakers were separated, so the model cannot change now.</param>
/// <param name="CloudConfigured">A provider API key is saved.</param>
/// <param name="HasLiveBackup">A live backup exists, so changing the model waits for the recording.</param>
public sealed record TranscribePanelInput(
    IReadOnlyList<TranscribeChoice> Choices,
    string StoredModel,
    bool LocalOnly,
    bool CloudConfigured,
    bool HasLiveBackup);
