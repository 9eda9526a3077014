/*
 * Holds what the other parts of the history view model share: the shared keys, services and state,
 * status tracking for one timed job, a background refresh of action items, cloud transcription,
 * monthly archiving and small settings writes. A timed job is marked with BeginJob, updated with
 * SetJobText and finished with EndJob, all keyed by audio path. Its text reaches JobStatus only
 * while that recording is selected. RefreshJobForSelection puts it back when the selection
 * returns. A one-second DispatcherTimer keeps JobElapsed current and stops itself once no timed
 * job remains. Each settings change loads the whole settings object, changes one field and saves
 * it, so other settings are kept.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Logic;
using Dallavel.Core.Storage;

namespace Dallavel.App.ViewModels;

/// <summary>The keys, services, state and helpers the other pieces of the class share.</summary>
public partial class HistoryViewModel
{
    // ---------------- keys ----------------
    public const string AllKey = "__all__";
    public const string UnfiledKey = "__unfiled__";
    /// <summary>
    /// Put before a folder path to form a project's sidebar key; ArchiveByMonth adds keys of this
    /// form to the expanded folders.
    /// </summary>
    public const string ProjectPrefix = "project:";
    public const string ChatsKey = "__chats__";

    // ---------------- services ----------------
    private readonly LibraryService _library;
    private readonly PostProcessQueue _queue;
    private readonly FfmpegPlayerService _player;
    private readonly SettingsStore _settingsStore;
    private readonly ImportHistoryService _imports;
    private readonly SummaryService? _summary;
    private readonly MeetingChatService? _chat;
    private readonly Func<string?> _activeRecording;
    /// <summary>
    /// Passed to CloudTranscriptionService along with the settings store.
    /// </summary>
    private readonly Func<bool> _requireLicense;
    private readonly FolderService _folders;
    private readonly ActionItemsService _actions;
    private readonly DispatcherTimer _playerTick;

    // ---------------- state ----------------
    private int _appliedGeneration;
    /// <summary>
    /// While _cloudJobCts is set, a cloud job is running, and TranscribeCloud refuses to start
    /// another one.
    /// </summary>
    private CancellationTokenSource? _durationCts, _playerLoadCts, _cloudJobCts, _chatCts, _analysisCts;
    /// <summary>
    /// _timedJobPath names the single recording that carries a timed job; a new BeginJob replaces
    /// it, so only one timed job is tracked at a time.
    /// </summary>
    private string? _refreshKeepPath, _detailPath, _cloudJobPath, _analysisPath, _timedJobPath;
    private bool _leaveUnselected, _detailDirty, _loadingDetail, _confirmedOverwrite, _confirmedNotesOverwrite, _scrubbing;
    private SidecarState? _detailState;
    /// <summary>
    /// The transcript JSON's length and last write time from StampOf; a missing file gives (0,
    /// default).
    /// </summary>
    private (long Length, DateTime WriteUtc) _detailStamp;
    /// <summary>
    /// In RefreshElapsed a queue job's start wins over the timed job's start.
    /// </summary>
    private DateTimeOffset? _queueJobStart, _timedJobStart;
    private DispatcherTimer? _elapsedTimer;
    /// <summary>
    /// Each background refresh increments its counter and checks it again on return, so a result
    /// that a newer refresh has overtaken is dropped.
    /// </summary>
    private int _chatsGeneration, _actionsGeneration;
    private string? _matchQuery;
    private List<LibraryItem>? _matchSource;
    private Guid? _collapsedConversation;
    private int _actionsDone, _actionsTotal;

    /// <summary>What the local engine runs on ("CPU" or a GPU name), read for the done line.</summary>
    public Func<string?>? TranscriptionDevice { get; set; }

    // ---------------- job status ----------------

    /// <summary>Marks a timed job (analysis, speakers, download, cloud) on a recording.</summary>
    private void BeginJob(string path, string text)
    {
        _timedJobPath = path;
        // Name and text start out the same; SetJobText replaces only the text, so the name remains
        // as a fallback label for RefreshJobForSelection.
        _timedJobName = text;
        _timedJobText = text;
        _timedJobStart = Now();
        // For an unselected recording the text is only stored; it appears when the selection comes
        // back to it.
        if (SamePath(Selected?.AudioPath, path))
        {
            JobError = null;
            JobStatus = text;
        }
        StartElapsedTimer();
    }

    private void SetJobText(string path, string? text)
    {
        // Null progress and progress for a path that is no longer the timed job are ignored, for
        // example a late report after EndJob has cleared the path.
        if (text is null || !SamePath(_timedJobPath, path)) return;
        _timedJobText = text;
        if (SamePath(Selected?.AudioPath, path)) JobStatus = text;
    }

    private void EndJob(string path, string? status, string? error = null)
    {
        // The duration is worked out before the start is cleared; a job that began 75 s ago adds "
        // · " plus FormatPosition(75 s), and a path that is not the timed job adds "".
        var took = SamePath(_timedJobPath, path) && _timedJobStart is { } start ? Took(Now() - start) : "";
        // Ending a job on another path leaves the current timed job in place.
        if (SamePath(_timedJobPath, path))
        {
            _timedJobPath = null;
            _timedJobStart = null;
            _timedJobName = "";
            _timedJobText = "";
        }
        if (SamePath(Selected?.AudioPath, path))
        {
            // A null status clears the line; failures pass null and put the message in JobError.
            JobStatus = status is null ? null : status + took;
            JobError = error;
        }
        // Lets RefreshElapsed stop the timer now that the timed job is gone.
        RefreshElapsed();
    }

    /// <summary>Shows again the timed or cloud job of a recording the selection came back to.</summary>
    private void RefreshJobForSelection()
    {
        if (Selected is null) return;
        if (SamePath(_timedJobPath, Selected.AudioPath))
            JobStatus = _timedJobText.Length > 0 ? _timedJobText : _timedJobName;
        else if (_timedJobPath is not null && _queue.JobFor(Selected.AudioPath) is null)
            JobStatus = null;
        // Brings back the running state of a cloud job when its recording is selected again.
        if (_cloudJobCts is not null && SamePath(_cloudJobPath, Selected.AudioPath)) JobRunning = true;
        RefreshElapsed();
    }

    private void StartElapsedTimer()
    {
        // Created once and reused, with one tick per second at Background priority.
        _elapsedTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => RefreshElapsed());
        _elapsedTimer.Start();
        // Updates right away, so the display does not wait a second for the first tick.
        RefreshElapsed();
    }

    private void RefreshElapsed()
    {
        // The timed job's start counts only while its recording is selected.
        var start = _queueJobStart ?? (SamePath(_timedJobPath, Selected?.AudioPath) ? _timedJobStart : null);
        if (start is null)
        {
            JobElapsed = "";
            // The timer keeps ticking while a timed job runs on another recording, so the count is
            // ready when that recording is selected again.
            if (_timedJobPath is null) _elapsedTimer?.Stop();
            return;
        }
        JobElapsed = FormatPosition(Now() - start.Value);
    }

    /// <summary>
    /// A negative span shows as zero.
    /// </summary>
    private static string Took(TimeSpan time) => " · " + FormatPosition(time < TimeSpan.Zero ? TimeSpan.Zero : time);

    /// <summary>
    /// Any device name other than exactly "CPU" adds " (GPU)"; a null device adds nothing.
    /// </summary>
    private string OnGpu() => TranscriptionDevice?.Invoke() is { } device && device != "CPU" ? " (GPU)" : "";

    private static string LocalizeProgress(string progress) => progress;

    private static void Post(Action action) => Dispatcher.UIThread.Post(action);

    public bool ShowJobError => !string.IsNullOrWhiteSpace(JobError);
    public bool CanTranscribe => HasRecording && !JobRunning;
    public string RibbonTitle => !string.IsNullOrWhiteSpace(RecordingTitle) ? RecordingTitle : Selected?.DisplayName ?? "";

    /// <summary>
    /// These are derived properties, so they are raised by hand for bindings to read them again.
    /// </summary>
    private void RefreshRibbonHeader()
    {
        OnPropertyChanged(nameof(RibbonTitle));
        OnPropertyChanged(nameof(HasLiveCaptionBackup));
        OnPropertyChanged(nameof(ManualEditCount));
        OnPropertyChanged(nameof(CanTranscribe));
    }

    // ---------------- actions (Tasks) ----------------

    private void RebuildActionRows() => RebuildActionRowsCore();

    private void RefreshActionsInBackground()
    {
        // Capturing the counter, the items and the service here pins the work to the list as it is
        // at call time.
        var generation = ++_actionsGeneration;
        var items = _allItems;
        var service = _actions;
        // All runs on the thread pool, and the result is handed back through the UI dispatcher.
        Task.Run(() => service.All(items)).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            if (generation != _actionsGeneration) return;
            // On failure the message of the first inner exception is shown, and the previous
            // action items stay.
            if (task.IsFaulted) { JobStatus = task.Exception?.InnerException?.Message; return; }
            _actionItems = task.Result;
            // Builds one lowercased search string per action, in the same order as _actionItems.
            _actionSearch = task.Result.Select(a => (a.Content + " " + a.Owner + " " + a.RecordingTitle + " " + a.Folder)
                .ToLowerInvariant()).ToArray();
            RebuildActionRows();
        }), TaskScheduler.Default);
    }

    private void PersistActionOptions()
    {
        var settings = _settingsStore.Load();
        settings.ActionItemGrouping = ActionGrouping;
        settings.ActionItemOverdueDays = OverdueDays;
        _settingsStore.Save(settings);
    }

    public bool ShowCompletedOption => ActionGrouping != 0;
    /// <summary>
    /// With 3 of 5 done this gives "3/5", and "" when there are no actions.
    /// </summary>
    public string ActionsCountText => _actionsTotal > 0 ? $"{_actionsDone}/{_actionsTotal}" : "";
    /// <summary>
    /// With 3 of 5 done this gives "2"; when nothing is pending it gives "".
    /// </summary>
    public string ActionsPendingText => _actionsTotal - _actionsDone > 0 ? (_actionsTotal - _actionsDone).ToString() : "";

    // ---------------- sidebar ----------------

    /// <summary>The cached row for a key, so rows keep their identity across rebuilds.</summary>
    private LibraryTreeRow SidebarRow(string key, string? folderKey, bool folder, bool date, bool placeholder)
    {
        // A row is created once per key; later calls with another folderKey or other flags return
        // the existing row unchanged.
        if (!_sidebarCache.TryGetValue(key, out var row))
            _sidebarCache[key] = row = new LibraryTreeRow(key, folderKey ?? "", folder, date, placeholder);
        return row;
    }

    private static string ItemKey(string path) => "record:" + path;

    private static DateTimeOffset ActivityDate(LibraryItem item, DateTime today) => item.StartedAt;

    /// <summary>
    /// Case-insensitive ordinal comparison; two nulls are equal, and null never equals a string.
    /// </summary>
    private static bool SamePath(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static (long Length, DateTime WriteUtc) StampOf(string audioPath)
    {
        var file = new FileInfo(TranscriptStore.JsonPathFor(audioPath));
        // Every missing transcript gives the same stamp, so two missing files compare equal.
        return file.Exists ? (file.Length, file.LastWriteTimeUtc) : (0, default);
    }

    // ---------------- models and transcription ----------------

    private void UseModel(string model)
    {
        var settings = _settingsStore.Load();
        settings.WhisperModel = model;
        _settingsStore.Save(settings);
    }

    /// <summary>
    /// True when the engine of the saved model is WhisperModelManager.WhisperEngine.
    /// </summary>
    private bool CurrentModelTranslates
        => WhisperModelManager.EngineOf(_settingsStore.Load().WhisperModel) == WhisperModelManager.WhisperEngine;

    [RelayCommand]
    private async Task TranscribeCloud()
    {
        if (_cloudJobCts is not null || !ReadyToTranscribe()) return;
        // The path is captured here, so later selection changes do not redirect progress or the
        // result.
        var path = Selected!.AudioPath;
        var cts = _cloudJobCts = new CancellationTokenSource();
        _cloudJobPath = path;
        JobRunning = true;
        BeginJob(path, LocalizationService.T("云端转写中…", "Transcribing in the cloud…"));
        try
        {
            await new CloudTranscriptionService(_settingsStore, _requireLicense)
                .TranscribeAsync(path, new Progress<string>(p => SetJobText(path, LocalizeProgress(p))), cts.Token);
            // Reloads the detail only if the recording is still selected and has no unsaved edits,
            // so those edits are not overwritten.
            if (SamePath(Selected?.AudioPath, path) && !_detailDirty) LoadDetail(Selected);
            _library.Poke();
            EndJob(path, LocalizationService.T("云端转写完成", "Cloud transcription complete"));
        }
        catch (OperationCanceledException) { EndJob(path, LocalizationService.T("已取消", "Canceled")); }
        catch (Exception ex) { EndJob(path, null, LocalizationService.T("云端转写失败：", "Cloud transcription failed: ") + ex.Message); }
        finally
        {
            cts.Dispose();
            _cloudJobCts = null;
            _cloudJobPath = null;
            // Recomputed from the queue's job for the selection, so a local queue job keeps
            // JobRunning set after the cloud job ends.
            JobRunning = Selected is not null && IsWorking(_queue.JobFor(Selected.AudioPath));
        }
    }

    /// <summary>Files a project's own recordings into one sub-project per month.</summary>
    [RelayCommand]
    private async Task ArchiveByMonth(string? project)
    {
        if (project is null || !FolderPath.CanHaveChildren(project)) return;
        // Only recordings filed directly in the project are grouped, by their start time.
        var months = FolderPath.ByMonth(_allItems.Where(i => i.Folder == project), i => i.StartedAt);
        if (months.Count == 0)
        {
            JobStatus = LocalizationService.T("这个项目里没有可归档的录音。", "This project holds no recordings to archive.");
            return;
        }
        try
        {
            // Checked before the confirmation and again after it, since the await leaves the
            // dialog open while things can change.
            AssertProjectEditable(project);
            var summary = LocalizationService.T(
                $"把「{FolderPath.Name(project)}」里的 {months.Sum(m => m.Items.Count)} 条录音按月份移入 {months.Count} 个子项目？",
                $"Move the {months.Sum(m => m.Items.Count)} recordings of “{FolderPath.Name(project)}” into {months.Count} monthly sub-projects?");
            if (ConfirmArchive is not null && !await ConfirmArchive(summary)) return;
            AssertProjectEditable(project);
            // The selected recording's file is about to move, so the detail is closed, with its
            // dirty flag cleared first.
            if (Selected is { Folder: { } f } && f == project) { _detailDirty = false; Selected = null; }
            foreach (var (month, items) in months)
            {
                var child = FolderPath.Child(month, project);
                // An existing month sub-project is reused, and only a missing one is created.
                if (!Directory.Exists(_folders.Resolve(child))) _folders.Create(month, project);
                var directory = _folders.Resolve(child);
                foreach (var item in items)
                {
                    // A failure partway jumps to the catch; files already moved stay moved, and
                    // the library is poked to show where they are.
                    AssertPathEditable(item.AudioPath);
                    LibraryFileOperations.Move(item.AudioPath, directory);
                    // The old path no longer exists after the move, so it is removed from the chat
                    // selection.
                    _chatSelectedPaths.Remove(item.AudioPath);
                }
                _expandedFolders.Add(ProjectPrefix + child);
            }
            _expandedFolders.Add(ProjectPrefix + project);
            PersistExpandedFolders();
            // Runs only after all moves, so the sidebar is rebuilt once.
            Rescan();
            JobStatus = LocalizationService.T("已按月份归档", "Archived by month");
        }
        catch (Exception ex)
        {
            JobStatus = ex.Message;
            _library.Poke();
        }
    }

    // ---------------- analysis panel host ----------------

    public string AnalysisLanguage => _settingsStore.Load().AnalysisLanguage;

    /// <summary>
    /// Uses the same load, change and save pattern; AnalysisLanguage reads the store again on each
    /// access.
    /// </summary>
    public void SetAnalysisLanguage(string code)
    {
        var settings = _settingsStore.Load();
        settings.AnalysisLanguage = code;
        _settingsStore.Save(settings);
    }
}
