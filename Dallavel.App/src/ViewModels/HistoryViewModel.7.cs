/*
 * Holds the observable state of the recording library screen: search and detail fields, player,
 * job and analysis status, find, the action list, the sidebar, the folder filter and color, the
 * sort, and the chat scope. Most fields are source-generated properties whose partial change hooks
 * pass each edit on to list rebuilds, settings persistence or navigation notifications. Two flags
 * stop feedback loops. `_syncingSidebar` keeps the sidebar and `Selected` from echoing each other.
 * `_loadingFolderColor` keeps a folder color that is only being displayed from being written back
 * to the folder store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.Application;
using Dallavel.Core;

namespace Dallavel.App.ViewModels;

public partial class HistoryViewModel : ObservableObject, IDisposable, ITranscribePanelHost, IAnalysisPanelHost
{
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _cloudSummary = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _detailStatus = "";

    [ObservableProperty] private string _jobStatus = "";
    [ObservableProperty] private bool _jobRunning;

    // Audio player state
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private string _positionText = "0:00";
    [ObservableProperty] private int _mixMode;
    [ObservableProperty] private bool _followPlayback = true;       // follow the playing sentence
    [ObservableProperty] private bool _playerLoading;
    [ObservableProperty] private int _playbackRateIndex;
    [ObservableProperty] private bool _translateToEnglish;
    [ObservableProperty] private int _forcedLanguageIndex;

    // Analysis state
    [ObservableProperty] private bool _analyzing;
    [ObservableProperty] private string _localSummary = "";

    // Playback length and position, in seconds, of the selected recording.
    [ObservableProperty] private double _durationSeconds;
    [ObservableProperty] private double _playbackSeconds;
    [ObservableProperty] private string _sourceBadge = "";
    [ObservableProperty] private bool _sourceIsCloud;
    [ObservableProperty] private string _jobElapsed = "";
    [ObservableProperty] private string _jobError = "";    // a failed job's reason

    [ObservableProperty] private int _detailTab;

    // Find in transcript.
    [ObservableProperty] private bool _showFind;
    [ObservableProperty] private string _findText = "";

    [ObservableProperty] private string _actionQuery = "";
    /// <summary>
    /// The query only rebuilds the action rows and is not persisted, unlike the grouping and
    /// overdue-day options below.
    /// </summary>
    partial void OnActionQueryChanged(string value) => RebuildActionRows();
    [ObservableProperty] private int _actionGrouping;
    /// <summary>
    /// Grouping is saved through PersistActionOptions and re-raises ShowCompletedOption before the
    /// rows are rebuilt, so bindings on that computed property re-read it.
    /// </summary>
    partial void OnActionGroupingChanged(int value) { PersistActionOptions(); OnPropertyChanged(nameof(ShowCompletedOption)); RebuildActionRows(); }
    [ObservableProperty] private int _overdueDays = 3;
    partial void OnOverdueDaysChanged(int value) { PersistActionOptions(); RebuildActionRows(); }
    [ObservableProperty] private bool _showCompleted;
    partial void OnShowCompletedChanged(bool value) => RebuildActionRows();
    [ObservableProperty] private bool _completedExpanded;
    partial void OnCompletedExpandedChanged(bool value) => RebuildActionRows();

    [ObservableProperty] private int _librarySectionIndex;
    /// <summary>
    /// Any section other than 0 pauses playback first. Section 1 then reloads conversations and
    /// section 2 refreshes actions in the background; other values only pause and notify.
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

    [ObservableProperty] private string _chatSearchText = "";
    partial void OnChatSearchTextChanged(string value) => NotifyChatHistory();
    [ObservableProperty] private LibraryTreeRow? _sidebarSelection;
    private bool _syncingSidebar;    // guards the OnSidebarSelectionChanged ⇄ Selected two-way echo
    private readonly Dictionary<string, LibraryTreeRow> _sidebarCache = new();
    partial void OnSidebarSelectionChanged(LibraryTreeRow? value)
    {
        // This ignores its own echoes while a sync is in progress, and it ignores any row that is
        // not a recording carrying a Recording object, such as folder nodes.
        if (_syncingSidebar || value is not { IsRecording: true, Recording: { } rec }) return;
        // Leaving a dirty recording? Save first; if the edits stay unsaved, restore the current
        // recording's highlight.
        if (_detailDirty && Selected is not null && rec.AudioPath != Selected.AudioPath)
        {
            SaveEdits();
            // If saving failed to clear the dirty flag, the switch is refused. The highlight goes
            // back to the cached row keyed "record:" plus the current path, with the flag set so
            // this assignment does not re-enter the hook.
            if (_detailDirty)
            {
                _syncingSidebar = true;
                try { SidebarSelection = _sidebarCache.GetValueOrDefault("record:" + Selected.AudioPath); }
                finally { _syncingSidebar = false; }
                return;
            }
        }
        _syncingSidebar = true;
        // When the clicked row has the same audio path, the existing Selected instance is kept
        // rather than replaced by the row's object.
        try { Selected = Selected?.AudioPath == rec.AudioPath ? Selected : rec; }
        finally { _syncingSidebar = false; }
    }

    [ObservableProperty] private FolderOption? _folderOption; // drives FolderFilter

    partial void OnFolderOptionChanged(FolderOption? value)
    {
        // A null option leaves the current filter as it is rather than clearing it.
        if (value is not null) FolderFilter = value.Key;
    }
    [ObservableProperty] private int _projectColorIndex;      // 0 = none, n = FolderService.Palette[n - 1]
    private bool _loadingFolderColor; // loading the picked folder's color must never write itself back
    partial void OnProjectColorIndexChanged(int value)
    {
        // This returns without writing while a folder's stored color is only being loaded, or
        // while no project folder is filtered.
        if (_loadingFolderColor || FilteredProject is not { } folder) return;
        try
        {
            // Index n maps to Palette[n - 1], so index 2 stores Palette[1]. Index 0 or any
            // out-of-range index stores null, which clears the color. Failures are shown in
            // JobStatus instead of being thrown.
            _folders.SetColor(folder, value > 0 && value <= FolderService.Palette.Length ? FolderService.Palette[value - 1] : null);
            _library.Poke();
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    [ObservableProperty] private int _sortIndex;                              // 0 修改时间 / 1 录制日期 / 2 时长 — global sort

    partial void OnSortIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SortLabel));
        // The chosen sort is written to the settings file on every change, loading it fresh and
        // saving it back.
        AppSettings settings = _settingsStore.Load();
        settings.RecordingSort = value;
        _settingsStore.Save(settings);
        // Any pending duration load is cancelled first. Sorting by duration (2) loads durations,
        // while other sorts just refresh the list.
        _durationCts?.Cancel();
        if (value == 2) LoadDurations();
        else RefreshList();
    }

    [ObservableProperty] private bool _chatPinned;   // 保持
    partial void OnChatPinnedChanged(bool value) => OnPropertyChanged(nameof(ChatScopeLabel));
    [ObservableProperty] private string? _folderFilter;       // null = all

    partial void OnFolderFilterChanged(string? value)
    {
        // Multi-selection is kept across folder filter changes.
        RefreshList(resetMultiSelect: false);
        // Mark the folder node matching the applied filter.
        OnPropertyChanged(nameof(IsProject));
        // Only folder nodes are touched, and exactly those whose key equals the new filter are
        // marked chosen; a null filter matches folders with a null key.
        foreach (LibraryTreeRow node in SidebarRows) if (node.IsFolder) node.IsChosen = node.FolderKey == value;
        // Keep the folder picker in step with the filter.
        if (FolderOption?.Key != value) FolderOption = FolderOptions.FirstOrDefault(f => f.Key == value);
        // Load the picked folder's stored color (none = 0) without writing it back.
        _loadingFolderColor = true;
        try
        {
            string? picked = FilteredProject;
            var color = picked is null ? null : _folders.Load().FolderColors.GetValueOrDefault(picked);
            // Array.IndexOf returns -1 for a stored color missing from the palette, and adding 1
            // turns that into 0, the same as no color. Palette[0] gives index 1.
            ProjectColorIndex = color is null ? 0 : Array.IndexOf(FolderService.Palette, color) + 1;
        } catch (Exception) { ProjectColorIndex = 0; }
        finally { _loadingFolderColor = false; }
    }

    [ObservableProperty] private LibraryItem? _recordingContextTarget;
    [ObservableProperty] private string _recordingTitle = "";
    /// <summary>
    /// Editing the title marks the detail as unsaved and refreshes the ribbon's title.
    /// </summary>
    partial void OnRecordingTitleChanged(string value) { MarkDetailDirty(); OnPropertyChanged(nameof(RibbonTitle)); }

    [ObservableProperty] private string _speakerNamesText = "";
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
        // The thread is emptied before loading. A null conversation also clears the title and
        // unpins.
        Messages.Clear();
        if (value is null)
        {
            ConversationTitle = "";
            ChatPinned = false;
            return;
        }
        foreach (var message in value.Messages) Messages.Add(message);
        // Stored scope names map to radio indexes: "全部" to 2, "项目" or "文件夹" to 1, "选中" to 3, and
        // any other name to 0.
        ChatScopeIndex = value.Scope switch
        {
            "全部" => 2,
            "项目" or "文件夹" => 1,
            "选中" => 3,
            _ => 0
        };
        ConversationTitle = value.Title;
        // Only a conversation that already has messages comes back pinned.
        ChatPinned = value.Messages.Count > 0; // restores the pin state
        if (ChatScopeIndex == 3) // restore the saved selection onto the recordings that still exist
        {
            // Saved selections are matched by file name only. A renamed recording is no longer
            // matched, and every item sharing a saved file name is checked.
            _chatSelectedPaths.Clear();
            foreach (var item in _allItems)
            {
                item.ChatSelected = value.SelectedRecordingNames.Contains(Path.GetFileName(item.AudioPath));
                if (item.ChatSelected) _chatSelectedPaths.Add(item.AudioPath);
            }
            OnPropertyChanged(nameof(ChatSelectedCount));
            OnPropertyChanged(nameof(ChatScopeLabel));
        }
    }

    [ObservableProperty] private string? _rewriteResult;
    /// <summary>
    /// Both the rewrite result and the summary edit mode go through NotifySummaryLayout, so the
    /// summary layout re-reads both states.
    /// </summary>
    partial void OnRewriteResultChanged(string? value) => NotifySummaryLayout();
    [ObservableProperty] private bool _editSummary;
    partial void OnEditSummaryChanged(bool value) => NotifySummaryLayout();
}
