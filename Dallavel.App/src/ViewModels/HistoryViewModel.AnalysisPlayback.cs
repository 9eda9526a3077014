/*
 * Holds the History screen's work on the open recording: cloud AI analysis streamed into its
 * notes, Markdown export, audio playback with a timer that highlights the transcript entry being
 * played, chat citations that open a recording at a moment, moving recordings between project
 * folders, and building the Speech and Analysis panels. Several fields are shared across these
 * paths. _analysisPath gates streamed text. _loadingDetail wraps programmatic writes to the
 * summaries. _scrubbing stops the timer from overwriting the slider. _detailDirty makes most
 * actions save unsaved notes first and stop if they stay unsaved. BeginPlaybackSeek must come
 * before EndPlaybackSeek, or the end call is ignored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.App.ViewModels;

/// <summary>The recordings on disk, a transcript viewer with synced playback, and — once AI is
/// configured — a saved cloud summary for each.</summary>
public partial class HistoryViewModel : ObservableObject, IDisposable, ITranscribePanelHost, IAnalysisPanelHost
{
    [RelayCommand]
    private async Task Analyze()
    {
        // Returns without a message when nothing is selected, no summary service exists, or a run
        // is already going; Analyzing is the only guard against two overlapping runs.
        if (Selected is null || _summary is null || Analyzing) return;
        try
        {
            // Either call may throw; the exception text becomes the status and nothing has started
            // yet. A false TryCommitEdits also stops here.
            AssertEditable();
            if (!TryCommitEdits()) return;
        }
        catch (Exception ex) { JobStatus = ex.Message; return; }
        if (!ConfirmNotesOverwrite(false)) return;
        // The path is captured once and used for every callback. _analysisPath is set before
        // streaming starts so StreamInto only writes while this exact recording is both open and
        // being analyzed.
        var path = Selected.AudioPath;
        _analysisPath = path;
        Analyzing = true;
        // A fresh token source is created for each run; finally disposes it and clears the field.
        _analysisCts = new CancellationTokenSource();
        BeginJob(path, LocalizationService.T("AI 分析中…", "AI is analyzing…"));
        // The cloud text from before the run is kept so a failure or cancel can put it back after
        // streamed partial text has replaced it.
        var previous = CloudSummary;
        try
        {
            DetailTab = 0;
            // Partial text arrives through StreamInto as cloud (not local) notes, and status
            // updates go to this path's job text.
            var result = await _summary.SummarizeStreamingAsync(path, StreamInto(path, false), AnalysisStatus(path), _analysisCts.Token);
            // The final text is shown only if the same recording is still open when the call
            // returns.
            if (Selected?.AudioPath == path) SetSavedSummary(result.Summary, false);
            EndJob(path, SummaryStatusText.Done(result), null);
            _library.Poke();
        }
        catch (CloudBlockedException ex)
        {
            // Each failure path first restores the earlier text (RestoreSummary does nothing if
            // the user moved on), then reports. Blocked calls show their own message, and a cancel
            // is reported as a status rather than an error.
            RestoreSummary(path, previous, false);
            EndJob(path, null, ex.Message);
        }
        catch (OperationCanceledException)
        {
            RestoreSummary(path, previous, false);
            EndJob(path, LocalizationService.T("AI 分析已取消", "AI analysis canceled"), null);
        }
        catch (Exception ex)
        {
            RestoreSummary(path, previous, false);
            EndJob(path, null, LocalizationService.T("AI 分析失败：", "AI analysis failed: ") + ex.Message);
        }
        finally
        {
            // Runs however the run ended, so the next Analyze passes the guard and late progress
            // reports are dropped by StreamInto.
            Analyzing = false;
            _analysisCts.Dispose();
            _analysisCts = null;
            _analysisPath = null;
        }
    }

    [RelayCommand]
    private async Task Export()
    {
        if (Selected is null) return;
        if (!TryCommitEdits()) return;
        // When a host handler is attached, export is handed to it with a snapshot of every library
        // item, not just the selected one. The built-in Markdown path is then skipped.
        if (ExportRequested is not null)
        {
            try { await ExportRequested(_allItems.ToArray()); }
            catch (Exception ex) { JobStatus = LocalizationService.T("导出失败：", "Export failed: ") + ex.Message; }
            return;
        }
        // The fallback reads the selected transcript from disk, so TryCommitEdits above must save
        // first or unsaved notes would be missing from the file.
        var doc = TranscriptStore.LoadDoc(Selected.AudioPath);
        if (doc is null)
        {
            DetailStatus = LocalizationService.T("没有可导出的转写", "No transcript to export");
            return;
        }
        // The file is written beside the audio with the extension swapped, e.g. D:\rec\talk.wav
        // becomes D:\rec\talk.md.
        var target = Path.ChangeExtension(Selected.AudioPath, ".md");
        try { MarkdownExporter.ExportTo(Selected.AudioPath, doc, target); }
        catch (Exception ex) { JobStatus = LocalizationService.T("导出失败：", "Export failed: ") + ex.Message; return; }
        JobStatus = LocalizationService.T("已导出：", "Exported: ") + Path.GetFileName(target);
    }

    /// <summary>
    /// Each report replaces the whole displayed summary with the reported text. Progress&lt;T&gt;
    /// delivers reports through the synchronization context captured when it is constructed.
    /// </summary>
    private IProgress<string> StreamInto(string path, bool local)
        => new Progress<string>(text =>
        {
            // Both checks are needed. The first drops text once the user opens another recording.
            // The second drops reports that arrive after finally has cleared _analysisPath.
            if (SamePath(Selected?.AudioPath, path) && SamePath(_analysisPath, path))
                SetSavedSummary(text, local);
        });

    private IProgress<SummaryStatus> AnalysisStatus(string path)
        => new Progress<SummaryStatus>(status => SetJobText(path, SummaryStatusText.For(status)));

    private void RestoreSummary(string path, string? previous, bool local)
    {
        // Restores only into the recording the run was for. If the user switched away, that
        // recording's detail is not touched.
        if (!SamePath(Selected?.AudioPath, path)) return;
        // The flag is held only for the assignment and is cleared in finally even if a
        // property-change handler throws.
        _loadingDetail = true;
        try
        {
            if (local) LocalSummary = previous;
            else CloudSummary = previous;
        }
        finally { _loadingDetail = false; }
    }

    /// <summary>
    /// Unlike RestoreSummary, this makes no selection check; its callers compare paths before
    /// calling it.
    /// </summary>
    private void SetSavedSummary(string? text, bool local)
    {
        _loadingDetail = true;
        try
        {
            if (local) LocalSummary = text;
            else CloudSummary = text;
        }
        finally { _loadingDetail = false; }
    }

    [RelayCommand]
    private void TogglePlay()
    {
        if (!CanPlay) return;
        try
        {
            // Branches on the player's real state rather than the IsPlaying property, which can
            // lag until OnPlayerTick corrects it.
            if (_player.IsPlaying)
            {
                _player.Pause();
                IsPlaying = false;
                _playerTick.Stop();
            }
            else
            {
                _player.Play();
                // IsPlaying is read back from the player because Play may not actually start.
                IsPlaying = _player.IsPlaying;
                _playerTick.Start();
            }
        }
        catch (Exception ex)
        {
            // On any playback error the button shows stopped; the tick timer is left as it was.
            JobStatus = LocalizationService.T("播放失败：", "Playback failed: ") + ex.Message;
            IsPlaying = false;
        }
    }

    [RelayCommand]
    private void JumpTo(EntryRow row)
    {
        // Negative offsets are clamped to the start of the audio.
        var offset = row.Offset < TimeSpan.Zero ? TimeSpan.Zero : row.Offset;
        // Passes true here, where SeekPlayback passes the current playing state.
        try { _player.Seek(offset, true); IsPlaying = _player.IsPlaying; _playerTick.Start(); }
        catch (Exception ex) { JobStatus = LocalizationService.T("播放失败：", "Playback failed: ") + ex.Message; }
    }

    private void OnPlayerTick()
    {
        var position = _player.Position;
        // While a slider thumb is dragged, the position text and slider value are left alone so
        // the thumb does not jump back under the pointer.
        if (!_scrubbing)
        {
            PositionText = FormatPosition(position);
            PlaybackSeconds = position.TotalSeconds;
        }
        // Takes the last entry in list order whose offset is at or before the position. With
        // offsets 0 s, 10 s and 25 s and a position of 12 s, the 10 s entry is current. Before the
        // first offset the result is null and nothing is highlighted.
        var current = Entries.LastOrDefault(e => e.Offset <= position);
        // Flags change only when the current entry changes. Auto-scroll is requested only while
        // following, not dragging, playing, and on the transcript tab.
        if (!ReferenceEquals(current, _currentPlaybackEntry))
        {
            if (_currentPlaybackEntry is not null) _currentPlaybackEntry.IsCurrent = false;
            _currentPlaybackEntry = current;
            if (current is not null)
            {
                current.IsCurrent = true;
                if (FollowPlayback && !_scrubbing && IsPlaying && IsTranscriptTab)
                    FollowEntryRequested?.Invoke(current);
            }
        }
        // Catches playback that stopped by itself, such as at the end of the file, and syncs the
        // button and timer to it.
        if (!_player.IsPlaying && IsPlaying)
        {
            IsPlaying = false;
            _playerTick.Stop();
        }
    }

    public void SeekPlayback(double seconds)
    {
        try
        {
            // The target is clamped to between 0 and the duration. If DurationSeconds is 0 or
            // negative, every seek lands at 0. Example: 130 s with a 95.5 s duration seeks to 95.5
            // s.
            var time = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, DurationSeconds)));
            _player.Seek(time, _player.IsPlaying);
            PlaybackSeconds = time.TotalSeconds;
            PositionText = FormatPosition(time);
            IsPlaying = _player.IsPlaying;
            // The timer follows the player's actual state after the seek.
            if (IsPlaying) _playerTick.Start(); else _playerTick.Stop();
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    /// <summary>A chat citation ("名字 @ 04:12" / a bare clock time "14:04:12") → that recording's
    /// detail, and the player to that moment (if it lands before the recording starts, the clock
    /// rolled to the next day).</summary>
    public void OpenCitation(string citation)
    {
        var text = citation.Trim();
        // A bare clock time with one- or two-digit hours and nothing else.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d{1,2}:\d{2}:\d{2}$"))
        {
            // A one-digit hour is padded, e.g. "9:04:12" (7 characters) becomes "09:04:12". The
            // jump happens only if there are no unsaved edits or they commit.
            if (!_detailDirty || TryCommitEdits()) JumpToClock(text.Length == 7 ? "0" + text : text);
            return;
        }
        // Otherwise the citation must be "name @ m:ss" or "name @ h:mm:ss". The lazy group with
        // \s* leaves the spacing around @ out of the name.
        var parts = System.Text.RegularExpressions.Regex.Match(citation, @"^(.*?)\s*@\s*(\d{1,2}:\d{2}(?::\d{2})?)$");
        if (!parts.Success) return;
        var name = parts.Groups[1].Value.Trim();
        // The name may equal the display name, the file name, or the file name without its
        // extension. With duplicates, the first item in library order wins.
        var item = _allItems.FirstOrDefault(i => i.DisplayName == name
            || Path.GetFileName(i.AudioPath) == name || Path.GetFileNameWithoutExtension(i.AudioPath) == name);
        // When no name matches but the text parses as a date, the first recording started on that
        // day is used.
        if (item is null && DateTime.TryParse(name, out var day))   // "2025-07-14 @ 04:12"
            item = _allItems.FirstOrDefault(i => i.StartedAt.Date == day.Date);
        if (item is null) { ChatStatus = LocalizationService.T("引用的录音不在当前资料库中。", "The cited recording is not in this library."); return; }
        if (_detailDirty)
        {
            SaveEdits();
            // SaveEdits leaves _detailDirty set when the save did not succeed.
            if (_detailDirty) return;   // the current recording's own notes — don't switch away from them
        }
        // Clears the section, folder filter and search so the cited item can appear in Items. If
        // it still does not, Selected becomes null.
        LibrarySectionIndex = 0;
        FolderFilter = AllKey;   // the cited clip may be filed anywhere
        SearchText = "";
        Selected = Items.FirstOrDefault(i => i.AudioPath == item.AudioPath);
        // A two-part offset after a recording name is minutes:seconds; after a date it is a clock time.
        var stamp = parts.Groups[2].Value;
        var dated = DateTime.TryParse(name, out var timestamp);
        // After a recording name, "04:12" becomes "0:04:12", which TimeSpan parses as 4 min 12 s;
        // left alone it would parse as 4 h 12 min. After a date, "14:04" stays a clock time of 14
        // h 4 min.
        if (!dated && stamp.Count(c => c == ':') == 1) stamp = "0:" + stamp;
        // An unparseable stamp leaves the recording open without seeking.
        if (!TimeSpan.TryParse(stamp, out var offset)) return;
        if (dated)
        {
            // The clock time on that date becomes a local instant, using that date's UTC offset,
            // minus the recording's start. Example: start 23:50, citation 00:05 gives -23 h 45
            // min, and adding a day yields 15 min.
            offset = new DateTimeOffset(timestamp.Date.Add(offset),
                TimeZoneInfo.Local.GetUtcOffset(timestamp.Date.Add(offset))) - _selectedStart;
            if (offset < TimeSpan.Zero) offset += TimeSpan.FromDays(1);
        }
        // The seek clamps a still-negative offset to zero, while RevealOffset receives the
        // computed offset.
        try { _player.Seek(offset < TimeSpan.Zero ? TimeSpan.Zero : offset, true); IsPlaying = _player.IsPlaying; _playerTick.Start(); }
        catch (Exception ex) { JobStatus = ex.Message; }
        RevealOffset(offset);
    }

    public void Dispose()
    {
        _playerLoadCts?.Cancel();
        // Unhooks the static language event so it no longer calls into this disposed instance.
        LocalizationService.LanguageChanged -= RefreshLanguage;
        _durationCts?.Cancel();
        CancelCloudWork();
        // The timer is stopped before the player is disposed so no later tick reads from it.
        _playerTick.Stop();
        _player.Dispose();
    }

    /// <summary>
    /// Drops the first and last entries of Folders. With fewer than two entries, Take gets a count
    /// of zero or less and the list is empty.
    /// </summary>
    private List<string> ProjectNames()
        => Folders.Skip(1).Take(Folders.Count - 2).ToList();

    /// <summary>
    /// Builds a snapshot at the generation already applied. The project list is kept unless the
    /// caller passes new one.
    /// </summary>
    private void ApplyLocalChange(IEnumerable<LibraryItem> items, IEnumerable<string>? projects = null)
        => ApplySnapshot(new LibrarySnapshot((projects ?? ProjectNames()).ToList(), items.ToList(),
            _appliedGeneration));

    /// <summary>The saved color name of a sidebar row's project folder — null for rows that are
    /// not projects, or when the folder settings can't be read.</summary>
    public string? ProjectColorName(string folderKey)
    {
        // Project keys are ProjectPrefix followed by the project name, compared ordinally. Any
        // failure reading the folder settings yields null rather than an exception.
        if (!folderKey.StartsWith(ProjectPrefix, StringComparison.Ordinal)) return null;
        try { return _folders.Load().FolderColors.GetValueOrDefault(folderKey[ProjectPrefix.Length..]); }
        catch { return null; }
    }

    public void SetProjectColor(string folderKey, string colorName)
    {
        if (!folderKey.StartsWith(ProjectPrefix, StringComparison.Ordinal)) return;
        try
        {
            // After saving, the folder options and sidebar are rebuilt so the new color shows.
            // Errors go to the status line.
            _folders.SetColor(folderKey[ProjectPrefix.Length..], colorName);
            RefreshFolderOptions(ProjectNames());
            RebuildSidebar();
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    public static string FolderKeyOf(LibraryItem item)
        => item.Folder is null ? UnfiledKey : ProjectPrefix + item.Folder;

    public bool CanMoveRecording(string audioPath)
    {
        // Editability means AssertPathEditable does not throw InvalidOperationException; other
        // exception types still propagate.
        try { AssertPathEditable(audioPath); return true; }
        catch (InvalidOperationException) { return false; }
    }

    public bool CanDropRecording(string audioPath, string folderKey)
    {
        // A drop target must be the unfiled row or a project row, never All. Dropping onto the
        // folder the item is already in is refused.
        if (folderKey == AllKey || (folderKey != UnfiledKey
            && !folderKey.StartsWith(ProjectPrefix, StringComparison.Ordinal))) return false;
        var item = _allItems.FirstOrDefault(i => SamePath(i.AudioPath, audioPath));
        return item is not null && FolderKeyOf(item) != folderKey && CanMoveRecording(audioPath);
    }

    public bool MoveRecordingTo(string audioPath, string folderKey)
    {
        try
        {
            if (!CanDropRecording(audioPath, folderKey))
            {
                // When the refusal is due to editability, AssertPathEditable is called again so
                // its exception reaches the catch and its message shows. Other refusals return
                // false without a message.
                if (!CanMoveRecording(audioPath)) AssertPathEditable(audioPath);
                return false;
            }

            var original = _allItems.First(i => SamePath(i.AudioPath, audioPath));
            var isSelected = SamePath(Selected?.AudioPath, audioPath);
            if (isSelected)
            {
                // For the open recording, unsaved notes are saved first and the move is abandoned
                // if they stay unsaved. Playback is paused before the file moves.
                if (_detailDirty) { SaveEdits(); if (_detailDirty) return false; }
                PausePlayback();
            }

            var folder = folderKey == UnfiledKey ? null : folderKey[ProjectPrefix.Length..];
            // Unfiled means the recordings root; a project resolves to its folder. A folder
            // missing on disk throws, and the message becomes the status.
            var directory = folder is null ? _library.RecordingsDir : _folders.Resolve(folder);
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException(LocalizationService.T("项目文件夹已不存在。", "The project folder no longer exists."));
            LibraryFileOperations.Move(audioPath, directory);
            // Chat selection is keyed by path, so the old path is removed. It is not re-added
            // under the new path.
            _chatSelectedPaths.Remove(audioPath);
            var targetPath = Path.Combine(directory, Path.GetFileName(audioPath));
            // Keep the virtual-list row stable while the disk watcher refreshes the snapshot.
            var relocated = new LibraryItem(targetPath, folder, original.DisplayName, original.StartedAt,
                original.AudioBytes, original.SidecarState)
            {
                DurationSeconds = original.DurationSeconds,
                UserName = original.UserName,
                AutoTitle = original.AutoTitle,
                HasNotes = original.HasNotes
            };
            // A known duration is carried over to the new path with the byte count and the moved
            // file's write time.
            if (original.DurationSeconds > 0)
                _durations[targetPath] = (original.AudioBytes,
                    File.GetLastWriteTimeUtc(targetPath), original.DurationSeconds);
            // The sidebar expands to the destination and persists that. The open recording is
            // reselected as the relocated item, and the list swaps the item by reference.
            ExpandTo(relocated);
            PersistExpandedFolders();
            if (isSelected) Selected = relocated;
            ApplyLocalChange(_allItems.Select(i => ReferenceEquals(i, original) ? relocated : i));
            _library.Poke();
            JobStatus = LocalizationService.T("录音已移动", "Recording moved");
            return true;
        }
        catch (Exception ex) { JobStatus = ex.Message; return false; }
    }

    /// <summary>Whether the selected recording's AI notes have timestamp chapters.</summary>
    public bool HasChapters => Chapters.Count > 0;

    /// <summary>
    /// When chapters exist, exactly one of these two flags is true, chosen by whether the cloud
    /// summary is non-blank. With no chapters, both are false.
    /// </summary>
    public bool HideCloudChapters => HasChapters && !string.IsNullOrWhiteSpace(CloudSummary);
    public bool HideLocalChapters => HasChapters && string.IsNullOrWhiteSpace(CloudSummary);

    /// <summary>The open recording's start wall-clock.</summary>
    public DateTimeOffset? RecordingStart => Selected is null ? null : _selectedStart;

    public string TranscriptCountText => Entries.Count > 0
        ? LocalizationService.T($"{Entries.Count} 条", $"{Entries.Count}") : "";

    private bool HasNotes => !string.IsNullOrWhiteSpace(CloudSummary) || !string.IsNullOrWhiteSpace(LocalSummary);

    private void RefreshChapters()
    {
        // Chapters come from the cloud summary when it is non-blank, otherwise from the local one.
        var chapters = SummaryChapters.Parse(!string.IsNullOrWhiteSpace(CloudSummary) ? CloudSummary : LocalSummary);
        if (!chapters.SequenceEqual(Chapters))
        {
            Chapters = chapters;
            OnPropertyChanged(nameof(Chapters));
            OnPropertyChanged(nameof(HasChapters));
        }
        // The hide flags are raised every time because they depend on CloudSummary even when the
        // chapter list is unchanged.
        OnPropertyChanged(nameof(HideCloudChapters));
        OnPropertyChanged(nameof(HideLocalChapters));
    }

    /// Speaker renames rewrite the transcript on disk; keep a detail view that is not holding
    /// unsaved notes in sync without making the library row active.
    public void ReloadAfterSpeakerNames(string audioPath)
    {
        // Reloads only when this recording is open and holds no unsaved notes. The library is
        // poked in every case.
        if (SamePath(Selected?.AudioPath, audioPath) && !_detailDirty)
            LoadDetail(Selected);
        _library.Poke();
    }

    /// <summary>Jump the shared player to a timestamp — and start playing.</summary>
    public void PlayFrom(double seconds)
    {
        try
        {
            // Uses the same clamp as SeekPlayback. Unlike it, this always starts playback, and it
            // starts the timer only if the player reports playing.
            var time = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, DurationSeconds)));
            _player.Seek(time, true);
            if (!_player.IsPlaying) _player.Play();
            PlaybackSeconds = time.TotalSeconds;
            PositionText = FormatPosition(time);
            IsPlaying = _player.IsPlaying;
            if (IsPlaying) _playerTick.Start();
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    /// <summary>
    /// Example: 75 s shows as "01:15", and 3725 s shows as "1:02:05".
    /// </summary>
    private static string FormatPosition(TimeSpan time)
        => time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");

    /// <summary>Stop cueing scrubbed positions while a slider thumb is being dragged.</summary>
    public void BeginPlaybackSeek() => _scrubbing = true;

    public void EndPlaybackSeek(double seconds)
    {
        // Ignored unless BeginPlaybackSeek came first. The flag is cleared before seeking so the
        // next tick resumes updating the position.
        if (!_scrubbing) return;
        _scrubbing = false;
        SeekPlayback(seconds);
    }

    /// <summary>
    /// Returns a message only when the selection is unchanged and the job note starts with
    /// "replaced" (ordinal). The wording depends on whether a live-caption backup exists. It
    /// appends the time from StartedAt to FinishedAt, or to now, then the GPU text; otherwise the
    /// result is null.
    /// </summary>
    private string? AutomaticJobStatus(PostProcessJob job, bool selectionChanged)
        => !selectionChanged && job.Note?.StartsWith("replaced", StringComparison.Ordinal) == true
            ? (LiveCaptionBackup.Exists(job.AudioPath)
                ? LocalizationService.T("已自动用本地模型重新转写；实时字幕的版本可在「转写」面板里恢复",
                    "Transcribed again automatically with the local model; the live captions can be restored from the Speech panel")
                : LocalizationService.T("已自动用本地模型转写", "Transcribed automatically with the local model"))
              + (job.StartedAt is { } started ? Took((job.FinishedAt ?? Now()) - started) : "") + OnGpu()
            : null;

    public WhisperModelManager? ModelManager { get; set; }

    /// <summary>The AI provider switcher, when wired — without it the Analysis section only
    /// offers the configured service.</summary>
    public AiServiceSwitcher? AiServices { get; set; }

    /// <summary>Asks the main window to open Settings — with <c>true</c> on the Speech page
    /// (paste an AWS key from the Speech panel), with <c>false</c> on the AI page (the Analysis
    /// panel's failed state).</summary>
    public event Action<bool>? ShowCloudSettingsRequested;

    public TranscribePanelViewModel CreateTranscribePanel()
    {
        // Settings are read once, so the panel holds a snapshot taken at creation.
        var settings = _settingsStore.Load();
        return new TranscribePanelViewModel(this, new TranscribePanelInput(
            TranscribePanelViewModel.ChoicesForThisMachine(ModelManager?.ModelsDirectory),
            settings.WhisperModel,
            settings.LocalOnlyMode,
            CloudSpeechConfigured(settings),
            HasLiveCaptionBackup));
    }

    private bool CloudSpeechConfigured(AppSettings settings)
    {
        bool Saved(string name)
        {
            // A credential that cannot be read counts as not saved.
            try { return PanelCredentials.Get(name).Length > 0; }
            catch (Exception) { return false; }
        }
        // All four are required: region, bucket, and both saved keys non-empty.
        return !string.IsNullOrWhiteSpace(settings.AwsTranscribeRegion)
            && !string.IsNullOrWhiteSpace(settings.AwsTranscribeBucket)
            && Saved("awsAccessKey") && Saved("awsSecretKey");
    }

    /// <summary>Whether the recording has the live-caption version set aside — what offers the
    /// restore.</summary>
    public bool HasLiveCaptionBackup
        => Selected is not null && LiveCaptionBackup.Exists(Selected.AudioPath);

    int ITranscribePanelHost.RecordingLanguageIndex
    {
        get => ForcedLanguageIndex;
        set => ForcedLanguageIndex = value;
    }

    public int ManualEditCount
    {
        get
        {
            if (Selected is null) return 0;
            // Reads the transcript from disk on every get, so unsaved in-view edits are not
            // counted. With no transcript the count is 0.
            var doc = TranscriptStore.LoadDoc(Selected.AudioPath);
            return doc is null ? 0 : doc.Entries.Count(entry => entry.IsEdited);
        }
    }

    /// <summary>Undo the last re-transcription by restoring the live captions that were set
    /// aside.</summary>
    public void RestoreLiveCaptions()
    {
        if (Selected is null) return;
        try
        {
            AssertEditable();
            // Refused while a job runs, and the message goes to the status line through the catch.
            if (JobRunning) throw new InvalidOperationException(
                LocalizationService.T("请等待当前任务完成后再修改", "Wait for processing to finish before editing"));
            if (_detailDirty)
            {
                SaveEdits();
                if (_detailDirty) return;
            }
            // Restore returning false means there was no backup to restore.
            if (!LiveCaptionBackup.Restore(Selected.AudioPath))
            {
                JobStatus = LocalizationService.T("这场录音没有保存实时字幕的版本", "This recording has no saved live captions");
                return;
            }
            // Also clears any earlier job error, since the captions are back in place.
            _library.Poke();          // re-read now
            LoadDetail(Selected);     // show the restored captions instead of the local version
            JobError = null;
            JobStatus = LocalizationService.T("已恢复实时字幕的版本", "Live captions restored");
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    public async Task TranscribeLocallyAsync(string model, bool translateToEnglish, bool overwriteConfirmed)
    {
        if (Selected is null || JobRunning) return;
        // Stops without a message when the license check fails.
        if (!_requireLicense()) return;
        try { AssertEditable(); }
        catch (Exception ex) { JobStatus = ex.Message; return; }   // recording/pipeline still in progress
        var path = Selected.AudioPath;
        // This is a two-step confirmation. The first call with manual edits only shows a warning,
        // and the caller must call again with overwriteConfirmed set to true.
        if (!overwriteConfirmed)
        {
            var count = ManualEditCount;
            if (count > 0)
            {
                JobStatus = LocalizationService.T(
                    $"注意：重新转写将覆盖 {count} 条人工修改，请再次确认",
                    $"Transcription will replace {count} manual edits. Confirm to continue.");
                return;
            }
        }
        if (_detailDirty) { SaveEdits(); if (_detailDirty) return; }  // don't transcribe over unsaved edits
        UseModel(model);
        // Translation is turned on only when asked for and the chosen model supports it.
        TranslateToEnglish = translateToEnglish && CurrentModelTranslates;
        ApplyForcedLanguage();
        // The || short-circuits, so a download starts only when the model file is absent. A failed
        // or cancelled download stops before queueing.
        var installed = WhisperModelManager.IsPresent(ModelManager?.ModelsDirectory
            ?? WhisperModelManager.DefaultDirectory, model)
                        || await DownloadModelAsync(path, model);
        if (!installed) return;
        _queue.Enqueue(path, false);
    }

    /// <summary>Runs the download the Transcribe action has just led the user into — the same
    /// per-recording status strip, cancel button and progress that re-transcription uses, so
    /// every model operation looks the same.</summary>
    private async Task<bool> DownloadModelAsync(string path, string model)
    {
        var name = WhisperModelManager.DisplayNameOf(model);
        var manager = ModelManager;
        // Without a manager there is nothing to download with, so the job error points to Settings
        // and the call returns false.
        if (manager is null)
            // The model is configured but absent, and Settings › AI is where downloads happen —
            // say so rather than offering a button that silently does nothing.
            { JobError = LocalizationService.T(
                $"{name} 还没有下载，请在 设置 › AI 里下载。",
                $"{name} is not downloaded yet. Download it in Settings › AI."); return false; }
        JobRunning = true;
        BeginJob(path, LocalizationService.T("下载 " + name + "…", "Downloading " + name + "…"));
        // Progress events are routed through Post before updating this path's status text.
        void OnProgress(string label, long received, long total)
            => Post(() => SetJobText(path, SummaryStatus.Download(label, received, total).Text()));
        // The handler is attached for this download only and removed in finally, so later
        // downloads do not write into this recording's strip.
        manager.Progress += OnProgress;
        try
        {
            await manager.DownloadAsync(model, WhisperModelManager.WantsGpuFormat(model));
            EndJob(path, null, null);
            return true;
        }
        catch (OperationCanceledException) { EndJob(path, LocalizationService.T("模型下载已取消", "Model download canceled"), null); return false; }
        catch (Exception ex) { EndJob(path, null, LocalizationService.T(name + " 下载失败：", name + " could not be downloaded: ") + ex.Message); return false; }
        finally
        {
            manager.Progress -= OnProgress;
            // Recomputed from the queue rather than set to false, because a queued job for the
            // open recording may still be running.
            JobRunning = Selected is not null && IsWorking(_queue.JobFor(Selected.AudioPath));
        }
    }

    /// <summary>Re-transcribe the selected recording in the cloud; a confirmed overwrite is
    /// remembered for the command.</summary>
    public void TranscribeInCloud(bool overwriteConfirmed)
    {
        // The flag is only ever set here, never cleared.
        if (overwriteConfirmed) _confirmedOverwrite = true;
        TranscribeCloudCommand.Execute(null);
    }

    public void ConfigureCloudSpeech() => ShowCloudSettingsRequested?.Invoke(true);

    /// <summary>
    /// The panel receives delegates: one reads the choices, one activates a service by label (false
    /// when no switcher is wired), and one probes the local model server and reports whether it is
    /// Ok.
    /// </summary>
    public AnalysisPanelViewModel CreateAnalysisPanel()
        => new(this,
            ReadAiServices,
            label => AiServices?.Activate(label) ?? false,
            async () => (await HealthCheckService.CheckOllamaAsync(_settingsStore.Load().Cloud)).State == HealthState.Ok);

    /// <summary>What the Analysis section's choices and defaults are read from, kept separate so
    /// panel construction is testable without an app host.</summary>
    private AnalysisPanelInput ReadAiServices()
    {
        var cloud = _settingsStore.Load().Cloud;
        var label = AiServiceSwitcher.CurrentLabel(cloud);
        var model = AiServiceSwitcher.CurrentModel(cloud);
        if (AiServices is { } services)
            return new AnalysisPanelInput(services.State(), services.Usable(), label, model, cloud.OllamaModel);
        // Without a switcher, the only choice is the saved service. An empty label gives no
        // choices and the Unconfigured state.
        var configured = label.Length == 0 ? [] : (IReadOnlyList<AiServiceChoice>)new[] { new AiServiceChoice(label, model, true, false) };
        return new AnalysisPanelInput(
            label.Length == 0 ? AiServiceState.Unconfigured : AiServiceState.Ready, configured,
            label, model, cloud.OllamaModel);
    }

    /// <summary>
    /// Both interface calls route through the generated commands.
    /// </summary>
    void IAnalysisPanelHost.AnalyzeInCloud() => AnalyzeCommand.Execute(null);
    void IAnalysisPanelHost.AnalyzeLocally() => AnalyzeLocallyCommand.Execute(null);

    public void ConfigureAi() => ShowCloudSettingsRequested?.Invoke(false);
}
