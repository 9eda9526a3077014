/*
 * Holds the observable state of the library window and the change handlers that tie it together:
 * chat reloads, the sidebar tree, folder filter and colour, sort order, saved conversations, the
 * selected recording's detail, playback and job flags. Two flags break feedback loops:
 * _syncingSidebar keeps SidebarSelection and Selected from echoing each other, and
 * _loadingFolderColor keeps a loaded colour from being saved again. _chatsGeneration drops chat
 * loads that a newer load has overtaken, and _refreshKeepPath lets a refresh that lands on the
 * same recording skip most of the reload. Many handlers only raise change notices for computed
 * properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallavel.Application;
using Dallavel.App.Platform;

namespace Dallavel.App.ViewModels;

// The members that HistoryViewModel.6.cs, .7.cs and .8.cs add to the class. Those three files also repeat
// fields and members of the other pieces (and .8 holds a second design), so they stay out of the build.
public partial class HistoryViewModel
{
    // ---- from HistoryViewModel.6.cs ----
    /// <summary>
    /// Loads saved chats off the UI thread and applies them on it, only when they differ.
    /// </summary>
    void ReloadConversations()
    {
        // Nothing loads without a chat service or while an answer is running, because replacing
        // the list mid-answer would pull the conversation out from under it.
        if (_chat is null || Asking)
        {
            return;
        }
        // Each call takes a new number, and the posted result is applied only if no later call has
        // started. Example: calls 1 and 2 overlap and call 1 finishes last; its result carries 1
        // while _chatsGeneration is 2, so it is dropped.
        int generation = ++_chatsGeneration;
        // Captured so the background load uses the service that existed when the call was made.
        var service = _chat;
        // Loading runs on the thread pool, and the continuation posts the result back to the UI
        // thread, where the collections can be touched.
        Task.Run(() =>
        {
            try
            {
                return service.LoadAll();
            }
            catch (Exception)
            {
                // Null tells the continuation the load failed, and the current list is kept.
                return null;
            }
        }).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            // Asking is checked again because an answer may have started while the load ran.
            if (generation != _chatsGeneration || Asking)
            {
                return; // superseded by a newer reload, or mid-Ask.
            }
            // The background lambda returns the list or null, so Result gives one of those two
            // here.
            var loaded = task.Result;
            if (loaded is null)
            {
                return; // load failed
            }
            // Counts as unchanged only when the order, each Id, each UpdatedAt and each message
            // count all match. A reordered list or a chat with one more message is a change.
            if (loaded.Count == Conversations.Count
                && loaded.Zip(Conversations).All(pair => pair.First.Id == pair.Second.Id
                    && pair.First.UpdatedAt == pair.Second.UpdatedAt
                    && pair.First.Messages.Count == pair.Second.Messages.Count))
            {
                return; // nothing changed; leave the list and its selection alone.
            }
            // The current id is taken before Reset, because Reset replaces the items it points to.
            var keep = Conversation?.Id;
            Conversations.Reset(loaded);
            // Reselects the same chat by id; if it is gone, the first chat is chosen, and an empty
            // list gives null. Setting Conversation reloads Messages through
            // OnConversationChanged.
            Conversation = Conversations.FirstOrDefault(c => keep is not null && c.Id == keep) ?? Conversations.FirstOrDefault();
            NotifyChatHistory();
        }), TaskScheduler.Default);
    }

    [ObservableProperty]
    string? _sidebarEmptyMessage;

    /// <summary>True while the model is answering.</summary>
    [ObservableProperty]
    bool _asking;

    /// <summary>Progress/notice text, empty when idle.</summary>
    [ObservableProperty]
    string? _chatStatus = "";

    [ObservableProperty]
    int _rewriteIndex;

    // ---- from HistoryViewModel.7.cs ----
    [ObservableProperty] private string _cloudSummary = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _detailStatus = "";

    [ObservableProperty] private string _jobStatus = "";
    [ObservableProperty] private bool _jobRunning;

    // Audio player state
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private int _mixMode;
    [ObservableProperty] private bool _playerLoading;
    [ObservableProperty] private bool _translateToEnglish;
    [ObservableProperty] private int _forcedLanguageIndex;

    // Analysis state
    [ObservableProperty] private bool _analyzing;
    [ObservableProperty] private string _localSummary = "";

    // Playback length and position, in seconds, of the selected recording.
    [ObservableProperty] private double _durationSeconds;
    [ObservableProperty] private double _playbackSeconds;
    [ObservableProperty] private bool _sourceIsCloud;
    [ObservableProperty] private string _jobElapsed = "";
    [ObservableProperty] private string _jobError = "";    // a failed job's reason

    [ObservableProperty] private int _detailTab;

    // Find in transcript.
    [ObservableProperty] private bool _showFind;

    partial void OnActionQueryChanged(string value) => RebuildActionRows();
    [ObservableProperty] private int _actionGrouping;
    /// <summary>
    /// The grouping is saved first, then the dependent property is raised and the rows are rebuilt.
    /// </summary>
    partial void OnActionGroupingChanged(int value) { PersistActionOptions(); OnPropertyChanged(nameof(ShowCompletedOption)); RebuildActionRows(); }
    partial void OnOverdueDaysChanged(int value) { PersistActionOptions(); RebuildActionRows(); }
    [ObservableProperty] private bool _showCompleted;
    partial void OnShowCompletedChanged(bool value) => RebuildActionRows();
    [ObservableProperty] private bool _completedExpanded;
    partial void OnCompletedExpandedChanged(bool value) => RebuildActionRows();

    [ObservableProperty] private int _librarySectionIndex;
    /// <summary>
    /// Section 0 is the recording list, 1 reloads chats and 2 refreshes actions; every section
    /// other than 0 pauses playback.
    /// </summary>
    partial void OnLibrarySectionIndexChanged(int value)
    {
        NotifyNavigation();
        if (value != 0) PausePlayback(); // any view but the recording list pauses
        if (value == 1) ReloadConversations();
        if (value == 2) RefreshActionsInBackground();
    }
    [ObservableProperty] private bool _showInlineChat;
    partial void OnShowInlineChatChanged(bool value) => NotifyNavigation();
    [ObservableProperty] private bool _analysisInline;
    [ObservableProperty] private bool _editTranscript;
    partial void OnEditTranscriptChanged(bool value) => OnPropertyChanged(nameof(ShowTranscriptReadOnly));
    [ObservableProperty] private bool _editNotes;
    partial void OnEditNotesChanged(bool value) => OnPropertyChanged(nameof(ShowNotes));

    partial void OnChatSearchTextChanged(string value) => NotifyChatHistory();
    [ObservableProperty] private LibraryTreeRow? _sidebarSelection;
    private bool _syncingSidebar;    // guards the OnSidebarSelectionChanged ⇄ Selected two-way echo
    partial void OnSidebarSelectionChanged(LibraryTreeRow? value)
    {
        // Ignores the echo of its own writes, and also folder rows, which carry no recording.
        if (_syncingSidebar || value is not { IsRecording: true, Recording: { } rec }) return;
        // Leaving a dirty recording? Save first; if the edits stay unsaved, restore the current
        // recording's highlight.
        if (_detailDirty && Selected is not null && rec.AudioPath != Selected.AudioPath)
        {
            // SaveEdits can leave the detail dirty; in that case the sidebar highlight goes back
            // to the current recording and the selection stays where it is.
            SaveEdits();
            if (_detailDirty)
            {
                _syncingSidebar = true;
                // Rows are cached under "record:" plus the audio path; a missing entry gives null
                // and clears the highlight.
                try { SidebarSelection = _sidebarCache.GetValueOrDefault("record:" + Selected.AudioPath); }
                finally { _syncingSidebar = false; }
                return;
            }
        }
        _syncingSidebar = true;
        // Reusing the same instance for the same path leaves the generated setter with nothing to
        // change, so the detail is not reloaded.
        try { Selected = Selected?.AudioPath == rec.AudioPath ? Selected : rec; }
        finally { _syncingSidebar = false; }
    }

    [ObservableProperty] private FolderOption? _folderOption; // drives FolderFilter

    partial void OnFolderOptionChanged(FolderOption? value)
    {
        // A null option leaves the filter as it was.
        if (value is not null) FolderFilter = value.Key;
    }
    [ObservableProperty] private int _projectColorIndex;      // 0 = none, n = FolderService.Palette[n - 1]
    private bool _loadingFolderColor; // loading the picked folder's color must never write itself back
    partial void OnProjectColorIndexChanged(int value)
    {
        // Skipped while a stored colour is being loaded, and when no folder is filtered.
        if (_loadingFolderColor || FilteredProject is not { } folder) return;
        try
        {
            // Index n stores Palette[n - 1]; 0 or any index past the palette stores null. Example:
            // 3 stores Palette[2].
            _folders.SetColor(folder, value > 0 && value <= FolderService.Palette.Length ? FolderService.Palette[value - 1] : null);
            _library.Poke();
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    [ObservableProperty] private int _sortIndex;                              // 0 修改时间 / 1 录制日期 / 2 时长 — global sort

    partial void OnSortIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SortLabel));
        // The chosen sort is saved to settings before the list is rebuilt.
        AppSettings settings = _settingsStore.Load();
        settings.RecordingSort = value;
        _settingsStore.Save(settings);
        // Any duration load still running is cancelled. Sorting by duration (2) loads durations
        // first, and the other sorts refresh the list straight away.
        _durationCts?.Cancel();
        if (value == 2) LoadDurations();
        else RefreshList();
    }

    [ObservableProperty] private bool _chatPinned;   // 保持
    partial void OnChatPinnedChanged(bool value) => OnPropertyChanged(nameof(ChatScopeLabel));

    partial void OnFolderFilterChanged(string value)
    {
        RefreshList();
        // Mark the folder node matching the applied filter.
        OnPropertyChanged(nameof(IsProject));
        foreach (LibraryTreeRow node in SidebarRows) if (node.IsFolder) node.IsChosen = node.FolderKey == value;
        // Keep the folder picker in step with the filter.
        if (FolderOption?.Key != value) FolderOption = FolderOptions.FirstOrDefault(f => f.Key == value);
        // Load the picked folder's stored color (none = 0) without writing it back.
        _loadingFolderColor = true;
        try
        {
            string? picked = FilteredProject;
            var color = picked is null ? null : _folders.Load().FolderColors.GetValueOrDefault(picked);
            // A colour not found in the palette gives IndexOf -1, plus 1 is 0, meaning none.
            // Example: a colour at palette index 4 gives 5.
            ProjectColorIndex = color is null ? 0 : Array.IndexOf(FolderService.Palette, color) + 1;
        } catch (Exception) { ProjectColorIndex = 0; }
        finally { _loadingFolderColor = false; }
    }

    [ObservableProperty] private LibraryItem? _recordingContextTarget;
    partial void OnRecordingTitleChanged(string value) { MarkDetailDirty(); OnPropertyChanged(nameof(RibbonTitle)); }

    partial void OnSpeakerNamesTextChanged(string value) => MarkDetailDirty();

    [ObservableProperty] private int _chatScopeIndex;
    partial void OnChatScopeIndexChanged(int value)
    {
        ChatPinned = false; // 切换范围 unpins
        OnPropertyChanged(nameof(ShowChatChecks));
        OnPropertyChanged(nameof(ChatScopeLabel));
    }

    // Loads a saved conversation into the thread and mirrors its scope radio.
    [ObservableProperty] private MeetingConversation? _conversation;
    partial void OnConversationChanged(MeetingConversation? value)
    {
        Messages.Clear();
        if (value is null)
        {
            ConversationTitle = "";
            ChatPinned = false;
            return;
        }
        foreach (var message in value.Messages) Messages.Add(message);
        // Unknown or missing scope values give 0. Setting the index runs OnChatScopeIndexChanged,
        // which unpins, so the pin is restored only after this line.
        ChatScopeIndex = value.Scope switch
        {
            "全部" => 2,
            "项目" or "文件夹" => 1,
            "选中" => 3,
            _ => 0
        };
        ConversationTitle = value.Title;
        ChatPinned = value.Messages.Count > 0; // restores the pin state
        if (ChatScopeIndex == 3) // restore the saved selection onto the recordings that still exist
        {
            _chatSelectedPaths.Clear();
            foreach (var item in _allItems)
            {
                // Matches by file name only, so recordings in different folders that share a file
                // name are all selected; recordings not in the saved list are cleared.
                item.ChatSelected = value.SelectedRecordingNames.Contains(Path.GetFileName(item.AudioPath));
                if (item.ChatSelected) _chatSelectedPaths.Add(item.AudioPath);
            }
            OnPropertyChanged(nameof(ChatSelectedCount));
            OnPropertyChanged(nameof(ChatScopeLabel));
        }
    }

    [ObservableProperty] private string? _rewriteResult;
    partial void OnRewriteResultChanged(string? value) => NotifySummaryLayout();
    [ObservableProperty] private bool _editSummary;
    partial void OnEditSummaryChanged(bool value) => NotifySummaryLayout();

    // ---- from HistoryViewModel.8.cs ----
    [ObservableProperty] private LibraryItem? _selected;
    public bool HasSourceBadge => SourceBadge.Length > 0;

    /// <summary>Moves the scrubber and its readout to an external seek position.</summary>
    public void SettlePlayhead(double seconds)
    {
        // NaN, infinite and negative positions are ignored. A known duration caps the position.
        // Example: duration 90 and a seek to 120 gives 90.
        if (!double.IsFinite(seconds) || seconds < 0) return;
        if (DurationSeconds > 0) seconds = Math.Min(seconds, DurationSeconds);
        PlaybackSeconds = seconds;
        // Set here because OnPlaybackSecondsChanged updates the readout only while scrubbing.
        PositionText = FormatPosition(TimeSpan.FromSeconds(seconds));
    }

    partial void OnSelectedChanged(LibraryItem? value)
    {
        if (value is not null) _leaveUnselected = false;

        if (!_syncingSidebar && value is not null)
        {
            // When the selection comes from outside the sidebar, the folders above it are
            // expanded. The tree is saved and rebuilt only if that changed anything and no refresh
            // is running.
            if (ExpandTo(value) && _refreshKeepPath is null)
            {
                PersistExpandedFolders();
                RebuildSidebar();
            }
            _syncingSidebar = true;
            try
            {
                // Null when the tree has no row for this path.
                SidebarSelection = SidebarRows.FirstOrDefault(r => r.IsRecording && r.Recording?.AudioPath == value.AudioPath);
            }
            finally { _syncingSidebar = false; }
            // Scrolling to the row happens only for a real selection change, not during a refresh.
            if (_refreshKeepPath is null && SidebarSelection is { } row)
                RevealRecordingRequested?.Invoke(row);
        }

        // A refresh landing on the same, unchanged recording only needs the header redrawn.
        if (_refreshKeepPath is not null && value is not null
            && SamePath(value.AudioPath, _refreshKeepPath) && SamePath(value.AudioPath, _detailPath)
            && _detailStamp == StampOf(value.AudioPath)
            && _detailState == value.SidecarState)
        {
            RefreshRibbonHeader();
            return;
        }

        OnPropertyChanged(nameof(HasRecording));
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(HasTranscript));
        OnPropertyChanged(nameof(CanAnalyze));
        OnPropertyChanged(nameof(ShowDetailStatus));
        OnPropertyChanged(nameof(SummaryPlaceholderTitle));
        OnPropertyChanged(nameof(SummaryPlaceholderHint));
        // Edit modes and the rewrite are cleared, and the overwrite confirmations are reset, so
        // the next recording asks again.
        EditSummary = false; EditTranscript = false; EditNotes = false;
        RewriteResult = null;
        _confirmedOverwrite = false;
        _confirmedNotesOverwrite = false;
        LoadDetail(value);
        // During a refresh that keeps the same recording, or ends with none, the job state is left
        // as it is.
        if (_refreshKeepPath is not null && (value is null || SamePath(value.AudioPath, _refreshKeepPath))) return;
        ApplyJob(value is null ? null : _queue.JobFor(value.AudioPath), true);
        RefreshJobForSelection();
    }

    partial void OnSearchTextChanged(string value) => RefreshList(true);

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
        // If the mix cannot be applied, the error is shown and IsPlaying is taken from the
        // player's actual state.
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
        // The index is clamped to 0–4 before the lookup, so for example 7 reads entry 4.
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
        // Outside scrubbing, the readout is set elsewhere, for example by SettlePlayhead.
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
        RebuildDocumentRows();
    }

    partial void OnShowFindChanged(bool value)
    {
        if (value)
        {
            // Opening find switches to the transcript tab (1) only when there is a transcript;
            // closing it clears the found mark.
            if (HasTranscript) DetailTab = 1;
        }
        else
        {
            MarkFound(null);
        }
    }

    partial void OnFindTextChanged(string value)
    {
        // New text clears the last hit, so the next search starts from the beginning, and the view
        // is asked to restart its search.
        _findPosition = null;
        OnPropertyChanged(nameof(FindStatus));
        FindRestartRequested?.Invoke();
    }
}
