/*
 * Turns stored action items into list rows, reacts to rows being toggled or opened, saves the
 * window layout, and exposes derived properties for navigation, chat history, the recording detail
 * pane and the playback bar. RebuildActionRowsCore merges _actionItems with the done marks from
 * _actions, applies the search and grouping through ActionListing, and maps each projected row to
 * an ActionListRow. ActionToggled writes a row's state back to _actions and rebuilds the list.
 * Most properties here have no backing field, so helpers such as NotifyNavigation,
 * NotifyChatHistory and NotifySummaryLayout raise their change notifications. _detailDirty decides
 * whether switching sections or committing edits may go ahead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Cloud;
using Dallavel.Core;
using Dallavel.Core.Logic;

namespace Dallavel.App.ViewModels;

public partial class HistoryViewModel : ObservableObject, IDisposable, ITranscribePanelHost, IAnalysisPanelHost
{
    /// <summary>
    /// Rebuilds the whole action list and replaces ActionRows in one Reset, then refreshes the done
    /// and total tallies.
    /// </summary>
    private void RebuildActionRowsCore()
    {
        var marks = _actions.Marks();
        var input = _actionItems.Select(a =>
        {
            // An item without a mark counts as not done and has no completion time.
            marks.TryGetValue(a.Key, out var mark);
            return new ActionListing.Entry(a.AudioPath, a.Folder, a.RecordedAt,
                mark?.Done ?? false, mark?.DoneAt);
        }).ToArray();
        string query = ActionQuery.ToLowerInvariant();
        // A null filter means show everything; otherwise an index is kept when _actionSearch[i]
        // ordinally contains the lowercased query, so _actionSearch must line up index for index
        // with _actionItems.
        var visible = query.Length == 0 ? null
            : Enumerable.Range(0, input.Length).Where(i => _actionSearch[i].Contains(query, StringComparison.Ordinal)).ToArray();
        // Values 1 and 2 select Recording and State grouping; 0 and any other value fall back to
        // Folder.
        ActionListing.Mode mode = ActionGrouping switch
        {
            1 => ActionListing.Mode.Recording,
            2 => ActionListing.Mode.State,
            _ => ActionListing.Mode.Folder,
        };
        // For example, 0 becomes 1 and 45 becomes 30. The overdue header text reuses this value,
        // so the label always matches the threshold actually applied.
        int overdueDays = Math.Clamp(OverdueDays, 1, 30);
        var projected = ActionListing.Rows(input, mode, ShowCompleted, CompletedExpanded, overdueDays, Now(), visible);
        var rows = new List<ActionListRow>(projected.Count);
        foreach (var row in projected)
        {
            switch (row.Kind)
            {
                case ActionListing.RowKind.Overdue:
                    // Header rows get a false state and no toggle callback; only item rows carry
                    // ActionToggled.
                    rows.Add(new ActionListRow(row.Id, false, null)
                    {
                        IsHeader = true,
                        Title = LocalizationService.T("逾期", "Overdue"),
                        Detail = LocalizationService.T($"超过 {overdueDays} 天未完成", $"Open for more than {overdueDays} days"),
                    });
                    break;
                case ActionListing.RowKind.Pending:
                    rows.Add(new ActionListRow(row.Id, false, null)
                    {
                        IsHeader = true,
                        Title = LocalizationService.T("待办", "Pending"),
                        Trailing = row.Count.ToString(),
                    });
                    break;
                case ActionListing.RowKind.Completed:
                    rows.Add(new ActionListRow(row.Id, false, null)
                    {
                        IsHeader = true,
                        IsFold = true,
                        Expanded = row.Expanded,
                        Title = LocalizationService.T("已完成", "Completed"),
                        Trailing = row.Count.ToString(),
                    });
                    break;
                case ActionListing.RowKind.NoMatches:
                    rows.Add(new ActionListRow(row.Id, false, null)
                    {
                        IsHeader = true,
                        Detail = LocalizationService.T("全部完成", "All done"),
                    });
                    break;
                case ActionListing.RowKind.Group:
                    // row.First indexes the group's first item, which supplies the title and
                    // folder; a null folder shows as Unfiled.
                    var first = _actionItems[row.First];
                    string folder = first.Folder == null ? LocalizationService.T("未分类", "Unfiled") : FolderPath.Display(first.Folder);
                    rows.Add(new ActionListRow(row.Id, false, null)
                    {
                        IsHeader = true,
                        Title = mode == ActionListing.Mode.Recording ? first.RecordingTitle : folder,
                        Detail = mode == ActionListing.Mode.Recording
                            ? $"{folder} · {first.RecordedAt.LocalDateTime:MM-dd HH:mm}"
                            : LocalizationService.T($"{row.Recordings} 场录音", $"{row.Recordings} recording{(row.Recordings == 1 ? "" : "s")}"),
                        Trailing = row.PendingCount > 0
                            ? LocalizationService.T($"{row.PendingCount} 待办", $"{row.PendingCount} pending")
                            : "✓",
                    });
                    break;
                default:
                    {
                        // Every other row kind is treated as an item row; row.Index points into
                        // both _actionItems and input because input was built from _actionItems in
                        // the same order.
                        var item = _actionItems[row.Index];
                        var entry = input[row.Index];
                        rows.Add(new ActionListRow(row.Id, entry.Done, ActionToggled)
                        {
                            Item = item,
                            Title = item.Content,
                            Detail = $"{item.Owner} · {item.RecordingTitle}",
                            StateText = row.Tint switch
                            {
                                ActionListing.Tint.Overdue => LocalizationService.T("逾期", "Overdue"),
                                ActionListing.Tint.Completed => LocalizationService.T("已完成", "Completed"),
                                _ => LocalizationService.T("待办", "Pending"),
                            },
                            StateBrush = row.Tint switch
                            {
                                ActionListing.Tint.Overdue => Brushes.IndianRed,
                                ActionListing.Tint.Completed => Brushes.SeaGreen,
                                _ => Brushes.Gray,
                            },
                        });
                        break;
                    }
            }
        }
        ActionRows.Reset(rows);
        // The tally is taken from the unfiltered input, so the counts ignore the search text and
        // ShowCompleted.
        var tally = ActionListing.Count(input);
        _actionsDone = tally.Done;
        _actionsTotal = tally.Total;
        // _actionsDone and _actionsTotal are plain fields, so the texts built from them must be
        // raised by hand.
        OnPropertyChanged(nameof(ActionsCountText));
        OnPropertyChanged(nameof(ActionsPendingText));
    }

    private void ActionToggled(ActionListRow row, bool done)
    {
        // Header rows have no Item and are ignored. If SetDone throws, the message goes to
        // JobStatus and the list is still rebuilt.
        if (row.Item is null) return;
        try { _actions.SetDone(row.Item.Key, done); }
        catch (Exception ex) { JobStatus = ex.Message; }
        RebuildActionRows();
    }

    [RelayCommand]
    private void OpenAction(ActionListRow row)
    {
        var action = row.Item;
        if (action is null) return;
        // 回到录音并定位到对应时间戳 — 让行动项是跳转，而不是死胡同。
        LibrarySectionIndex = 0;
        FolderFilter = AllKey;
        SearchText = "";
        // If no library item has this audio path, Selected becomes null and no jump happens.
        Selected = _allItems.FirstOrDefault(i => i.AudioPath == action.AudioPath);
        string? clock = action.Timestamp;
        if (clock is not null && Selected is not null) JumpToClock(clock);
    }

    public event Action? ShowModelsRequested;

    [RelayCommand]
    private void OpenModels() => ShowModelsRequested?.Invoke();

    public Func<IReadOnlyList<LibraryItem>, Task>? ExportRequested { get; set; }

    /// <summary>
    /// Reads the settings from the store on every access.
    /// </summary>
    public AppSettings LayoutSettings => _settingsStore.Load();

    /// <summary>窗口点击关闭时调用。自动隐藏后的窗口宽度表示短暂停靠状态，不能覆盖
    /// 用户保存的窗口布局。</summary>
    public void SaveLayout(double width, double height, double sidebarWidth, double chatWidth, bool visible)
    {
        // Sizes are clamped, so a width of 800 is saved as 1000 and a height of 2400 is saved as
        // 2160.
        var settings = _settingsStore.Load();
        settings.HistoryWindowWidth = Math.Clamp(width, 1000, 3840);
        settings.HistoryWindowHeight = Math.Clamp(height, 580, 2160);
        // The sidebar width is stored only while the sidebar is visible, so a hidden sidebar keeps
        // its saved width.
        if (visible)
            settings.HistorySidebarWidth = Math.Clamp(sidebarWidth, 220, 460);
        // A chat width below 280, such as 0 from a collapsed pane, leaves the saved width
        // unchanged.
        if (chatWidth >= 280)
            settings.HistoryChatWidth = Math.Clamp(chatWidth, 280, 600);
        settings.HistorySidebarVisible = visible;
        // A failed save only sets a status message; the layout on disk stays as it was.
        try { _settingsStore.Save(settings); }
        catch
        {
            JobStatus = LocalizationService.T("窗口布局未保存，下次将使用原布局。",
                "Window layout could not be saved; the previous layout will be used.");
        }
    }

    public string SidebarToggleLabel => LocalizationService.T("侧栏", "Sidebar");
    public Func<string, Task<bool>>? ConfirmRemoveProject { get; set; }
    public Func<string, string, Task<bool>>? ConfirmDelete { get; set; }
    public bool IsRecordingsSection => LibrarySectionIndex == 0;
    public bool IsChatsSection => LibrarySectionIndex == 1;
    public bool IsActionsSection => LibrarySectionIndex == 2;
    public bool IsInlineChatVisible => IsRecordingsSection && ShowInlineChat;
    /// <summary>
    /// While the inline chat is hidden, its column, splitter and minimum width are all zero, so the
    /// layout gives it no space.
    /// </summary>
    public GridLength InlineChatWidth => new(IsInlineChatVisible ? _preferredChatWidth : 0);
    public GridLength InlineChatSplitterWidth => new(IsInlineChatVisible ? 5 : 0);
    public double InlineChatMinWidth => IsInlineChatVisible ? 240 : 0;

    public string RecordingsNavTitle => LocalizationService.T("录音", "Audio");
    public string ChatsNavTitle => LocalizationService.T("AI 对话", "AI Chat");
    public string ActionsNavTitle => LocalizationService.T("行动项", "Tasks");
    public bool ShowNotes => EditNotes || !string.IsNullOrWhiteSpace(Notes);
    public bool ShowTranscriptReadOnly => !EditTranscript;

    [RelayCommand]
    private void SwitchLibrarySection(string section)
    {
        // Pending edits are saved first; if the save leaves them dirty, the section does not
        // change.
        if (_detailDirty)
        {
            SaveEdits();
            if (_detailDirty) return;
        }
        // "chats" maps to 1 and "actions" to 2; any other string, including unknown ones, goes to
        // recordings.
        LibrarySectionIndex = section == "chats" ? 1 : section == "actions" ? 2 : 0;
    }

    [RelayCommand]
    private void ToggleInlineChat()
    {
        // On closing, remembers the current conversation only if it has messages. On opening, a
        // new conversation with scope 0 is started unless that remembered conversation is still
        // current and not empty.
        if (ShowInlineChat)
            _collapsedConversation = Conversation is { Messages.Count: > 0 } current ? current.Id : null;
        else if (Conversation is null || Conversation.Id != _collapsedConversation || Conversation.Messages.Count == 0)
        {
            ChatScopeIndex = 0;
            NewConversation();
        }
        ShowInlineChat = !ShowInlineChat;
    }

    [RelayCommand]
    private void NewHistoryConversation()
    {
        // Starts the conversation with scope 2 and then shows the chats section.
        ChatScopeIndex = 2;
        NewConversation();
        LibrarySectionIndex = 1;
    }

    private void NotifyNavigation()
    {
        // These properties all derive from LibrarySectionIndex or ShowInlineChat, so they are
        // raised together.
        foreach (string name in new[] { nameof(IsRecordingsSection), nameof(IsChatsSection), nameof(IsActionsSection),
            nameof(IsInlineChatVisible), nameof(InlineChatWidth), nameof(InlineChatSplitterWidth), nameof(InlineChatMinWidth) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// A blank search shows every conversation; otherwise the trimmed text is matched without case
    /// against the title or any message. The results are sorted newest first and copied into an
    /// array on each read.
    /// </summary>
    public IEnumerable<MeetingConversation> FilteredConversations
        => Conversations.Where(c => string.IsNullOrWhiteSpace(ChatSearchText)
            || c.DisplayTitle.Contains(ChatSearchText.Trim(), StringComparison.OrdinalIgnoreCase)
            || c.Messages.Any(m => m.Text.Contains(ChatSearchText.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(c => c.UpdatedAt).ToArray();
    public bool NoChatHistory => !FilteredConversations.Any();
    private void NotifyChatHistory()
    {
        OnPropertyChanged(nameof(FilteredConversations));
        OnPropertyChanged(nameof(NoChatHistory));
        OnPropertyChanged(nameof(ChatsCountText));
    }
    /// <summary>
    /// SortIndex 0 and any unlisted value show descending date.
    /// </summary>
    public string SortLabel => SortIndex switch
    {
        1 => LocalizationService.T("日期 ↑", "Date ↑"),
        2 => LocalizationService.T("时长", "Duration"),
        3 => LocalizationService.T("名称", "Name"),
        _ => LocalizationService.T("日期 ↓", "Date ↓"),
    };
    public double RibbonCaptionSize => LocalizationService.IsEnglish ? 10 : 11;
    public string AnalyzeCaption => LocalizationService.T("AI 分析", "AI");
    public string TranscribeCaption => LocalizationService.T("转写", "Speech");
    public string SpeakersCaption => LocalizationService.T("说话人", "Voices");
    /// <summary>
    /// A FolderFilter that starts with ProjectPrefix selects a project, and FilteredProject is the
    /// rest of the string.
    /// </summary>
    public bool IsProject => FolderFilter.StartsWith(ProjectPrefix, StringComparison.Ordinal);
    public string? FilteredProject => IsProject
        ? FolderFilter[ProjectPrefix.Length..]
        : null;
    public bool ShowChatChecks => ChatScopeIndex == 3;
    public int ChatSelectedCount => _chatSelectedPaths.Count;
    /// <summary>
    /// A pinned scope takes priority. Scope index 3 shows the checked count; any other scope
    /// follows the selection.
    /// </summary>
    public string ChatScopeLabel => !ChatPinned ? (!ShowChatChecks
            ? LocalizationService.T("范围跟随当前选择", "Scope follows your selection")
            : LocalizationService.T($"已选择 {ChatSelectedCount} 段录音", $"{ChatSelectedCount} recordings selected"))
        : LocalizationService.T("范围已固定到此对话", "Scope pinned to this conversation");

    // ---------------- 录音详情 ----------------

    public bool HasRecording => Selected is not null;
    public bool HasTranscript => HasRecording && Entries.Count > 0;
    public bool CanAnalyze => HasTranscript && !Analyzing;
    public bool ShowCloudSummary => !string.IsNullOrWhiteSpace(CloudSummary) || EditSummary;
    /// <summary>
    /// In edit mode the local section appears only when LocalSummary is not null, even if it is an
    /// empty string.
    /// </summary>
    public bool ShowLocalSummary => !string.IsNullOrWhiteSpace(LocalSummary) || (EditSummary && LocalSummary is not null);
    public bool HasRewriteResult => !string.IsNullOrWhiteSpace(RewriteResult);
    public bool ShowSummaryPlaceholder => !ShowCloudSummary && !ShowLocalSummary && !HasRewriteResult;
    public bool ShowJobStatus => !string.IsNullOrWhiteSpace(JobStatus) || ShowJobError;
    public bool ShowDetailStatus => HasRecording && !string.IsNullOrWhiteSpace(DetailStatus);
    public bool HasActiveTask => JobRunning || Analyzing;
    public bool HasUnsavedChanges => _detailDirty;

    /// <summary>有任务运行时、或所选录音正在录制时不可编辑。</summary>
    public bool CanEdit => HasRecording && !HasActiveTask && !string.Equals(_activeRecording(), Selected?.AudioPath, StringComparison.OrdinalIgnoreCase);
    public string EditStatus => HasRecording ? HasUnsavedChanges
        ? LocalizationService.T("有未保存的修改", "Unsaved changes")
        : LocalizationService.T("已保存", "Saved") : "";

    private void NotifySummaryLayout()
    {
        RefreshChapters();
        OnPropertyChanged(nameof(ShowCloudSummary));
        OnPropertyChanged(nameof(ShowLocalSummary));
        OnPropertyChanged(nameof(HasRewriteResult));
        OnPropertyChanged(nameof(ShowSummaryPlaceholder));
    }
    private void SetDetailDirty(bool value)
    {
        // HasUnsavedChanges and EditStatus read _detailDirty, so both are raised whenever it
        // changes.
        _detailDirty = value;
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(EditStatus));
    }

    private void MarkDetailDirty()
    {
        // Changes made while _loadingDetail is set come from loading a recording, not from the
        // user, so they do not mark the detail dirty.
        if (!_loadingDetail) SetDetailDirty(true);
    }

    /// <summary>切换到播放器或窗格入口之前，把未保存的内置编辑提交。失败时保持 false，
    /// 编辑仍留在界面上，调用方应停止原本要做的切换。</summary>
    public bool TryCommitEdits()
    {
        // Returns true only when no unsaved edits remain after the save attempt.
        if (_detailDirty) SaveEdits();
        return !_detailDirty;
    }

    public string SummaryPlaceholderTitle => HasRecording
        ? LocalizationService.T("还没有会议纪要", "No meeting notes yet")
        : LocalizationService.T("选择一场录音", "Select a recording");
    public string SummaryPlaceholderHint => HasRecording
        ? (HasTranscript
            ? LocalizationService.T("从顶部「AI 分析」选择云端或本地，生成会议纪要。",
                "Choose cloud or local analysis from AI Analysis in the toolbar.")
            : LocalizationService.T("先从顶部「转写」识别录音，再生成会议纪要。",
                "Transcribe the recording from the toolbar, then generate meeting notes."))
        : LocalizationService.T("从左侧选择录音，查看转写、纪要与笔记。",
            "Choose a recording from the sidebar to review its transcript, notes and summary.");

    public event Action<EntryRow>? FollowEntryRequested;
    public event Action<LibraryTreeRow>? RevealRecordingRequested;


    // ---------------- 进度条 ----------------
    public string TotalTimeText => FormatPosition(TimeSpan.FromSeconds(Math.Max(0, DurationSeconds)));
    public string FollowLabel => LocalizationService.T("跟随播放", "Follow playback");
    public bool CanPlay => HasRecording && !PlayerLoading;
    /// <summary>
    /// The system-only and mic-only buttons depend on whether the player supports that mix, not on
    /// whether a recording is selected.
    /// </summary>
    public bool CanPlaySystem => !PlayerLoading && _player.SupportsMix(PlayerMix.SystemOnly);
    public bool CanPlayMic => !PlayerLoading && _player.SupportsMix(PlayerMix.MicOnly);
}
