using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallavel.Application;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dallavel.App.ViewModels;

/// <summary>
/// The Library view: where every past meeting lives, plus the persistent chat.
/// </summary>
public partial class HistoryViewModel : ObservableObject, IDisposable, ITranscribePanelHost, IAnalysisPanelHost
{
    /// <summary>
    /// Loads saved chats off the UI thread and applies them on it, only when they differ.
    /// </summary>
    void ReloadConversations()
    {
        if (_chat is null || Asking)
        {
            return;
        }
        // Each call bumps the counter, so an older load that finishes after a newer one sees a
        // stale number and is dropped.
        int generation = ++_chatsGeneration;
        // Captured so the background load uses this instance even if _chat is reassigned
        // meanwhile.
        var service = _chat;
        Task.Run(() =>
        {
            try
            {
                return service.LoadAll();
            }
            catch (Exception)
            {
                // Turning a failure into null keeps task.Result from throwing in the continuation.
                return null;
            }
        }).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            // Asking is checked again because an Ask may have started while the load ran.
            if (generation != _chatsGeneration || Asking)
            {
                return; // superseded by a newer reload, or mid-Ask.
            }
            var loaded = task.Result;
            if (loaded is null)
            {
                return; // load failed
            }
            // Pairs are compared by position, so the same chats in a new order count as a change.
            if (loaded.Count == Conversations.Count
                && loaded.Zip(Conversations).All(pair => pair.First.Id == pair.Second.Id
                    && pair.First.UpdatedAt == pair.Second.UpdatedAt
                    && pair.First.Messages.Count == pair.Second.Messages.Count))
            {
                return; // nothing changed; leave the list and its selection alone.
            }
            // Read before Reset replaces the items the selection points at.
            var keep = Conversation?.Id;
            Conversations.Reset(loaded);
            // Falls back to the first chat when the open one is gone, and to null when the list is
            // empty.
            Conversation = Conversations.FirstOrDefault(c => keep is not null && c.Id == keep) ?? Conversations.FirstOrDefault();
            NotifyChatHistory();
        }), TaskScheduler.Default);
    }

    [ObservableProperty]
    string _actionQuery;

    [ObservableProperty]
    int _actionGrouping;

    [ObservableProperty]
    int _overdueDays;

    [ObservableProperty]
    bool _showCompleted;

    [ObservableProperty]
    bool _completedExpanded;

    [ObservableProperty]
    int _librarySectionIndex;

    [ObservableProperty]
    bool _showInlineChat;

    [ObservableProperty]
    bool _editTranscript;

    [ObservableProperty]
    bool _editNotes;

    [ObservableProperty]
    string _chatSearchText;

    /// <summary>
    /// Which sidebar book/folder is selected. Null = All recordings (the inbox view).
    /// </summary>
    [ObservableProperty]
    LibraryTreeRow? _sidebarSelection;

    [ObservableProperty]
    string? _sidebarEmptyMessage;

    /// <summary>
    /// Where notes go: the org's notebook, or one of the user's own folders.
    /// </summary>
    [ObservableProperty]
    FolderOption _folderOption = FolderOption.Unset; // neutral until the user picks - no implicit Personal default

    /// <summary>Category dropdown colour - only meaningful when creating a category from the Library.</summary>
    [ObservableProperty]
    int _projectColorIndex;

    /// <summary>Drag-to-reorder sort index when creating categories.</summary>
    [ObservableProperty]
    int _sortIndex;

    /// <summary>Pin the open chat to the top of the chat history list.</summary>
    [ObservableProperty]
    bool _chatPinned;

    /// <summary>Name of the current chat.</summary>
    [ObservableProperty]
    string _conversationTitle = "Chat";

    [ObservableProperty]
    string _folderFilter;

    [ObservableProperty]
    string _projectName;

    [ObservableProperty]
    string _recordingTitle;

    [ObservableProperty]
    string _speakerNamesText;

    /// <summary>The question the user would type into the inline chat composer.</summary>
    [ObservableProperty]
    string _question = "";

    /// <summary>
    /// What to ask this meeting's AI about: just the current recording, or the whole
    /// meeting (every recording in its conversation).
    /// </summary>
    [ObservableProperty]
    int _chatScopeIndex;

    /// <summary>The chat currently shown in the inline panel.</summary>
    [ObservableProperty]
    MeetingConversation? _conversation;

    /// <summary>True while the model is answering.</summary>
    [ObservableProperty]
    bool _asking;

    /// <summary>Progress/notice text, empty when idle.</summary>
    [ObservableProperty]
    string? _chatStatus = "";

    [ObservableProperty]
    int _rewriteIndex;

    [ObservableProperty]
    string? _rewriteResult;

    [ObservableProperty]
    string _rewriteInstruction;

    [ObservableProperty]
    string _streamingAnswer;

    /// <summary>The pencil toggle for editing the summary.</summary>
    [ObservableProperty]
    bool _editSummary;

    [ObservableProperty]
    LibraryItem? _selected;
}
