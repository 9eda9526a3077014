/*
 * Holds the history page's observable state for the selected recording, including its detail
 * editors, playback controls, job status and find bar, along with the change hooks and relay
 * commands that act on that state. Setting Selected drives most of the flow. It syncs the sidebar
 * row, stops early when a refresh lands on an unchanged recording, and otherwise resets editing
 * state, reloads the detail and applies the recording's queued job. Most other hooks only raise
 * notifications for derived properties. Catalog and project commands save pending edits before
 * reloading the list, and translation posts its results back through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.Application;
using Dallavel.Core.Audio;
using Dallavel.Core.Llm;
using Dallavel.Core.Storage;
using Dallavel.Core.Transcription;
using Dallavel.App.Platform;
using Dallavel.App.Services;

namespace Dallavel.App.ViewModels;

public partial class HistoryViewModel : ObservableObject, IDisposable, ITranscribePanelHost, IAnalysisPanelHost
{
    [ObservableProperty] private LibraryItem? _selected;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private LibraryTreeRow? _sidebarSelection;
    [ObservableProperty] private string _cloudSummary = "";
    [ObservableProperty] private string _notes = "";

    /// <summary>Rewrite result for review — shown beside the local summary for comparison until it's applied.</summary>
    [ObservableProperty] private RewriteResult? _rewriteResult;

    [ObservableProperty] private bool _editSummary;
    [ObservableProperty] private bool _editTranscript;
    [ObservableProperty] private bool _editNotes;

    [ObservableProperty] private string _detailStatus = "";

    [ObservableProperty] private string _jobStatus = "";
    [ObservableProperty] private bool _jobRunning;

    /// <summary>
    /// Stored as the int value of PlayerMix because the hook casts it back with (PlayerMix)value
    /// before handing it to the player.
    /// </summary>
    [ObservableProperty] private int _mixMode = (int)PlayerMix.Both;

    /// <summary>True while the player builds; the play buttons stay disabled meanwhile.</summary>
    [ObservableProperty] private bool _playerLoading;
    /// <summary>
    /// Index into FfmpegPlayerService.PlaybackRates; the change hook clamps it to 0–4, so an
    /// out-of-range index picks the nearest end entry.
    /// </summary>
    [ObservableProperty] private int _playbackRateIndex = 3;
    [ObservableProperty] private bool _systemSelected = true;
    [ObservableProperty] private bool _micSelected = true;
    [ObservableProperty] private bool _analyzing;
    [ObservableProperty] private string _localSummary = "";
    [ObservableProperty] private double _durationSeconds;

    /// <summary>Mirror of the player's play state.</summary>
    [ObservableProperty] private bool _isPlaying;

    /// <summary>Scrubber position in seconds. While the user drags it
    /// (<see cref="_scrubbing"/>), the position readout follows the drag.</summary>
    [ObservableProperty] private double _playbackSeconds;

    /// <summary>Label of the loaded source; hidden when empty.</summary>
    [ObservableProperty] private string _sourceBadge = "";

    [ObservableProperty] private string _jobError = "";
    [ObservableProperty] private int _detailTab; // 0 minutes · 1 transcript
    [ObservableProperty] private bool _showFind;
    [ObservableProperty] private string _findText = "";
    /// <summary>
    /// Derived from Selected; OnSelectedChanged raises its notification by hand.
    /// </summary>
    public bool HasRecording => Selected is not null;

    /// <summary>
    /// A duration of zero or less, for example before a player has loaded, shows "--:--" instead of
    /// a formatted time.
    /// </summary>
    public string TotalTimeText
        => DurationSeconds > 0 ? FormatDuration(TimeSpan.FromSeconds(DurationSeconds)) : "--:--";

    /// <summary>Playback position readout.</summary>
    [ObservableProperty] private string _positionText = "00:00";

    public bool HasSourceBadge => SourceBadge.Length > 0;
    /// <summary>
    /// Whitespace-only notes count as empty, so "  " keeps the notes area hidden; OnNotesChanged
    /// raises this property.
    /// </summary>
    public bool ShowNotes => Notes.Trim().Length > 0;

    /// <summary>Moves the scrubber and its readout to an external seek position.</summary>
    public void SettlePlayhead(double seconds)
    {
        // NaN, infinities and negative values are ignored, leaving both the scrubber and the
        // readout as they were.
        if (!double.IsFinite(seconds) || seconds < 0) return;
        // The clamp applies only once a duration is known: with a duration of 90 s, a seek to 120
        // settles at 90, and with a duration of 0 the value passes through unchanged.
        if (DurationSeconds > 0) seconds = Math.Min(seconds, DurationSeconds);
        PlaybackSeconds = seconds;
        // The readout is set here directly because OnPlaybackSecondsChanged updates PositionText
        // only while the user is scrubbing.
        PositionText = FormatPosition(TimeSpan.FromSeconds(seconds));
    }

    /// <summary>Project names, fetched per call so a newly created project shows up.</summary>
    public IReadOnlyList<string> ProjectNames => ProjectNamesList();

    private CancellationTokenSource? _exportCts;
    private bool _exportBusy;

    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private bool _showNotice;
    private System.Threading.CancellationTokenSource? _noticeHide;

    partial void OnSelectedChanged(LibraryItem? value)
    {
        // Any real selection clears _leaveUnselected; a null selection leaves it as it is.
        if (value is not null) _leaveUnselected = false;

        // _syncingSidebar blocks re-entry when setting SidebarSelection feeds back into a
        // selection change.
        if (!_syncingSidebar && value is not null)
        {
            // The sidebar is rebuilt only when ExpandTo reports true and no refresh is in
            // progress; during a refresh the pending reload takes care of the rows.
            if (ExpandTo(value) && _refreshKeepPath is null)
            {
                PersistExpandedFolders();
                RebuildSidebar();
            }
            _syncingSidebar = true;
            try
            {
                // Matches recording rows by AudioPath, so the result is null when the recording's
                // row isn't among SidebarRows.
                SidebarSelection = SidebarRows.FirstOrDefault(r => r.IsRecording && r.Recording?.AudioPath == value.AudioPath);
            }
            finally { _syncingSidebar = false; }
            // Asks the view to scroll to the row, but only for a user selection and not for a
            // refresh.
            if (_refreshKeepPath is null && SidebarSelection is { } row)
                RevealRecordingRequested?.Invoke(row);
        }

        // A refresh landing on the same, unchanged recording only needs the header redrawn.
        if (_refreshKeepPath is not null && value is not null
            && SamePath(value.AudioPath, _refreshKeepPath) && SamePath(value.AudioPath, _detailPath)
            && _detailStamp == StampOf(value.AudioPath)
            && _detailState == value.SidecarState)
        {
            // Returning here skips LoadDetail and the resets below, so edit modes, unsaved edits
            // and any pending rewrite survive the refresh.
            RefreshRibbonHeader();
            return;
        }

        // Each property derived from Selected is notified explicitly, since none of them is
        // generated.
        OnPropertyChanged(nameof(HasRecording));
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(HasTranscript));
        OnPropertyChanged(nameof(CanAnalyze));
        OnPropertyChanged(nameof(ShowDetailStatus));
        OnPropertyChanged(nameof(SummaryPlaceholderTitle));
        OnPropertyChanged(nameof(SummaryPlaceholderHint));
        // Edit modes, the review copy of a rewrite and the overwrite confirmations belong to the
        // previous recording, so they are cleared before the new detail loads.
        EditSummary = false; EditTranscript = false; EditNotes = false;
        RewriteResult = null;
        _confirmedOverwrite = false;
        _confirmedNotesOverwrite = false;
        LoadDetail(value);
        // A refresh that keeps the same recording, or ends with nothing selected during a refresh,
        // keeps the current job display and skips re-reading the queue.
        if (_refreshKeepPath is not null && (value is null || SamePath(value.AudioPath, _refreshKeepPath))) return;
        // Passes null when nothing is selected so that the job panel clears.
        ApplyJob(value is null ? null : _queue.JobFor(value.AudioPath), true);
        RefreshJobForSelection();
    }

    partial void OnSearchTextChanged(string value) => RefreshList(true);

    /// <summary>
    /// A summary change marks the detail dirty so it gets saved, then relays out the summary area;
    /// OnLocalSummaryChanged does the same.
    /// </summary>
    partial void OnCloudSummaryChanged(string value)
    {
        MarkDetailDirty();
        NotifySummaryLayout();
    }

    partial void OnNotesChanged(string value)
    {
        MarkDetailDirty();
        OnPropertyChanged(nameof(ShowNotes));
    }

    partial void OnDetailStatusChanged(string value) => OnPropertyChanged(nameof(ShowDetailStatus));

    partial void OnJobStatusChanged(string value) => OnPropertyChanged(nameof(ShowJobStatus));

    partial void OnJobRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(HasActiveTask));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanTranscribe));
    }

    partial void OnMixModeChanged(int value)
    {
        // If SetMix throws, the message goes to JobStatus and IsPlaying is re-read from the
        // player, because the failed switch may have changed its play state.
        try { _player.SetMix((PlayerMix)value); }
        catch (Exception ex)
        {
            JobStatus = ex.Message;
            IsPlaying = _player.IsPlaying;
        }
    }

    partial void OnPlayerLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(CanPlaySystem));
        OnPropertyChanged(nameof(CanPlayMic));
    }

    partial void OnPlaybackRateIndexChanged(int value)
    {
        // The clamp guards the lookup, for example index 7 becomes 4; a player error is shown in
        // JobStatus instead of being thrown.
        try { _player.SetRate(FfmpegPlayerService.PlaybackRates[Math.Clamp(value, 0, 4)]); }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    partial void OnAnalyzingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAnalyze));
        OnPropertyChanged(nameof(HasActiveTask));
        OnPropertyChanged(nameof(CanEdit));
    }

    partial void OnLocalSummaryChanged(string value)
    {
        MarkDetailDirty();
        NotifySummaryLayout();
    }

    partial void OnDurationSecondsChanged(double value) => OnPropertyChanged(nameof(TotalTimeText));

    partial void OnPlaybackSecondsChanged(double value)
    {
        // Outside a drag, PositionText is left to SettlePlayhead and other callers, so playback
        // ticks that move the scrubber don't rewrite it here.
        if (_scrubbing)
            PositionText = FormatPosition(TimeSpan.FromSeconds(Math.Max(0d, value)));
    }

    partial void OnSourceBadgeChanged(string value) => OnPropertyChanged(nameof(HasSourceBadge));

    partial void OnJobErrorChanged(string value)
    {
        OnPropertyChanged(nameof(ShowJobError));
        OnPropertyChanged(nameof(ShowJobStatus));
    }

    partial void OnDetailTabChanged(int value)
    {
        OnPropertyChanged(nameof(IsMinutesTab));
        OnPropertyChanged(nameof(IsTranscriptTab));
        // The document rows depend on which tab is shown, so they are rebuilt on every tab switch.
        RebuildDocumentRows();
    }

    partial void OnShowFindChanged(bool value)
    {
        if (value)
        {
            // Opening find jumps to the transcript tab only when a transcript exists; otherwise
            // the current tab stays.
            if (HasTranscript) DetailTab = 1;
        }
        else
        {
            // Closing find clears the highlighted match through MarkFound(null).
            MarkFound(null);
        }
    }

    partial void OnFindTextChanged(string value)
    {
        // New search text drops the current match position, so the next search starts from the
        // beginning.
        _findPosition = null;
        OnPropertyChanged(nameof(FindStatus));
        FindRestartRequested?.Invoke();
    }

    [RelayCommand] private void RefreshActions() => ActionRows = _actions.Load();

    [RelayCommand] private void ToggleCompleted() => ShowCompleted = !ShowCompleted;

    [RelayCommand] private void OpenAction(ActionListRow row) => OpenActionRequested?.Invoke(row);

    /// <summary>"Open Models" — delegates to the settings page's models command.</summary>
    [RelayCommand]
    private void OpenModels()
    {
        // Any exception from the settings command is swallowed, so this button never surfaces an
        // error.
        try { Settings.ShowModelsCommand.Execute(null); } catch { }
    }

    /// <summary>Switches the lower library panel to the given section.</summary>
    [RelayCommand] private void SwitchLibrarySection(string section) => LibrarySection = section;

    [RelayCommand] private void ToggleInlineChat() => ChatInlineExpanded = !ChatInlineExpanded;

    [RelayCommand] private void ToggleSidebarFolder(LibraryTreeRow? row) => ToggleFolder(row);

    [RelayCommand] private void ExpandAllFolders() => ExpandAllFoldersInTree();

    [RelayCommand] private void CollapseAllFolders() => CollapseAllFoldersInTree();

    [RelayCommand]
    private void SaveEdits()
    {
        // The trimmed values only choose the status message; they are captured before
        // SaveSelectionEdits runs.
        var summary = (CloudSummary ?? "").Trim();
        var notes = (Notes ?? "").Trim();
        SaveSelectionEdits();
        JobStatus = HistoryEditSaveStatus.Message(HistoryEditSaveStatus.Describe(
            summary != "", EditTranscript, notes != ""));
        UpdateTranscribeAvailability();
        FlashNoticeBump();
        // Edit modes are left only after the save and the status update have run.
        EditSummary = false; EditTranscript = false; EditNotes = false;
    }

    [RelayCommand]
    private void MoveProjectUp()
    {
        // Works only when the sidebar selection is a project row; for any other row it does
        // nothing.
        if(SidebarSelection?.Project is not { } p) return;
        SaveSelectionEdits();               // don't lose unsaved edits to the swap
        // -1 moves the project one place up; MoveProjectDown passes +1.
        _catalog.MoveProject(p.Name, -1);
        // Reloads while keeping the selected recording's path and the moved project, so the
        // selection stays where it was.
        Reload(LibraryPath.Of(Selected), project: p.Name);
    }

    [RelayCommand]
    private void MoveProjectDown()
    {
        if(SidebarSelection?.Project is not { } p) return;
        SaveSelectionEdits();
        _catalog.MoveProject(p.Name, 1);
        Reload(LibraryPath.Of(Selected), project: p.Name);
    }

    /// <summary>Prompts for a new project name, independent of any recording selection.</summary>
    [RelayCommand]
    public void CreateProject()
    {
        // The dialog calls the first lambda to create the project and the second to validate
        // input; blank names get an error message, and null accepts the input.
        _ = AsyncDialog.ShowInputAsync(
            Localization.T("New project", "项目"),
            Localization.T("Project name", "项目名称"),
            s => _catalog.CreateProject(s!.Trim()),
            s => string.IsNullOrWhiteSpace(s) ? Localization.T("Enter a name", "请输入名称") : null
           ).ContinueWith(t => Dispatcher.UIThread.Post(() =>
            {
                // The continuation may run off the UI thread, so the reload is posted, and it
                // happens only when the dialog completed successfully with a result.
                if (t.IsCompletedSuccessfully && t.Result is { } result)
                    Reload(keep: result.AudioPath);
            }));
    }

    [RelayCommand]
    private void RenameProject()
    {
        if(SidebarSelection?.Project is not { } p) return;
        // Unlike CreateProject, the reload is posted whatever the dialog's outcome, including
        // cancel or failure.
        _ = AsyncDialog.ShowInputAsync(
            Localization.T("Rename project", "重命名项目"),
            Localization.T("Project name", "项目名称"),
            s => _catalog.RenameProject(p.Name, s!.Trim()),
            s => string.IsNullOrWhiteSpace(s) ? Localization.T("Enter a name", "请输入名称") : null
        ).ContinueWith(t => Dispatcher.UIThread.Post(() => Reload(LibraryPath.Of(Selected))));
    }

    [RelayCommand]
    private async Task RemoveProject()
    {
        if(SidebarSelection?.Project is not { } p) return;
        SaveSelectionEdits();               // don't lose unsaved edits in the survivors
        // Playback stops before the project is removed because the selected recording may belong
        // to it.
        StopPlayback();
        await _catalog.RemoveProjectAsync(p.Name, LibraryPath.Of(Selected));
        Reload();
    }

    [RelayCommand]
    private async Task ArchiveByMonth(string? c)
    {
        // The argument is either a month from this list or one of the commands "_pick", "_export",
        // "_clean" or "_split". With no recent months every command but import and export returns
        // here.
        var months = _catalog.RecentMonths(LibraryPath.Of(Selected));
        // With no months, only "_pick" and "_export" continue; "_clean", "_split" and any month
        // report "No archives." and return.
        if(months.Count==0 && c is not ("_pick" or "_export")){ JobStatus = Localization.T("No archives.","没有归档。"); return; }
        // Import saves edits, stops playback, installs the picked file and reloads; a cancelled
        // picker, returning null or an empty path, changes nothing.
        if(c=="_pick"){ var p = await _platform.PickCatalogAsync(); if(!string.IsNullOrEmpty(p)){ SaveSelectionEdits(); StopPlayback(); _catalog.Install(p); Reload(); JobStatus = Localization.T("Catalog imported.","目录已导入。"); } return; }
        if(c=="_export"){
            var path = await _platform.SaveCatalogAsync("veldalio-local-catalog.json");
            if(string.IsNullOrEmpty(path)) return;
            // Save pending edits first so the export carries them.
            if(!_catalog.IsPristine) SaveSelectionEdits();
            // ExportAsync returns the path it actually wrote, and that path is shown in the
            // status; a failure is reported instead of thrown.
            try{ var saved = await _catalog.ExportAsync(path); JobStatus = Localization.Tf("Catalog exported to {0}","目录已导出到 {0}",saved); }
            catch(Exception ex){ JobStatus = string.Format(Localization.T("Catalog export failed: {0}","目录导出失败：{0}"), ex.Message); }
            return;
        }
        // Cleaning runs only after the user confirms. The command returns at once, and because the
        // continuation runs off the UI thread, its status is posted back.
        if(c=="_clean"){ _ = AsyncDialog.ConfirmAsync(Localization.T("Delete old catalogs","删除旧目录"), Localization.T("Remove every archived catalog and start a new one? The current one is kept.","删除所有旧归档目录，并开始新的目录。当前目录会保留。")).ContinueWith(async t => {
            if (t.IsCompletedSuccessfully && t.Result) { var n = await _catalog.CleanOldCatalogsAsync(LibraryPath.Of(Selected), _storage.Root); Dispatcher.UIThread.Post(() => JobStatus = n>0?Localization.Tf("Removed {0} old catalogs.","已删除 {0} 个旧目录。",n):Localization.T("Nothing to remove.","没有可删除的内容。")); }
        }); return; }
        if(c=="_split"){
            // n is the number of parts produced; 0 shows "Nothing to split.".
            var n = await _catalog.SplitLargestAsync(LibraryPath.Of(Selected));
            SaveSelectionEdits();
            Reload();
            JobStatus = n>0?Localization.Tf("Split into {0} parts — back up each part now.","已分割为 {0} 部分 — 请立即备份每个分割文件。",n):Localization.T("Nothing to split.","没有可分割的内容。");
            return;
        }
        if(!months.Contains(c!)) return;   // unknown month — nothing to archive
        SaveSelectionEdits();
        StopPlayback();
        // Archives are written beside the storage root, in its parent folder, or into the root
        // itself when it has no parent.
        var folder = Path.GetDirectoryName(_storage.Root) ?? _storage.Root;
        var index = await _catalog.MoveMonthAsync(c!, folder, LibraryPath.Of(Selected));
        Reload();
        // The count comes from the returned index and falls back to 0 when that index is null.
        JobStatus = Localization.Tf("Removed {0} meetings from the catalog; their recordings stay on disk.","已从目录移除 {0} 个会议；其录音仍保留在磁盘上。",index?.Removed??0);
    }

    /// <summary>
    /// Only "minutes" selects tab 0; any other value, including null, selects the transcript.
    /// </summary>
    [RelayCommand] private void ShowDetailTab(string? tab) => DetailTab = tab == "minutes" ? 0 : 1;

    [RelayCommand]
    private void ReleaseChatScope() => ReleaseHistoryChatScope();

    private void HistoryChatRequested(string text, bool translate)
    {
        if (string.IsNullOrWhiteSpace(text) || Selected is null) return;
        // When the chat is scoped to a different entry than the active one, that scope is released
        // before the message is sent.
        if (!string.IsNullOrEmpty(ChatScopeEntryId) && ChatScopeEntryId != ActiveHistorySpeakerEntryId)
            ReleaseHistoryChatScope();
        SendHistoryChat(new HistoryAiChatDock.HistoryChatMessage(text, translate, ""));
    }

    private void HistoryChatLoopRequested(string text)
        => HistoryChatEnabled = false;

    private async Task TranslateSummaryAsync(TranscriptEntry entry, TranscriptSegment segment)
    {
        try
        {
            // A null result means no usable LLM was available, so the user is pointed to the Post
            // processing setting.
            var translated = await HistoryTranslate.TranslateSummaryAsync(
                segment.Text, entry.Model, entry.Language, localizeReplies: true);
            if (translated is null)
            {
                JobStatus = Localization.T(
                    "Translation failed. Enable an LLM configured for Auto (for example DeepSeek) under Post processing, then retry.",
                    "翻译失败。请在「后处理」里启用一个设为自动（例如 DeepSeek）的大模型后重试。");
                return;
            }

            // Status updates after the awaits are posted to the UI dispatcher.
            Dispatcher.UIThread.Post(() => JobStatus = Localization.T("Reviewing translation…", "正在复核译文…"));
            translated = await HistoryTranslate.ReviewTranslatedSummaryAsync(
                segment.Text, translated, Localization.Language);
            // After review, any leading title is stripped; a result that is then blank counts as a
            // failed translation.
            translated = SummaryContent.WithoutLeadingTitle(translated);
            if (string.IsNullOrWhiteSpace(translated))
            {
                JobStatus = Localization.T("Translation failed.", "翻译失败。");
                return;
            }

            var md = SummaryMarkdown.ForSave(translated);
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // The new summary version is attached to the entry's recording, but
                    // CloudSummary changes only if that recording is still selected, so a
                    // selection changed mid-translation is left alone.
                    HistoryTranslate.AttachCloudSummary(entry.AudioPath, md, segment, entry.Model, entry.Language);
                    if (Selected is not null && SamePath(Selected.AudioPath, entry.AudioPath))
                        CloudSummary = md;
                    _summaryTab = 1;
                    HistoryChatLog.Add(new HistoryAiChatDock.HistoryChatMessage(
                        Localization.T(
                            "Summary translated to " + HistoryTranslate.LanguageName(segment.Language),
                            "摘要已翻译为 " + HistoryTranslate.LanguageName(segment.Language)),
                        Annotation: entry.Language));
                    JobStatus = Localization.T(
                        "Translation saved as a new Cloud summary version for " + HistoryTranslate.LanguageName(segment.Language) + ".",
                        "已保存为新的云端摘要版本（" + HistoryTranslate.LanguageName(segment.Language) + "）。");
                    EnsureChatShown(this);
                }
                catch (Exception ex)
                {
                    JobStatus = Localization.T("Translation failed: ", "翻译失败：") + ex.Message;
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as "Cancelled." instead of as a failure.
            Dispatcher.UIThread.Post(() => JobStatus = Localization.T("Cancelled.", "已取消。"));
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() => JobStatus = Localization.T("Translation failed: ", "翻译失败：") + ex.Message);
        }
    }

    /// <summary>
    /// Starts a fresh history conversation without archiving the previous one.
    /// </summary>
    [RelayCommand] private void NewHistoryConversation() => StartHistoryConversation(archivePrevious: false);
}
