/*
 * Loads, shows and edits the recordings library in the history workspace. Library snapshots arrive
 * from an initial scan in the constructor and from `LibraryChanged` events posted to the UI
 * thread. `ApplySnapshot` replaces the item list, restores per-item chat ticks and cached
 * durations, and rebuilds the folder lists. It then calls `RefreshList`, which filters, sorts,
 * keeps the selection and rebuilds the sidebar, and starts `LoadDurations` to probe missing
 * durations in the background. Selecting a recording runs `LoadDetail` and `LoadPlayerAsync`.
 * `SaveEdits` checks `AssertEditable` first, then writes every edit in a single transcript
 * mutation and calls `_library.Poke`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Cloud;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.App.ViewModels;

/// <summary>
/// The history workspace: a sidebar of recordings with search, a detail pane, and
/// editing, import and re-transcription of recordings.
/// </summary>
public partial class HistoryViewModel : ObservableObject, IDisposable, ITranscribePanelHost, IAnalysisPanelHost
{
    /// <summary>
    /// Every item from the last applied snapshot, before search or folder filtering; `Items` holds
    /// only the filtered and sorted subset.
    /// </summary>
    private List<LibraryItem> _allItems = new();

    public BulkCollection<ActionListRow> ActionRows { get; } = new();

    private IReadOnlyList<MeetingAction> _actionItems = Array.Empty<MeetingAction>();
    private string[] _actionSearch = Array.Empty<string>();

    [ObservableProperty]
    private string _actionQuery = "";

    [ObservableProperty]
    private int _overdueDays = 7;

    /// <summary>
    /// Audio paths ticked for chat, compared case-insensitively, so the ticks carry over when a new
    /// snapshot replaces `_allItems`.
    /// </summary>
    private readonly HashSet<string> _chatSelectedPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Probed durations keyed by path; an entry is reused only while the file's byte count and
    /// last-write UTC time both still match.
    /// </summary>
    private readonly Dictionary<string, (long Bytes, DateTime Modified, double Seconds)> _durations = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<ImportJob> ImportJobs { get; } = new();

    public ObservableCollection<FolderOption> FolderOptions { get; } = new();

    /// <summary>Sidebar rows currently visible.</summary>
    public BulkCollection<LibraryTreeRow> SidebarRows { get; } = new();

    private readonly Dictionary<string, LibraryTreeRow> _sidebarCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Folder keys currently expanded in the sidebar.</summary>
    private readonly HashSet<string> _expandedFolders = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    private string _chatSearchText = "";

    /// <summary>
    /// Clamped to 280–600 in the constructor, so a stored width of 900 becomes 600.
    /// </summary>
    private double _preferredChatWidth = 320;

    [ObservableProperty]
    private string _conversationTitle = "";

    public ObservableCollection<LibraryItem> Items { get; } = new();

    /// <summary>The transcript as rows, loaded when a recording is selected.</summary>
    public BulkCollection<EntryRow> Entries { get; } = new();

    public BulkCollection<object> DocumentRows { get; } = new();

    public ObservableCollection<string> Folders { get; } = new();
    public BulkCollection<MeetingConversation> Conversations { get; } = new();
    public ObservableCollection<MeetingMessage> Messages { get; } = new();

    [ObservableProperty]
    private string _folderFilter = "__all__";

    [ObservableProperty]
    private string _projectName = "";

    [ObservableProperty]
    private string _recordingTitle = "";

    [ObservableProperty]
    private string _speakerNamesText = "";

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _question = "";

    [ObservableProperty]
    private string _rewriteInstruction = "";

    [ObservableProperty]
    private string _streamingAnswer = "";

    public IReadOnlyList<SummaryChapter> Chapters { get; private set; } = Array.Empty<SummaryChapter>();

    /// <summary>Title as loaded, so a save only writes the name when the field changed.</summary>
    private string _loadedTitle = "";

    [ObservableProperty]
    private string _positionText = "00:00";

    [ObservableProperty]
    private bool _followPlayback = true;

    /// <summary>
    /// Indexes `PlaybackRateLabels`, so the default of 1 is "1×".
    /// </summary>
    [ObservableProperty]
    private int _playbackRateIndex = 1;

    public IReadOnlyList<string> PlaybackRateLabels { get; } = ["0.75×", "1×", "1.25×", "1.5×", "2×"];

    public ICredentialStore PanelCredentials { get; set; } = CredentialStore.Default;

    private int _probeFind = -1;

    /// <summary>
    /// Text per path, stored with the size and modification time it was read at.
    /// </summary>
    private readonly Dictionary<string, (long Bytes, DateTime Modified, string Text)> _searchCache = new(StringComparer.OrdinalIgnoreCase);

    private List<LibraryItem> _matchItems = new();

    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    [ObservableProperty]
    private string _sourceBadge = "";

    private string _timedJobName = "";
    private string _timedJobText = "";
    private DateTimeOffset[] _entryTimes = Array.Empty<DateTimeOffset>();
    [ObservableProperty]
    private string _findText = "";

    public HistoryViewModel(
        LibraryService library,
        PostProcessQueue queue,
        Dallavel.App.Platform.FfmpegPlayerService player,
        SettingsStore settingsStore,
        SummaryService? summary = null,
        MeetingChatService? chat = null,
        Func<string?>? activeRecording = null,
        Func<bool>? requireLicense = null,
        string? profileRoot = null)
    {
        _library = library;
        _queue = queue;
        _player = player;
        _settingsStore = settingsStore;
        // Import history lives under the given profile root, or `AppPaths.ProfileRoot` when none
        // is passed.
        _imports = new ImportHistoryService(profileRoot ?? AppPaths.ProfileRoot);
        _preferredChatWidth = Math.Clamp(settingsStore.Load().HistoryChatWidth, 280d, 600d);
        _summary = summary;
        _chat = chat;
        // Without these delegates, no file counts as being recorded and the license check always
        // passes.
        _activeRecording = activeRecording ?? (() => null);
        _requireLicense = requireLicense ?? (() => true);
        _folders = new FolderService(_settingsStore.Load().EffectiveLibraryRoot);
        _actions = new ActionItemsService(_settingsStore.Load().EffectiveLibraryRoot);
        // Settings with no saved list (null) start with only the Unfiled key expanded; a saved
        // empty array leaves every folder collapsed.
        foreach (var folder in _settingsStore.Load().ExpandedFolders ?? new[] { UnfiledKey })
        {
            _expandedFolders.Add(folder);
        }
        // Clamped to the four cases in `RefreshList`: 0 newest first, 1 oldest first, 2 longest
        // first, 3 by name.
        _sortIndex = Math.Clamp(_settingsStore.Load().RecordingSort, 0, 3);
        // Any change to the transcript rows clears the find cache and position, so a search never
        // points at rows that no longer exist.
        Entries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasTranscript));
            OnPropertyChanged(nameof(CanAnalyze));
            OnPropertyChanged(nameof(SummaryPlaceholderHint));
            _findCache = null;
            _findPosition = null;
            OnPropertyChanged(nameof(FindStatus));
            OnPropertyChanged(nameof(TranscriptCountText));
        };
        _actionGrouping = _settingsStore.Load().ActionItemGrouping;
        // Assigned to the backing field, so no change notification or generated change hook runs
        // during construction.
        _overdueDays = Math.Clamp(_settingsStore.Load().ActionItemOverdueDays, 1, 30);
        Conversations.CollectionChanged += (_, _) => NotifyChatHistory();

        // Saved conversations are loaded before choosing the first one; `Conversation` stays null
        // when there are none.
        if (_chat != null)
            foreach (var saved in _chat.LoadAll())
                Conversations.Add(saved);
        Conversation = Conversations.FirstOrDefault();

        // Both handlers post to the UI thread because they change bound collections.
        _library.LibraryChanged += snap => Dispatcher.UIThread.Post(() => ApplySnapshot(snap));
        _queue.JobChanged += job => Dispatcher.UIThread.Post(() => ApplyJob(job));
        _playerTick = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Normal,
            (_, _) => OnPlayerTick());
        // The first scan is applied directly on the constructing thread.
        ApplySnapshot(_library.Scan());
        ReloadImports();
        LocalizationService.LanguageChanged += RefreshLanguage;
    }

    private void RefreshLanguage()
    {
        OnPropertyChanged(nameof(SidebarToggleLabel));
        OnPropertyChanged(nameof(TranslationLabel));
        OnPropertyChanged(nameof(RibbonCaptionSize));
        OnPropertyChanged(nameof(AnalyzeCaption));
        OnPropertyChanged(nameof(TranscribeCaption));
        OnPropertyChanged(nameof(SpeakersCaption));
        OnPropertyChanged(nameof(SortLabel));
        OnPropertyChanged(nameof(SummaryPlaceholderTitle));
        OnPropertyChanged(nameof(SummaryPlaceholderHint));
        OnPropertyChanged(nameof(ChatScopeLabel));
        OnPropertyChanged(nameof(RecordingsNavTitle));
        OnPropertyChanged(nameof(ChatsNavTitle));
        OnPropertyChanged(nameof(ActionsNavTitle));
        OnPropertyChanged(nameof(EditStatus));
        OnPropertyChanged(nameof(FollowLabel));
        // `Folders` is "全部录音", then the real folders, then "未分类". `Skip(1).Take(Count-2)` recovers
        // the real folders, so [全部, A, B, 未分类] gives A and B. `Math.Max` keeps an empty list at
        // Take(0).
        RefreshFolderOptions(Folders.Skip(1).Take(Math.Max(0, Folders.Count - 2)).ToArray());
        RebuildSidebar();
    }

    internal void ApplySnapshot(LibrarySnapshot snap)
    {
        // Snapshots older than the one already applied are dropped; an equal generation is applied
        // again.
        if (snap.Generation < _appliedGeneration) return;
        _appliedGeneration = snap.Generation;

        // Handlers are detached from the old items before the list is replaced.
        foreach (var item in _allItems) item.PropertyChanged -= ItemChanged;
        _allItems = snap.Items.ToList();
        foreach (var item in _allItems)
        {
            // While a pinned conversation has the "选中" scope, items whose file name it lists are
            // ticked again.
            if (ChatPinned && Conversation?.Scope == "选中" &&
                Conversation.SelectedRecordingNames.Contains(Path.GetFileName(item.AudioPath)))
                _chatSelectedPaths.Add(item.AudioPath);
            item.ChatSelected = _chatSelectedPaths.Contains(item.AudioPath);
            if (_durations.TryGetValue(item.AudioPath, out var cached) &&
                cached.Bytes == item.AudioBytes && File.GetLastWriteTimeUtc(item.AudioPath) == cached.Modified)
                item.DurationSeconds = cached.Seconds;
            // The handler is attached after `ChatSelected` is restored, so restoring the tick does
            // not run `ItemChanged` and unpin the chat.
            item.PropertyChanged += ItemChanged;
        }
        Folders.Clear();
        Folders.Add("全部录音");
        foreach (var f in snap.Folders) Folders.Add(f);
        Folders.Add("未分类");
        RefreshFolderOptions(snap.Folders);

        RefreshList(rebuildSidebar: true);
        RefreshActionsInBackground();
        LoadDurations();
    }

    private void ItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to the chat tick matters here; the shared path set is kept in step with
        // it.
        if (sender is not LibraryItem item || e.PropertyName != nameof(LibraryItem.ChatSelected)) return;
        if (item.ChatSelected) _chatSelectedPaths.Add(item.AudioPath);
        else _chatSelectedPaths.Remove(item.AudioPath);
        OnPropertyChanged(nameof(ChatSelectedCount));
        OnPropertyChanged(nameof(ChatScopeLabel));
        // A manual tick or untick unpins the conversation's saved selection.
        ChatPinned = false;
    }

    private async Task LoadDurations()
    {
        // A new run cancels the previous one; each run owns its token source, and `finally` clears
        // the field only if no newer run has replaced it.
        _durationCts?.Cancel();
        using var cts = new CancellationTokenSource();
        _durationCts = cts;
        try
        {
            // Only the first 64 visible recording rows are probed, unless sorting by duration
            // (index 2), which needs every item's duration.
            var visible = SidebarRows.Where(r => r.Recording != null).Select(r => r.Recording!).Take(64).ToArray();
            var missing = SortIndex == 2 ? _allItems.ToArray() : visible;
            foreach (var item in missing)
            {
                cts.Token.ThrowIfCancellationRequested();
                // Only positive durations count as known, so a zero is probed again on every run.
                if (item.DurationSeconds > 0) continue;
                try
                {
                    var probed = await AudioMedia.ProbeAsync(item.AudioPath, cts.Token);
                    item.DurationSeconds = probed.DurationSeconds;
                    _durations[item.AudioPath] = (item.AudioBytes, File.GetLastWriteTimeUtc(item.AudioPath), probed.DurationSeconds);
                }
                catch (Exception e) when (e is IOException or InvalidOperationException) { }
            }
            // Once durations are filled in, the list is re-sorted so the longest-first order is
            // correct.
            if (SortIndex == 2) RefreshList(rebuildSidebar: true);
        }
        catch (OperationCanceledException) { }
        finally { if (_durationCts == cts) _durationCts = null; }
    }

    private void RefreshList(bool rebuildSidebar = true)
    {
        // Search results are narrowed to the current folder scope before sorting.
        var matched = SearchMatches().Where(InScope).ToList();
        var keepPath = Selected?.AudioPath;
        // With unsaved detail edits, the selected object itself is put back in place of the
        // snapshot's item for that path, so the edits survive the refresh.
        var unsaved = _detailDirty ? Selected : null;
        _refreshKeepPath = keepPath;
        try
        {
            Items.Clear();
            foreach (var item in SortIndex switch
            {
                1 => matched.OrderBy(i => i.StartedAt),
                2 => matched.OrderByDescending(i => i.DurationSeconds),
                3 => matched.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase),
                _ => matched.OrderByDescending(i => i.StartedAt)
            })
            {
                Items.Add(unsaved?.AudioPath == item.AudioPath ? unsaved : item);
            }

            // The kept path is looked up in `_allItems`, not `Items`. A recording hidden by search
            // therefore stays selected; only one that has left the library falls back to the first
            // visible item.
            if (keepPath != null)
            {
                var original = _allItems.FirstOrDefault(i => i.AudioPath == keepPath);
                Selected = original is not null
                    ? unsaved ?? original
                    : Items.FirstOrDefault();
            }
            else if (Selected == null && !_leaveUnselected)
                Selected = Items.FirstOrDefault();
        }
        finally { _refreshKeepPath = null; }
        // The previous recording vanished and nothing replaced it, so job state is refreshed
        // through `ApplyJob(null)` and `RefreshJobForSelection`.
        if (keepPath != null && Selected == null)
        {
            ApplyJob(null);
            RefreshJobForSelection();
        }
        if (rebuildSidebar) RebuildSidebar();
    }

    [RelayCommand]
    private void ToggleSidebarFolder(LibraryTreeRow? row)
    {
        if (row is null || !row.CanExpand) return;
        // `Remove` returns false when the key was absent, and the key is then added, so one call
        // toggles the folder.
        if (!_expandedFolders.Remove(row.FolderKey))
            _expandedFolders.Add(row.FolderKey);
        PersistExpandedFolders();
        RebuildSidebar();
        // Newly shown rows may include recordings that still need durations.
        LoadDurations();
    }

    [RelayCommand]
    private void ExpandAllFolders()
    {
        // Every folder option except the all-recordings key is expanded.
        foreach (var f in FolderOptions.Where(f => f.Key != AllKey)) _expandedFolders.Add(f.Key);
        PersistExpandedFolders();
        RebuildSidebar();
        LoadDurations();
    }

    [RelayCommand]
    private void CollapseAllFolders()
    {
        _expandedFolders.Clear();
        PersistExpandedFolders();
        // No duration load here, since collapsing shows no new recordings.
        RebuildSidebar();
    }

    private void PersistExpandedFolders()
    {
        // The whole settings object is loaded, changed and saved back; the constructor reads this
        // list at startup.
        var settings = _settingsStore.Load();
        settings.ExpandedFolders = _expandedFolders.ToArray();
        _settingsStore.Save(settings);
    }

    private void LoadDetail(LibraryItem? value)
    {
        // Set for the duration of the load; `finally` clears it before resetting the dirty flag,
        // even if `LoadDetailCore` throws.
        _loadingDetail = true;
        // Open on Notes only when the recording changes and has notes; switching between two recordings
        // should not drag the reader back to the page head each time.
        var recordingChanged = !SamePath(_detailPath, value?.AudioPath);
        _detailPath = value?.AudioPath;
        _detailState = value?.SidecarState;
        // The file stamp is recorded at load time, or left default when nothing is selected.
        _detailStamp = value is null ? default : StampOf(value.AudioPath);
        try
        {
            LoadDetailCore(value);
        }
        finally
        {
            _lineWindow = default;
            if (recordingChanged && value is not null)
                DetailTab = HasNotes || Entries.Count == 0 ? 0 : 1;
            OnPropertyChanged(nameof(RecordingStart));
            RebuildDocumentRows();
            _loadingDetail = false;
            SetDetailDirty(false);
            OnPropertyChanged(nameof(CanEdit));
            RefreshRibbonHeader();
        }
    }

    private async Task LoadPlayerAsync(LibraryItem item)
    {
        // Cancelling the previous load means the most recent selection wins.
        _playerLoadCts?.Cancel();
        var cancellation = new CancellationTokenSource();
        _playerLoadCts = cancellation;
        PlayerLoading = true;
        DurationSeconds = 0;
        try
        {
            await _player.LoadAsync(item.AudioPath, cancellation.Token);
            // Results apply only if this is still the current load and the same recording is still
            // selected.
            if (_playerLoadCts == cancellation && Selected?.AudioPath == item.AudioPath)
            {
                DurationSeconds = _player.Duration.TotalSeconds;
                // An unsupported mix mode falls back to mode 0.
                if (!_player.SupportsMix((PlayerMix)MixMode))
                    MixMode = 0;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Errors from a load that has since been replaced are not shown.
            if (_playerLoadCts == cancellation)
                JobStatus = e.Message;
        }
        finally
        {
            // Only the current load clears the loading flag, so an older load finishing late does
            // not hide a newer load's spinner.
            if (_playerLoadCts == cancellation)
            {
                _playerLoadCts = null;
                PlayerLoading = false;
            }
            cancellation.Dispose();
        }
    }

    private static string SpeakerLabel(TranscriptDocument doc, TranscriptEntry entry)
    {
        // Builds the key used in `SpeakerNames`. For example, microphone with no speaker gives
        // "mic", and a non-microphone entry with speaker 1 gives "system#1". Resolution then falls
        // back to the display text for the speaker, and last to a per-channel default.
        var key = (entry.Channel == Channel.Microphone ? "mic" : "system") + (entry.Speaker == null ? "" : $"#{entry.Speaker}");
        return doc.SpeakerNames?.GetValueOrDefault(key)
               ?? SpeakerLabelText.Display(entry.Speaker, LocalizationService.IsEnglish)
               ?? (entry.Channel == Channel.Microphone
                   ? LocalizationService.T("我", "Me")
                   : LocalizationService.T("对方", "Remote"));
    }

    public void PausePlayback()
    {
        _player.Pause();
        IsPlaying = false;
        // Stopping the timer stops the position updates.
        _playerTick.Stop();
    }

    private void AssertEditable()
    {
        // Checks run in order: a selection exists, it is not the file being recorded, no cloud or
        // analysis job uses it, and its queue job is not in an active phase.
        if (Selected == null) throw new InvalidOperationException(LocalizationService.T("请先选择录音", "Select a recording first"));
        if (string.Equals(_activeRecording(), Selected.AudioPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(LocalizationService.T("正在录制的文件暂时不能修改或移动", "Wait for recording to finish before editing or moving this file"));
        if (Selected.AudioPath == _cloudJobPath || Selected.AudioPath == _analysisPath)
            throw new InvalidOperationException(LocalizationService.T("请等待当前 AI 或转写任务完成后再修改", "Wait for AI or transcription to finish before editing"));
        var activePhase = _queue.JobFor(Selected.AudioPath)?.Phase;
        // Other queue phases, and files with no job, do not block editing.
        if (activePhase is JobPhase.Probing or JobPhase.Transcribing or JobPhase.Diarizing or JobPhase.Summarising)
            throw new InvalidOperationException(LocalizationService.T("请等待当前任务完成后再修改", "Wait for processing to finish before editing"));
    }

    [RelayCommand]
    private void SaveEdits()
    {
        try
        {
            AssertEditable();
            // Edits are keyed by entry id, so only rows that still exist in the stored transcript
            // are matched.
            var edits = Entries.ToDictionary(e => e.Id, e => e.Text);
            var typed = RecordingTitle.Trim();
            var stem = Path.GetFileNameWithoutExtension(Selected!.AudioPath);
            var names = new Dictionary<string, string>();
            // Each line is split at its first '=', so "a=b=c" gives key "a" and value "b=c". A
            // line with no '=' or a blank key throws before anything is written, and the message
            // ends up in `JobStatus`.
            foreach (var line in SpeakerNamesText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split('=', 2);
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]))
                    throw new InvalidOperationException(LocalizationService.T("每行一项，格式为 system=对方 或 system#说话人1=姓名", "One per line, as system=Remote or system#说话人1=Name"));
                names[parts[0].Trim()] = parts[1].Trim();
            }

            // All changes go into one `Mutate` callback on the stored transcript.
            TranscriptStore.Mutate(Selected.AudioPath, doc =>
            {
                foreach (var entry in doc.Entries)
                    if (edits.TryGetValue(entry.Id, out var text) && entry.Text != text)
                    {
                        entry.Text = text;
                        entry.EditedAt = DateTimeOffset.UtcNow;
                    }
                doc.Notes = Notes;
                // Edit times are compared before the summaries are overwritten. They are cleared
                // to null when a summary is emptied.
                if (doc.CloudSummary != CloudSummary)
                    doc.CloudSummaryEditedAt = string.IsNullOrWhiteSpace(CloudSummary) ? null : DateTimeOffset.UtcNow;
                if (doc.LocalSummary != LocalSummary)
                    doc.LocalSummaryEditedAt = string.IsNullOrWhiteSpace(LocalSummary) ? null : DateTimeOffset.UtcNow;
                doc.CloudSummary = CloudSummary;
                doc.LocalSummary = LocalSummary;
                // Only write when the field itself changed
                if (typed != _loadedTitle.Trim())
                    doc.DisplayName = typed.Length == 0 || typed == stem || typed == doc.AutoTitle?.Trim() ? null : typed;
                // The map is replaced whole, so a removed line drops that speaker's name.
                doc.SpeakerNames = names;
            });
            // Later saves compare the title against this value.
            _loadedTitle = typed;
            try
            {
                // The transcript is already saved, so file or JSON errors from speaker memory are
                // ignored.
                SpeakerMemoryService.ForRecording(Selected.AudioPath, () => _settingsStore.Load().RememberSpeakers)?.NamesSaved(Selected.AudioPath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
            SetDetailDirty(false);
            _library.Poke();
            JobStatus = LocalizationService.T("修改已保存", "Changes saved");
        }
        catch (Exception e) { JobStatus = e.Message; }
    }
}
