/*
 * These are the commands of the history and library view model. They reorder and sort projects,
 * import, move, delete and restore recordings, and run the AI chat, rewrites, transcription,
 * speaker identification and local summaries. Nearly every command catches its own exceptions and
 * shows the message in JobStatus or ChatStatus. Commands that change a recording first call
 * AssertEditable and save any dirty detail edits, and they stop if the save leaves the buffer
 * dirty. Long AI work shares the Analyzing flag with _analysisCts and _analysisPath. Chat shares
 * Asking with _chatCts. Each of these is cleared in a finally block.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.App.ViewModels;

/// <summary>Library, history, transcript editing, post-processing and playback ViewModel.</summary>
public partial class HistoryViewModel
{
    /// <summary>
    /// Throws when the recording at path is in use. That means it is being recorded
    /// (case-insensitive match), it is the target of the cloud job or the current analysis, or its
    /// queue job is in the Decode, Remote, Mic or Analyze phase. Callers catch the exception and
    /// show its message.
    /// </summary>
    private void AssertPathEditable(string path)
    {
        var busy = string.Equals(_activeRecording(), path, StringComparison.OrdinalIgnoreCase)
            || path == _cloudJobPath || path == _analysisPath
            || _queue.JobFor(path)?.Phase is JobPhase.Decode or JobPhase.Remote or JobPhase.Mic or JobPhase.Analyze;
        if (busy)
            throw new InvalidOperationException(LocalizationService.T("请等待录音或任务完成后再修改。", "Wait for recording or processing to finish."));
    }

    [RelayCommand]
    private void MoveProjectUp() => ReorderProject(-1);

    [RelayCommand]
    private void MoveProjectDown() => ReorderProject(1);

    /// <summary>
    /// A delta of -1 moves the filtered project up and +1 moves it down. When no project is
    /// filtered there is nothing to reorder. Poke lets the library pick up the new order.
    /// </summary>
    private void ReorderProject(int delta)
    {
        var project = FilteredProject;
        if (project is null) return;
        try
        {
            _folders.Reorder(project, delta);
            _library.Poke();
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    [RelayCommand]
    private void SortProjects()
    {
        try
        {
            _folders.SortAlphabetically();
            _library.Poke();
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    public async Task ImportAsync(string path)
    {
        // id stays null if Start itself throws, so the catch only finishes an import entry that
        // was actually started.
        Guid? id = null;
        try
        {
            id = _imports.Start(Path.GetFileName(path));
            ReloadImports();
            JobStatus = LocalizationService.T("导入音视频…", "Importing audio/video…");
            // The default token means an import cannot be canceled from here.
            await new ImportService().ImportAsync(path, _library.RecordingsDir, default);
            _library.Poke();
            JobStatus = LocalizationService.T("已导入，可以选择转写", "Imported. Choose a transcription method.");
            // A null error marks the import entry as successful. The catch passes the exception
            // message instead, which marks it as failed.
            _imports.Finish(id.Value, null);
            ReloadImports();
        }
        catch (Exception ex)
        {
            JobStatus = LocalizationService.T("导入失败：", "Import failed: ") + ex.Message;
            if (id is { } started)
            {
                _imports.Finish(started, ex.Message);
                ReloadImports();
            }
        }
    }

    private void ReloadImports()
    {
        try
        {
            // The list is cleared and refilled from the store, so it always mirrors what Load
            // returns. A failing Load leaves it empty or partly filled.
            ImportJobs.Clear();
            foreach (var job in _imports.Load()) ImportJobs.Add(job);
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    [RelayCommand]
    private void MoveToUnfiled()
    {
        if (Selected is null) return;
        try
        {
            AssertEditable();
            // If SaveEdits leaves the buffer dirty, the save failed. The command stops instead of
            // moving a recording with unsaved edits.
            if (_detailDirty) { SaveEdits(); if (_detailDirty) return; }
            PausePlayback();
            // Recordings without a folder already sit in RecordingsDir, so only filed recordings
            // are moved.
            if (Selected.Folder is not null) LibraryFileOperations.Move(Selected.AudioPath, _library.RecordingsDir);
            _library.Poke();
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    [RelayCommand]
    private async Task DeleteRecording()
    {
        if (Selected is null || ConfirmDelete is null) return;
        // The path is captured before the confirmation await. The checks and the delete then act
        // on the recording that was confirmed, even if the selection changes while the dialog is
        // open.
        var path = Selected.AudioPath;
        try
        {
            AssertEditable();
            if (!await ConfirmDelete(LocalizationService.T("删除录音", "Delete recording"),
                    LocalizationService.T("将“" + Selected.DisplayName + "”移入资料库回收区？可以撤销最近一次删除。",
                        "Move “" + Selected.DisplayName + "” to the library trash? The latest deletion can be undone.")))
                return;
            // This is checked again after the dialog because a recording or job may have started
            // on this path during the wait.
            AssertPathEditable(path);
            if (_detailDirty) { SaveEdits(); if (_detailDirty) return; }
            PausePlayback();
            new LibraryTrashService(_settingsStore.Load().EffectiveLibraryRoot).Delete(path);
            // The deleted recording is dropped from the set used for chat selection.
            _chatSelectedPaths.Remove(path);
            // Any remaining edits belonged to the deleted recording, so the buffer is marked clean
            // before the selection is cleared.
            _detailDirty = false;
            // Nothing is selected after the rescan either, so the status line with its undo button
            // stays in view.
            _leaveUnselected = true;
            Selected = null;
            _library.Poke();
            JobStatus = LocalizationService.T("已移入回收区。", "Moved to the library trash.");
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    [RelayCommand]
    private void UndoDelete()
    {
        try
        {
            // RestoreLatest returns null when the trash holds nothing to undo. That case gets its
            // own status text.
            var restored = new LibraryTrashService(_settingsStore.Load().EffectiveLibraryRoot).RestoreLatest();
            _library.Poke();
            JobStatus = restored is null
                ? LocalizationService.T("没有可撤销的删除。", "No deletion to undo.")
                : LocalizationService.T("录音已恢复。", "Recording restored.");
        }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    [RelayCommand]
    private void RevealRecording()
    {
        if (Selected is null) return;
        // Windows uses explorer.exe. Every other system uses xdg-open.
        var info = new ProcessStartInfo(OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open") { UseShellExecute = true };
        // The quotes keep paths with spaces as one argument to /select; xdg-open opens the containing folder.
        info.Arguments = OperatingSystem.IsWindows() ? "/select,\"" + Selected.AudioPath + "\"" : "\"" + Path.GetDirectoryName(Selected.AudioPath) + "\"";
        try { Process.Start(info); }
        catch (Exception ex) { JobStatus = ex.Message; }
    }

    [RelayCommand]
    private async Task DeleteConversation()
    {
        // A conversation cannot be deleted while an answer is streaming, or when no chat service
        // or confirmation dialog is available.
        if (Conversation is null || Asking || _chat is null || ConfirmDelete is null) return;
        var chat = Conversation;
        try
        {
            if (!await ConfirmDelete(LocalizationService.T("删除对话", "Delete conversation"),
                    LocalizationService.T("删除对话“" + chat.DisplayTitle + "”？此操作不会删除录音。",
                        "Delete “" + chat.DisplayTitle + "”? Recordings will be kept.")))
                return;
            _chat.Delete(chat);
            Conversations.Remove(chat);
            // The first remaining conversation becomes current. If none remain, Conversation
            // becomes null.
            Conversation = Conversations.FirstOrDefault();
        }
        catch (Exception ex) { ChatStatus = ex.Message; }
    }

    [RelayCommand]
    private void ExportConversation()
    {
        if (Conversation is null) return;
        try
        {
            var dir = Path.Combine(_settingsStore.Load().EffectiveLibraryRoot, "exports");
            Directory.CreateDirectory(dir);
            // The file is named by the conversation id, so exporting the same conversation again
            // overwrites the earlier file.
            var file = Path.Combine(dir, $"chat-{Conversation.Id}.md");
            // Writes Markdown with the title as a level-one heading, then each message as a
            // level-two heading naming its role followed by its text. Blocks are separated by
            // blank lines. For title T with two messages, the file starts with "# T", then "## "
            // plus the first role, then that message's text, and so on.
            File.WriteAllText(file, "# " + Conversation.DisplayTitle + "\n\n"
                + string.Join("\n\n", Conversation.Messages.Select(m => "## " + m.Role + "\n\n" + m.Text)));
            ChatStatus = LocalizationService.T("已导出：" + file, "Exported: " + file);
        }
        catch (Exception ex) { ChatStatus = ex.Message; }
    }

    [RelayCommand]
    private void ReleaseChatScope() => ChatPinned = false;

    [RelayCommand]
    private void RenameConversation()
    {
        if (Conversation is null || _chat is null || Asking) return;
        // The trimmed title is set before saving, so it stays in memory even when Save fails.
        Conversation.Title = ConversationTitle.Trim();
        try
        {
            _chat.Save(Conversation);
            var index = Conversations.IndexOf(Conversation);
            // Assigning the same item at its own index raises a replace notification, so list
            // views redraw the new title.
            if (index >= 0) Conversations[index] = Conversation;
            NotifyChatHistory();
        }
        catch (Exception ex) { ChatStatus = ex.Message; }
    }

    [RelayCommand]
    private void NewConversation()
    {
        if (Asking) return;
        var conversation = new MeetingConversation
        {
            Scope = ChatScopeIndex == 2 ? "全部" : ChatScopeIndex == 1 ? "项目" : ChatScopeIndex == 3 ? "选中" : "当前",
            CurrentRecordingName = Selected is null ? null : Path.GetFileName(Selected.AudioPath),
            FolderName = FolderFilter == AllKey ? Selected?.Folder : FilteredProject,
            SelectedRecordingNames = _allItems.Where(i => i.ChatSelected).Select(i => Path.GetFileName(i.AudioPath)).ToList(),
            Title = "",
        };
        // Without a chat service the conversation is only kept in memory. A failed save returns
        // before the conversation is listed.
        try { _chat?.Save(conversation); }
        catch (Exception ex) { ChatStatus = ex.Message; return; }
        Conversations.Insert(0, conversation);
        Conversation = conversation;
    }

    [RelayCommand]
    private async Task Ask()
    {
        if (_chat is null || string.IsNullOrWhiteSpace(Question) || Asking) return;
        // TryCommitEdits reports failures in JobStatus, and that message is copied to the chat
        // status.
        if (!TryCommitEdits()) { ChatStatus = JobStatus; return; }
        if (Conversation is null) NewConversation();
        // NewConversation can fail to create one, so this check is needed before continuing.
        if (Conversation is null) return;
        var chat = Conversation;
        var question = Question.Trim();
        var current = Selected;
        // A pinned conversation keeps the scope captured before its last answer. Only an unpinned
        // one takes the current scope, recording, folder and chat selection.
        if (!ChatPinned)
        {
            chat.Scope = ChatScopeIndex == 2 ? "全部" : ChatScopeIndex == 1 ? "项目" : ChatScopeIndex == 3 ? "选中" : "当前";
            chat.CurrentRecordingName = current is null ? null : Path.GetFileName(current.AudioPath);
            chat.FolderName = FolderFilter == AllKey ? current?.Folder : FilteredProject;
            chat.SelectedRecordingNames = _allItems.Where(i => i.ChatSelected).Select(i => Path.GetFileName(i.AudioPath)).ToList();
        }
        // The recordings sent to the AI follow ChatScopeIndex and are filtered against the
        // conversation's stored names. A null folder name is matched as "". A null current
        // recording name matches no file name, which leaves the list empty.
        var items = ChatScopeIndex switch
        {
            2 => _allItems,
            1 => _allItems.Where(i => FolderPath.Matches(i.Folder, chat.FolderName ?? "")).ToList(),
            3 => _allItems.Where(i => chat.SelectedRecordingNames.Contains(Path.GetFileName(i.AudioPath))).ToList(),
            _ => _allItems.Where(i => Path.GetFileName(i.AudioPath) == chat.CurrentRecordingName).ToList(),
        };
        Asking = true;
        StreamingAnswer = "";
        // The source is stored in _chatCts so CancelChat and CancelCloudWork can reach it. The
        // local copy lets finally dispose this exact instance.
        var cts = _chatCts = new CancellationTokenSource();
        ChatStatus = LocalizationService.T("AI 正在回答…", "AI is responding…");
        try
        {
            // Progress<T> raises its callback on the context it was created on, so the streamed
            // text is set on the UI thread. Reports still queued when the answer ends arrive after
            // the finally below, so they are dropped once Asking is cleared.
            await _chat.AskAsync(chat, question, items, cts.Token, new Progress<string>(text => { if (Asking) StreamingAnswer = text; }));
            // A successful answer pins the conversation, so later questions keep this scope until
            // ReleaseChatScope clears the pin.
            ChatPinned = true;
            // The user may switch conversations during the await. The visible messages and
            // question box are only refreshed if the answered conversation is still the current
            // one.
            if (ReferenceEquals(Conversation, chat))
            {
                Messages.Clear();
                foreach (var message in chat.Messages) Messages.Add(message);
                Question = "";
                var index = Conversations.IndexOf(chat);
                if (index >= 0) Conversations[index] = chat;
                NotifyChatHistory();
            }
            ChatStatus = null;
        }
        catch (Exception ex) { ChatStatus = ex.Message; }
        finally { Asking = false; StreamingAnswer = ""; cts.Dispose(); _chatCts = null; }
    }

    /// <summary>
    /// Does nothing when no answer is running.
    /// </summary>
    [RelayCommand]
    private void CancelChat() => _chatCts?.Cancel();

    /// <summary>
    /// Cancels any cloud job, chat answer and analysis or rewrite that is running. Queued local
    /// transcriptions are not touched here.
    /// </summary>
    public void CancelCloudWork()
    {
        _cloudJobCts?.Cancel();
        _chatCts?.Cancel();
        _analysisCts?.Cancel();
    }

    [RelayCommand]
    private async Task Rewrite(string source)
    {
        // Any source other than "local" rewrites the cloud summary.
        var text = source == "local" ? LocalSummary : CloudSummary;
        if (_chat is null || string.IsNullOrWhiteSpace(text) || Analyzing) return;
        if (!TryCommitEdits()) return;
        var instructions = new[]
        {
            LocalizationService.T("改写为可发送的邮件", "Rewrite as an e-mail that is ready to send"),
            LocalizationService.T("改写为 Slack 消息", "Rewrite as a Slack message"),
            LocalizationService.T("生成跟进邮件", "Write a follow-up e-mail"),
            LocalizationService.T("生成项目状态报告", "Write a project status report"),
            LocalizationService.T("翻译为中文", "Translate into Chinese"),
            RewriteInstruction,
        };
        Analyzing = true;
        // The rewrite shares _analysisCts and the Analyzing flag with local analysis and speaker
        // identification, so only one of them runs at a time.
        var cts = _analysisCts = new CancellationTokenSource();
        var path = Selected?.AudioPath;
        try
        {
            // The index is clamped to the six instructions. Index 5 is the user's own
            // RewriteInstruction, so a RewriteIndex of 7 becomes 5 and uses that free text.
            var result = await _chat.RewriteAsync(text, instructions[Math.Clamp(RewriteIndex, 0, 5)], cts.Token);
            // The result is dropped if the selection moved to another recording during the await.
            if (Selected?.AudioPath == path) RewriteResult = result;
        }
        catch (Exception ex) { JobStatus = ex.Message; }
        finally { Analyzing = false; cts.Dispose(); _analysisCts = null; }
    }

    /// <summary>Whether a queue job is in an active processing phase.</summary>
    private static bool IsWorking(PostProcessJob? job)
    {
        return job?.Phase is JobPhase.Decode or JobPhase.Remote or JobPhase.Mic or JobPhase.Merge
            or JobPhase.Analyze;
    }

    /// <summary>Rebind only when the job concerns the selected recording.</summary>
    internal void ApplyJob(PostProcessJob? job, bool selectionChanged = false)
    {
        // Jobs for other recordings are ignored. Only a null job resets the elapsed start, the
        // running flag and the status.
        if (job is null || Selected is null || !SamePath(job.AudioPath, Selected.AudioPath))
        {
            if (job is null)
            {
                _queueJobStart = null;
                // A status set by the timed job is left in place.
                if (_timedJobPath is null) JobStatus = null;
                JobRunning = _cloudJobCts is not null && SamePath(_cloudJobPath, Selected?.AudioPath);
                RefreshElapsed();
            }
            return;
        }
        // Queued and waiting jobs count as running, as does a cloud job on this recording.
        // WaitingForModel, Done, Failed and Canceled on their own do not.
        JobRunning = job.Phase is JobPhase.Pending or JobPhase.WaitingForRecording
                  || IsWorking(job) || (_cloudJobCts is not null && SamePath(_cloudJobPath, Selected.AudioPath));
        // The elapsed timer only measures working phases. In every other phase the start is
        // cleared.
        _queueJobStart = IsWorking(job) ? job.StartedAt : null;
        if (_queueJobStart is not null) StartElapsedTimer();
        RefreshElapsed();
        JobError = job.Phase == JobPhase.Failed ? LocalizationService.T("失败：" + job.Error, "Failed: " + job.Error) : null;
        // Done and Canceled texts are only shown when the call did not come from a selection
        // change, except for automatic jobs, which choose their own text. A missing FinishedAt
        // falls back to the current time. Any other case clears the status.
        JobStatus = job.Phase switch
        {
            JobPhase.Pending => LocalizationService.T("排队中…", "Queued…"),
            JobPhase.WaitingForRecording => LocalizationService.T("等待录音结束…", "Waiting for recording to finish…"),
            JobPhase.WaitingForModel => LocalizationService.T("等待模型下载", "Waiting for model download"),
            JobPhase.Decode => LocalizationService.T("解码中…", "Decoding…"),
            JobPhase.Remote => LocalizationService.T("转写对方声道… " + FormatSec(job.ProgressSeconds), "Transcribing remote track… " + FormatSec(job.ProgressSeconds)),
            JobPhase.Mic => LocalizationService.T("转写我的声道… " + FormatSec(job.ProgressSeconds), "Transcribing my track… " + FormatSec(job.ProgressSeconds)),
            JobPhase.Merge => LocalizationService.T("回声去重…", "Removing echoes…"),
            JobPhase.Analyze => LocalizationService.T("AI 分析中…", "AI is analyzing…"),
            JobPhase.Done when job.Automatic => AutomaticJobStatus(job, selectionChanged),
            JobPhase.Done when !selectionChanged && job.StartedAt is { } startedDone => LocalizationService.T("本地转写完成", "Local transcription complete") + Took((job.FinishedAt ?? Now()) - startedDone) + OnGpu(),
            JobPhase.Canceled when !selectionChanged => LocalizationService.T("已取消", "Canceled"),
            _ => null,
        };
        // A finished job rewrote the transcript, so the detail is reloaded unless it holds unsaved
        // edits.
        if (job.Phase == JobPhase.Done && !_detailDirty) LoadDetail(Selected);
    }

    private static string FormatSec(double s)
    {
        // For example, 75 seconds gives "01:15" and 3725 seconds gives "1:02:05". Hours appear
        // only from 3600 seconds up.
        var t = TimeSpan.FromSeconds(s);
        return t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
    }

    [RelayCommand]
    private void Transcribe()
    {
        if (!ReadyToTranscribe()) return;
        // Only the local queue is fed here. ReadyToTranscribe has already guaranteed that Selected
        // is not null.
        _queue.Enqueue(Selected!.AudioPath);
    }

    /// <summary>The checks and confirmation every transcription of the open recording passes
    /// first, local or in the cloud.</summary>
    private bool ReadyToTranscribe()
    {
        if (Selected is null) return false;
        if (!_requireLicense()) return false;
        // Retranscribing replaces every transcript edit. Never in one click: the first click
        // states the consequence, the second performs it.
        try { AssertEditable(); }
        catch (Exception ex) { JobStatus = ex.Message; return false; }
        // Counts the transcript entries that carry an edit time. A missing transcript counts as 0.
        var edited = TranscriptStore.LoadDoc(Selected.AudioPath)?.Entries.Count(e => e.EditedAt is not null) ?? 0;
        if (edited > 0 && !_confirmedOverwrite)
        {
            JobStatus = LocalizationService.T($"注意：重新转写将覆盖 {edited} 条人工修改（再次点击确认）", $"Transcription will replace {edited} manual edits. Click again to confirm.");
            _confirmedOverwrite = true;
            return false;
        }
        // The flag is reset on the confirming click, so the next retranscription asks again.
        _confirmedOverwrite = false;
        if (_detailDirty) { SaveEdits(); if (_detailDirty) return false; }
        // The language choice is written to the transcript before the job starts so the job
        // reads it.
        ApplyForcedLanguage();
        return true;
    }

    /// <summary>
    /// Uses the same two-step confirmation for notes. It proceeds when the chosen summary was never
    /// hand-edited, is blank, or was already warned about, and it resets the flag when it proceeds.
    /// One flag serves both local and cloud notes.
    /// </summary>
    private bool ConfirmNotesOverwrite(bool local)
    {
        var doc = Selected is null ? null : TranscriptStore.LoadDoc(Selected.AudioPath);
        var manual = local ? doc?.LocalSummaryEditedAt is not null
            : doc?.CloudSummaryEditedAt is not null;
        var notes = local ? doc?.LocalSummary : doc?.CloudSummary;
        if (!manual || string.IsNullOrWhiteSpace(notes) || _confirmedNotesOverwrite)
        {
            _confirmedNotesOverwrite = false;
            return true;
        }
        _confirmedNotesOverwrite = true;
        JobError = null;
        JobStatus = LocalizationService.T(
            "这份纪要被手工修改过，重新分析会覆盖它。再次选择同一项确认。",
            "These notes were edited by hand; analyzing again replaces them. Choose the same item again to confirm.");
        return false;
    }

    public string TranslationLabel => LocalizationService.T("本地转写时翻译为英语", "Translate to English with local transcription");

    private void ApplyForcedLanguage()
    {
        if (Selected is null) return;
        TranscriptStore.Mutate(Selected.AudioPath, doc =>
        {
            // Index 0 means no forced language, which stores null. Higher indexes are shifted by
            // one and clamped into Languages, so index 3 picks Languages[2].
            doc.AudioLanguage = ForcedLanguageIndex == 0 ? null : Languages[Math.Clamp(ForcedLanguageIndex - 1, 0, Languages.Length - 1)];
            doc.TranslateToEnglish = TranslateToEnglish;
        });
    }

    [RelayCommand]
    private void CancelJob()
    {
        // Cancels a running cloud job whatever its recording, plus the queue job of the selected
        // recording.
        _cloudJobCts?.Cancel();
        if (Selected is not null) _queue.Cancel(Selected.AudioPath);
    }

    [RelayCommand]
    private async Task IdentifySpeakers()
    {
        if (Selected is null || Analyzing) return;
        // Speaker recognition writes the transcript, so never over a dirty edit buffer.
        try
        {
            AssertEditable();
            if (_detailDirty) { SaveEdits(); if (_detailDirty) return; }
        }
        catch (Exception ex) { JobStatus = ex.Message; return; }
        var path = Selected.AudioPath;
        // _analysisPath marks this recording as busy for AssertPathEditable until the finally
        // clears it.
        _analysisPath = path;
        _analysisCts = new CancellationTokenSource();
        var cts = _analysisCts;
        Analyzing = true;
        BeginJob(path, LocalizationService.T("本地说话人识别中（首次需下载模型）…", "Identifying speakers locally (first use downloads models)…"));
        try
        {
            // The privacy policy reads LocalOnlyMode from the settings each time its delegate is
            // called, not once.
            var result = await new SpeakerRecognitionService(new PrivacyPolicy(() => _settingsStore.Load().LocalOnlyMode))
                .SeparateAsync(path, new Progress<string>(p => SetJobText(path, LocalizeProgress(p))), cts.Token);
            // The detail is only reloaded if the same recording is still open. The library is
            // poked either way so the list reflects the change.
            if (Selected?.AudioPath == path) LoadDetail(Selected);
            _library.Poke();
            var n = result.Speakers;
            // The message names the voice-recognised speakers only when at least one was
            // recognised.
            EndJob(path, result.Recognized > 0
                ? LocalizationService.T($"说话人分离完成，识别出 {n} 位对方说话人，其中 {result.Recognized} 位按声音认出", $"Speaker separation complete: {n} remote speakers, {result.Recognized} recognised by voice")
                : LocalizationService.T($"说话人分离完成，识别出 {n} 位对方说话人", $"Speaker separation complete: {n} remote speakers"));
        }
        catch (Exception ex) { EndJob(path, null, ex.Message); }
        finally { cts.Dispose(); _analysisCts = null; _analysisPath = null; Analyzing = false; }
    }

    [RelayCommand]
    private async Task AnalyzeLocally()
    {
        if (Selected is null || Analyzing) return;
        try { AssertEditable(); if (_detailDirty) { SaveEdits(); if (_detailDirty) return; } }
        catch (Exception ex) { JobStatus = ex.Message; return; }
        if (!ConfirmNotesOverwrite(local: true)) return;
        var path = Selected.AudioPath;
        _analysisPath = path;
        _analysisCts = new CancellationTokenSource();
        var cts = _analysisCts;
        Analyzing = true;
        BeginJob(path, LocalizationService.T("本地 AI 正在生成纪要…", "Local AI is summarizing…"));
        // The summary shown before streaming starts is kept, so it can be put back when the run is
        // canceled or fails.
        var previousLocal = LocalSummary;
        try
        {
            DetailTab = 0; // show tokens as they arrive
            var summary = await SummaryService.SummarizeLocallyAsync(path, _settingsStore.Load(), cts.Token,
                StreamInto(path, local: true), AnalysisStatus(path));
            // The saved summary is only written into the view if the recording is still selected.
            if (Selected?.AudioPath == path) SetSavedSummary(summary, local: true);
            _library.Poke();
            EndJob(path, LocalizationService.T("本地纪要完成", "Local summary complete"));
        }
        catch (OperationCanceledException)
        {
            RestoreSummary(path, previousLocal, true);
            EndJob(path, LocalizationService.T("AI 分析已取消", "AI analysis canceled"));
        }
        catch (Exception ex)
        {
            RestoreSummary(path, previousLocal, true);
            EndJob(path, null, LocalizationService.T("本地 AI 需要已运行的 Ollama 和已下载的模型：", "Local AI needs a running Ollama with a downloaded model: ") + ex.Message);
        }
        finally { cts.Dispose(); _analysisCts = null; _analysisPath = null; Analyzing = false; }
    }
}
