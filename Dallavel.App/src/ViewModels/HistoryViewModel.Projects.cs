/*
 * Builds the library sidebar, a tree of nested projects and their recordings, and runs the project
 * commands that create, move into, rename and remove projects. Recordings flow from _allItems
 * through SearchMatches, which caches its result per query and source list, into RebuildSidebar.
 * RebuildSidebar takes the project list from FolderOptions, so RefreshFolderOptions has to run
 * before it for new or removed folders to appear. Project commands change disk through _folders,
 * adjust and persist _expandedFolders, then call Rescan or ApplyLocalChange and rebuild the tree.
 * ProbeStep drives the same properties and commands from a verb and an argument and returns a
 * short text summary of the resulting state.
 */
using System.Globalization;
using System.IO;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.App.ViewModels;

public partial class HistoryViewModel : ObservableObject, IDisposable, ITranscribePanelHost, IAnalysisPanelHost
{
    /// <summary>
    /// Each verb performs one UI action through the bound properties or commands and answers with a
    /// summary, or null when there is nothing to report. For toggle and grouping the argument must
    /// be a decimal integer, because int.Parse throws on anything else.
    /// </summary>
    internal string? ProbeStep(string verb, string argument)
    {
        switch (verb)
        {
            case "section":
                // Sets the section index to 2 for actions, 1 for chats and 0 for any other
                // argument; the summary below follows the same mapping.
                LibrarySectionIndex = argument == "actions" ? 2 : argument == "chats" ? 1 : 0;
                return argument switch
                {
                    "actions" => $"{ActionRows.Count} rows, {ActionsCountText}",
                    "chats" => $"{Conversations.Count} chats",
                    _ => $"{Items.Count} recordings",
                };
            case "toggle":
            {
                // The index counts item rows only and skips headings, so "0" picks the first
                // action item even when a heading comes before it. An index past the end or below
                // zero yields null, which gives "no such row".
                var row = ActionRows.Where(r => r.IsItem).ElementAtOrDefault(int.Parse(argument));
                if (row is null) return "no such row";
                row.Done = !row.Done;
                return (row.Done ? "ticked" : "unticked") + ", " + ActionsCountText;
            }
            case "completed":
                // Grouping 0 shows completed items in a collapsible section, and other groupings
                // filter them out instead. Any argument other than "on" turns the setting off.
                if (ActionGrouping == 0) CompletedExpanded = argument == "on";
                else ShowCompleted = argument == "on";
                return $"{ActionRows.Count} rows";
            case "grouping":
                ActionGrouping = int.Parse(argument);
                return $"{ActionRows.Count} rows, {ActionRows.Count(r => r.IsHeader)} headings";
            case "query":
                ActionQuery = argument;
                return $"{ActionRows.Count(r => r.IsItem)} items";
            case "select":
                FolderFilter = AllKey;
                SearchText = "";
                // The folder filter and the search are cleared first so the recording is in scope.
                // Matching is by file name alone, so when two folders hold the same name the first
                // in _allItems wins.
                Selected = _allItems.FirstOrDefault(i => Path.GetFileName(i.AudioPath) == argument);
                return Selected is null ? "not found" : $"{Entries.Count} lines, {DocumentRows.Count} in the list";
            case "tab":
                DetailTab = argument == "transcript" ? 1 : 0;
                return $"{DocumentRows.Count} in the list";
            case "find":
                // Resets the cursor so that the first "next" after a new search lands on the first
                // match.
                _probeFind = -1;
                if (argument.Length == 0)
                {
                    FindText = "";
                    ShowFind = false;
                    return null;
                }
                ShowFind = true;
                FindText = argument;
                return $"{FindMatches.Count} matches";
            case "next":
            {
                var matches = FindMatches;
                if (matches.Count == 0) return "no matches";
                // The cursor wraps around. With 3 matches it goes -1, 0, 1, 2 and then back to 0,
                // and the reported line number is one-based.
                _probeFind = (_probeFind + 1) % matches.Count;
                MarkFound(matches[_probeFind]);
                FollowEntryRequested?.Invoke(matches[_probeFind]);
                return $"line {matches[_probeFind].Index + 1}";
            }
            case "jump":
                JumpToClock(argument);
                // _foundRow is whatever JumpToClock marked; while it is null the step reports
                // nothing.
                return _foundRow is null ? null
                    : $"line {_foundRow.Index + 1} {_foundRow.TimeText}, {DocumentRows.Count} in the list";
            case "later":
                LoadLaterLinesCommand.Execute(null);
                return $"{DocumentRows.Count} in the list";
            case "earlier":
                LoadEarlierLinesCommand.Execute(null);
                return $"{DocumentRows.Count} in the list";
            case "expand":
                ExpandAllFoldersCommand.Execute(null);
                return $"{SidebarRows.Count} rows";
            case "play":
                TogglePlayCommand.Execute(null);
                return IsPlaying ? "playing" : "stopped";
            case "position":
                return $"{PositionText}, current line {(_currentPlaybackEntry is null ? 0 : _currentPlaybackEntry.Index + 1)} {_currentPlaybackEntry?.OffsetText} {_currentPlaybackEntry?.ClockText}";
            case "projects":
            {
                var shown = SidebarRows.Where(r => r.IsProject).Select(r => r.ProjectPath).ToList();
                return $"{shown.Count} projects shown: {string.Join(" | ", shown)}";
            }
            case "search":
                SearchText = argument;
                return $"{Items.Count} recordings";
            default:
                return "unknown step";
        }
    }

    /// <summary>
    /// Makes an immutable solid brush from a hex colour string; Color.Parse throws if the string
    /// cannot be parsed.
    /// </summary>
    static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex)).ToImmutable();

    /// <summary>
    /// Three-way scope: null means all recordings, the empty string means unfiled, and anything
    /// else is the filtered project path.
    /// </summary>
    string? ProjectSelection => FolderFilter == AllKey ? null : FolderFilter == UnfiledKey ? "" : FilteredProject;

    bool InScope(LibraryItem item) => FolderPath.Matches(item.Folder, ProjectSelection);

    /// <summary>
    /// Gives an empty string rather than "0", so a count badge shows nothing while the library is
    /// empty.
    /// </summary>
    public string RecordingsCountText => _allItems.Count > 0 ? _allItems.Count.ToString() : "";
    public string ChatsCountText => Conversations.Count > 0 ? Conversations.Count.ToString() : "";
    public string ActionsTabTip => LocalizationService.T("已完成 / 全部行动项", "Completed / all action items");

    /// <summary>
    /// Rebuilds the filter choices in a fixed order: "All" first, then one entry per folder in the
    /// order given, then "Unfiled" last.
    /// </summary>
    void RefreshFolderOptions(IEnumerable<string> folders)
    {
        FoldersMeta meta;
        // If the folder meta cannot be loaded, an empty meta is used instead, so every folder
        // falls back to blue.
        try { meta = _folders.Load(); }
        catch { meta = new FoldersMeta(); }
        FolderOptions.Clear();
        FolderOptions.Add(new FolderOption(AllKey, LocalizationService.T("全部录音", "All recordings"), null, Brushes.Gray, 1));
        foreach (var folder in folders)
        {
            // A folder without a stored colour gets "blue", and a colour key the palette does not
            // know also falls back to the blue brush.
            var key = FolderService.ColorOf(meta, folder) ?? "blue";
            FolderOptions.Add(new FolderOption(
                ProjectPrefix + folder,
                FolderPath.Name(folder),
                folder,
                PaletteBrushes.GetValueOrDefault(key, PaletteBrushes["blue"]),
                FolderPath.Depth(folder)));
        }
        FolderOptions.Add(new FolderOption(UnfiledKey, LocalizationService.T("未分类", "Unfiled"), null, Brushes.Gray, 1));
        // Keeps the current filter selected if it is still offered; otherwise it falls back to
        // "All" at index 0.
        FolderOption = FolderOptions.FirstOrDefault(f => f.Key == FolderFilter) ?? FolderOptions[0];
    }

    IReadOnlyList<LibraryItem> SearchMatches()
    {
        var query = SearchText.Trim();
        // A blank query (whitespace only counts as blank) returns the full list uncached.
        if (query.Length == 0) return _allItems;
        // The query and the source together, since either changing is a result changing.
        if (_matchQuery == query && _matchSource == _allItems) return _matchItems;
        // The match ignores case and checks the display name, then the file name, then the
        // transcript text. Because || short-circuits, the transcript is read only when the first
        // two miss.
        _matchItems = _allItems.Where(i => i.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                                        || Path.GetFileName(i.AudioPath).Contains(query, StringComparison.OrdinalIgnoreCase)
                                        || SearchableText(i).Contains(query, StringComparison.OrdinalIgnoreCase))
                           .ToList();
        _matchQuery = query;
        _matchSource = _allItems;
        return _matchItems;
    }

    // The key includes the file's own length and time, so new transcribed text is noticed
    // without anything having to clear the cache by hand.
    string SearchableText(LibraryItem item)
    {
        // Only recordings with a complete sidecar are searched. A missing transcript file also
        // gives empty text and is not cached.
        if (item.SidecarState != SidecarState.Complete) return "";
        var file = new FileInfo(TranscriptStore.JsonPathFor(item.AudioPath));
        if (!file.Exists) return "";
        if (_searchCache.TryGetValue(item.AudioPath, out var cached)
            && cached.Bytes == file.Length && cached.Modified == file.LastWriteTimeUtc)
            return cached.Text;
        // Notes come first, followed by each entry on its own line. For example, notes "x" and
        // entries "a" and "b" give "x\na\nb". A document that fails to load is cached as empty
        // text under the current file size and write time.
        var doc = TranscriptStore.LoadDoc(item.AudioPath);
        var text = doc is null ? ""
            : string.Join("\n", doc.Entries.Select(e => e.Text).Prepend(doc.Notes ?? ""));
        _searchCache[item.AudioPath] = (file.Length, file.LastWriteTimeUtc, text);
        return text;
    }

    /// <summary>
    /// Builds the whole sidebar row list from the filtered recordings. It then swaps that list into
    /// SidebarRows only when the rows differ, and updates the selected project row.
    /// </summary>
    void RebuildSidebar()
    {
        var query = SearchText.Trim();
        var items = SearchMatches();
        // "No matches" appears only while a query is active and yields nothing. An empty library
        // takes priority over it.
        SidebarEmptyMessage = _allItems.Count == 0
            ? LocalizationService.T("暂无录音", "No recordings yet")
            : query.Length > 0 && items.Count == 0
                ? LocalizationService.T("无匹配结果", "No matches")
                : null;
        var rows = new List<LibraryTreeRow>();
        // Only entries with a Name are projects; "All" and "Unfiled" have none.
        var projects = FolderOptions.Where(f => f.Name is not null).ToList();
        var known = projects.Select(f => f.Name!).ToHashSet(StringComparer.Ordinal);
        var children = projects.ToLookup(
            f => FolderPath.Parent(f.Name!) is { } parent && known.Contains(parent) ? parent : "");
        // Recordings with no folder are grouped under the empty key as well, which is where the
        // unfiled section reads them from.
        var direct = items.ToLookup(i => i.Folder ?? "");
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each recording counts toward its own folder and toward every ancestor reached through
        // FolderPath.Parent. For example, a recording in a sub-project adds one to that
        // sub-project and one to each project above it.
        foreach (var item in items)
            for (var level = item.Folder; level is not null; level = FolderPath.Parent(level))
                counts[level] = counts.GetValueOrDefault(level) + 1;
        var today = DateTime.Today;
        var weekStart = today.AddDays(-((7 + (int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek) % 7));
        // Recursive: it adds the project row, and when the project is expanded it adds the sorted
        // sub-projects, then a new-chat row, then its own recordings with the most recent activity
        // first.
        void Project(FolderOption folder, int level)
        {
            var key = ProjectPrefix + folder.Name;
            var childFolders = children[folder.Name!].OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
            // A project opens only if it has sub-projects or recordings of its own. It must also
            // be expanded by the user, be the current filter, or be under an active search, so
            // that matches inside it are visible.
            var expanded = (childFolders.Count > 0 || direct[folder.Name!].Any()) && (_expandedFolders.Contains(key) || FolderFilter == key || query.Length > 0);
            var row = SidebarRow(key, key, true, false, false);
            row.Title = folder.Label;
            row.Count = counts.GetValueOrDefault(folder.Name!);
            row.Color = folder.Color ?? Brushes.Gray;
            row.Depth = level;
            row.IsChosen = FolderFilter == key;
            row.IsExpanded = expanded;
            rows.Add(row);
            if (!expanded) return;
            var before = rows.Count;
            foreach (var child in childFolders) Project(child, level + 1);
            // The chat row is added only when the recursion above added sub-project rows, so a
            // project holding recordings alone gets none.
            if (rows.Count > before)
            {
                // Unique per project, unlike a shared "new chat" key: BatchObservableCollection
                // matches rows by identity, and two rows sharing the same key are indistinguishable
                // to the diff, which the list rejected at runtime once a second project showed one.
                var ownChat = Chat(key + ":chat", LocalizationService.T("新建对话", "New chat"));
                ownChat.Kind = LibraryRowKind.ProjectChatAction;
                ownChat.Depth = level + 1;
                ownChat.FolderKey = key;
                rows.Add(ownChat);
            }
            foreach (var item in direct[folder.Name!].OrderByDescending(i => ActivityDate(i, today)))
                rows.Add(Item(item, level + 1));
        }
        // Roots keep the order of FolderOptions, while sub-projects are sorted by ordinal name.
        foreach (var folder in children[""]) Project(folder, 0);
        // Unfiled is always the last group. Unlike a project, it can be expanded while empty, and
        // then shows a drop hint unless a search is running.
        var unfiledRow = SidebarRow("folder:__unfiled__", UnfiledKey, true, false, false);
        var unfiledItems = direct[""].ToList();
        unfiledRow.Title = LocalizationService.T("未分类", "Unfiled");
        unfiledRow.Count = unfiledItems.Count;
        unfiledRow.Color = Brushes.Gray;
        unfiledRow.Depth = 0;
        unfiledRow.IsChosen = FolderFilter == UnfiledKey;
        unfiledRow.IsExpanded = _expandedFolders.Contains(UnfiledKey) || query.Length > 0;
        rows.Add(unfiledRow);
        if (unfiledRow.IsExpanded)
        {
            if (unfiledItems.Count > 0)
                AddItems(UnfiledKey, unfiledItems, 0);
            else if (query.Length == 0)
            {
                var empty = SidebarRow("empty:__unfiled__", UnfiledKey, false, false, true);
                empty.Depth = 0;
                empty.Title = LocalizationService.T("拖录音到这里", "Drag recordings here");
                rows.Add(empty);
            }
        }
        // The flag is true only while the rows and selection are replaced. finally clears it even
        // if either step throws.
        _syncingSidebar = true;
        try
        {
            // Reset runs only when the rows differ element by element. The selection is the
            // project row whose key equals the filter, or null when no project is chosen.
            if (!SidebarRows.SequenceEqual(rows)) SidebarRows.Reset(rows);
            SidebarSelection = rows.FirstOrDefault(r => r.IsProject && r.FolderKey == FolderFilter);
        }
        finally { _syncingSidebar = false; }
        OnPropertyChanged(nameof(RecordingsCountText));

        void AddItems(string folderKey, IEnumerable<LibraryItem> source, int level)
        {
            foreach (var item in source.OrderByDescending(i => ActivityDate(i, today))) rows.Add(Item(item, level));
        }

        LibraryTreeRow Item(LibraryItem item, int level)
        {
            // Item rows carry no filter key, so they never count as folders.
            var row = SidebarRow(ItemKey(item.AudioPath), null, false, false, false);
            row.Title = item.DisplayName;
            row.SecondaryText = $"{item.CreatedAt:HH:mm}";
            row.BadgeText = null;
            row.RelativeTo(today);
            row.Depth = level;
            row.Item = item;
            // Marks the row of the currently selected recording by comparing paths with SamePath.
            row.IsChosen = SamePath(item.AudioPath, Selected?.AudioPath);
            row.NoteTip = item.HasNotes ? LocalizationService.T("有备注", "Has notes") : null;
            return row;
        }

        LibraryTreeRow Chat(string key, string title)
        {
            var row = SidebarRow(key, null, false, false, false);
            row.Title = title;
            row.Kind = LibraryRowKind.ChatsCategory;
            row.BadgeText = null;
            // A chat row shows as chosen only while the chats filter is active.
            row.IsChosen = FolderFilter == ChatsKey;
            return row;
        }
    }

    /// <summary>
    /// Clicking the chosen project again clears the filter back to all recordings. Choosing a new
    /// one expands it and persists the expanded set only if the key was new. Rows that are not
    /// folders are ignored.
    /// </summary>
    public void ChooseProject(LibraryTreeRow row)
    {
        if (!row.IsFolder) return;
        if (FolderFilter == row.FolderKey)
            FolderFilter = AllKey;
        else
        {
            FolderFilter = row.FolderKey!;
            if (_expandedFolders.Add(row.FolderKey!)) PersistExpandedFolders();
        }
        RebuildSidebar();
        LoadDurations();
    }

    /// <summary>
    /// Does nothing while a question is in progress. Otherwise it narrows to the project and
    /// rebuilds the sidebar before switching chat scope to 1 and starting a fresh conversation.
    /// </summary>
    public void StartProjectChat(string folderKey)
    {
        if (Asking) return;
        FolderFilter = folderKey;
        RebuildSidebar();
        ChatScopeIndex = 1;
        NewConversation();
        ShowInlineChat = true;
    }
    /// <summary>
    /// Unfiled recordings open the Unfiled group; filed ones open their folder and every ancestor.
    /// It returns whether any key was newly added.
    /// </summary>
    bool ExpandTo(LibraryItem item)
    {
        var changed = false;
        if (item.Folder is null) changed = _expandedFolders.Add(UnfiledKey);
        else
            for (var level = item.Folder; level is not null; level = FolderPath.Parent(level))
                changed |= _expandedFolders.Add(ProjectPrefix + level);
        return changed;
    }
    public string? NewProjectParent { get; set; }
    public Func<string, Task<bool>>? ConfirmArchive { get; set; }

    [RelayCommand]
    void CreateProject()
    {
        // The parent is cleared before any check, so it applies to this single attempt whether it
        // fails or succeeds.
        var parent = NewProjectParent;
        NewProjectParent = null;
        if (parent is not null && !FolderPath.CanHaveChildren(parent))
        {
            JobStatus = LocalizationService.T("项目最多三层，这里不能再建子项目。", "Projects nest three levels at most, so this one cannot hold another.");
            return;
        }
        try
        {
            // The new project and its parent are both expanded and persisted. The filter then
            // moves to the new project, and the library is poked after the sidebar is rebuilt.
            var path = _folders.Create(ProjectName, parent);
            _expandedFolders.Add(ProjectPrefix + path);
            if (parent is not null) _expandedFolders.Add(ProjectPrefix + parent);
            PersistExpandedFolders();
            ApplyLocalChange(_allItems, _folders.Ordered());
            FolderFilter = ProjectPrefix + path;
            RebuildSidebar();
            _library.Poke();
            JobStatus = LocalizationService.T("项目已创建", "Project created");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            JobStatus = LocalizationService.T("没有创建：同名项目已存在，或名称不可用", "Not created: a project of that name exists, or the name cannot be used");
        }
        catch (Exception ex)
        {
            JobStatus = ex.Message;
        }
    }

    string TypedProjectPath()
    {
        // Either slash separates levels, and levels that clean down to nothing are dropped. Zero
        // levels or more than MaxDepth throws InvalidOperationException, which the caller turns
        // into a status message.
        var levels = ProjectName.Replace('\\', '/').Split('/')
                              .Select(FolderPath.CleanName).Where(level => level.Length > 0).ToList();
        if (levels.Count == 0 || levels.Count > FolderPath.MaxDepth)
            throw new InvalidOperationException(LocalizationService.T("请输入有效的项目名称（最多三层）", "Enter a usable project name (three levels at most)"));
        return FolderPath.Join(levels);
    }

    [RelayCommand]
    void MoveToProject()
    {
        try
        {
            // Order matters: check editability, pause playback, then save pending edits. If the
            // save leaves edits still dirty, the move stops without a message.
            AssertEditable();
            PausePlayback();
            if (_detailDirty)
            {
                SaveEdits();
                if (_detailDirty) return;
            }
            var target = TypedProjectPath();
            string? parent = null;
            // Creates any missing level from the top down, so each parent exists before its child
            // is made.
            foreach (var level in FolderPath.Components(target))
            {
                var path = FolderPath.Child(level, parent);
                if (!Directory.Exists(_folders.Resolve(path))) _folders.Create(level, parent);
                parent = path;
            }
            var directory = _folders.Resolve(target);
            // In chat scope 3 every chat-selected recording moves; otherwise only the selected one
            // does.
            var targets = ChatScopeIndex == 3 ? _allItems.Where(i => i.ChatSelected).ToList()
                                              : [Selected!];
            // Every target is checked before any file moves, so one uneditable recording stops the
            // whole batch untouched.
            foreach (var item in targets) AssertPathEditable(item.AudioPath);
            var reselect = Selected is null ? null : Path.GetFileName(Selected.AudioPath);
            foreach (var item in targets)
            {
            // Recordings already in the target directory are skipped; the directories are compared
            // ignoring case. A moved path is dropped from the chat selection because the old path
            // no longer exists.
            if (!Path.GetDirectoryName(item.AudioPath)!.Equals(directory, StringComparison.OrdinalIgnoreCase))
            {
                LibraryFileOperations.Move(item.AudioPath, directory);
                _chatSelectedPaths.Remove(item.AudioPath);
            }
            }
            // The move succeeded: the target project belongs in somebody's
            // plan from now on, enough that it stays visible, expanded, and in the
            // saved meta even once this recording is its only member.
            for (var walk = target; walk is not null; walk = FolderPath.Parent(walk))
                _expandedFolders.Add(ProjectPrefix + walk);
            PersistExpandedFolders();
            // Reselects the open recording by file name inside the target project once the rescan
            // has run.
            Rescan(reselect is null ? null : (target, reselect));
            JobStatus = LocalizationService.T("录音已移动", "Recording moved");
        }
        catch (Exception ex)
        {
            JobStatus = ex.Message;
        }
    }

    void AssertProjectEditable(string path)
    {
        // Checks every recording in the project and its sub-projects, then saves pending edits. It
        // throws if they stay unsaved, and pauses playback only once all checks pass.
        foreach (var item in _allItems.Where(i => i.Folder is { } folder
                                                 && FolderPath.IsSameOrInside(folder, path)))
            AssertPathEditable(item.AudioPath);
        if (_detailDirty) SaveEdits();
        if (_detailDirty) throw new InvalidOperationException(LocalizationService.T("请先保存修改", "Save your changes first"));
        PausePlayback();
    }

    void Rescan((string Project, string FileName)? reselect = null)
    {
        // After the scan, the recording to reselect is found by exact folder and a file name that
        // ignores case. Selected changes only when it differs, with _detailDirty cleared before
        // the assignment. The snapshot is applied after that.
        var snapshot = _library.Scan();
        if (reselect is { } wanted)
        {
            var item = snapshot.Items.FirstOrDefault(i => i.Folder == wanted.Project
                                                 && string.Equals(Path.GetFileName(i.AudioPath), wanted.FileName, StringComparison.OrdinalIgnoreCase));
            if (item is not null && !SamePath(item.AudioPath, Selected?.AudioPath)) { _detailDirty = false; Selected = item; }
        }
        ApplySnapshot(snapshot);
        _library.Poke();
    }

    [RelayCommand]
    void RenameProject()
    {
        var path = FilteredProject;
        // Without a filtered project there is nothing to rename.
        if (path is null) return;
        try
        {
            AssertProjectEditable(path);
            // Notes the open recording's folder and file name when it lies in the renamed subtree,
            // so it can be found again under the new path.
            var selected = Selected is { Folder: { } f } && FolderPath.IsSameOrInside(f, path)
                ? (f, Path.GetFileName(Selected.AudioPath)) : ((string, string)?)null;
            // The old directory must be resolved before the rename, since afterwards the path no
            // longer resolves to it.
            var oldDirectory = _folders.Resolve(path);
            var newPath = _folders.Rename(path, ProjectName);
            var newDirectory = _folders.Resolve(newPath);
            foreach (var key in _expandedFolders.Where(k => k.StartsWith(ProjectPrefix, StringComparison.Ordinal)).ToArray())
            {
                var rekeyed = FolderPath.Rekeyed(key[ProjectPrefix.Length..], path, newPath);
                // Rekeyed gives null for keys outside the renamed subtree, and those keys are kept
                // as they are.
                if (rekeyed is null) continue;
                _expandedFolders.Remove(key);
                _expandedFolders.Add(ProjectPrefix + rekeyed);
            }
            PersistExpandedFolders();
            // Where the open chat pointed has to follow the project rather than read as point-less.
            try { _chat?.RenameProject(path, newPath); }
            catch (Exception chatError) { ChatStatus = chatError.Message; }
            // Saved meetings filed by project: those under the renamed project follow it.
            foreach (var meeting in Conversations)
            {
                if (meeting.FolderName is not { } saved) continue;
                if (FolderPath.Rekeyed(saved, path, newPath) is { } moved) meeting.FolderName = moved;
            }
            // Per-recording state is keyed by the recording's path, which the rename
            // changes for every recording inside, not just the open one.
            foreach (var key in _durations.Keys.Where(Inside).ToArray())
            {
                _durations[Rebased(key)] = _durations[key];
                _durations.Remove(key);
            }
            foreach (var key in _searchCache.Keys.Where(Inside).ToArray())
            {
                _searchCache[Rebased(key)] = _searchCache[key];
                _searchCache.Remove(key);
            }
            foreach (var key in _chatSelectedPaths.Where(Inside).ToArray())
            {
                _chatSelectedPaths.Remove(key);
                _chatSelectedPaths.Add(Rebased(key));
            }
            FolderFilter = ProjectPrefix + newPath;
            Rescan(selected is { } project ? (FolderPath.Rekeyed(project.Item1, path, newPath), project.Item2) : null);
            // The filter is assigned before Rescan and again after it, so it names the new path
            // when the sidebar is rebuilt.
            FolderFilter = ProjectPrefix + newPath;
            RebuildSidebar();
            JobStatus = LocalizationService.T("项目已重命名", "Project renamed");

            // The trailing separator keeps a sibling whose name starts with the old name from
            // being treated as inside. Rebased swaps the prefix: with old /lib/Work and new
            // /lib/Job, the key /lib/Work/a.m4a becomes /lib/Job/a.m4a.
            bool Inside(string key) => key.StartsWith(oldDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            string Rebased(string key) => newDirectory + key[oldDirectory.Length..];
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            JobStatus = LocalizationService.T("没有改名：同名项目已存在，或名称不可用", "Not renamed: a project of that name exists, or the name cannot be used");
        }
        catch (Exception ex)
        {
            JobStatus = ex.Message;
        }
    }

    /// <summary>
    /// Counts recordings in the project and its sub-projects, plus the sub-projects excluding the
    /// project itself. The destination named is the parent project, or Unfiled for a top-level
    /// project. The sub-project sentence appears only when there is at least one.
    /// </summary>
    string RemovalSummary(string path)
    {
        var recordings = _allItems.Count(i => i.Folder is { } folder && FolderPath.IsSameOrInside(folder, path));
        var subprojects = FolderOptions.Count(f => f.Name is { } p && p != path && FolderPath.IsSameOrInside(p, path));
        var target = FolderPath.Parent(path);
        var to = target is null ? "「未分类」" : "「" + FolderPath.Name(target) + "」";
        var toEnglish = target is null ? "Unfiled" : $"“{FolderPath.Name(target)}”";
        return LocalizationService.T(
            $"删除项目「{FolderPath.Name(path)}」？其中的 {recordings} 条录音（含子项目里的）"
            + $"会移到{to}，录音和转写都保留。"
            + (subprojects > 0 ? $"它的 {subprojects} 个子项目会一起删除。" : ""),
            $"Remove “{FolderPath.Name(path)}”? Its {recordings} recordings, those in sub-projects included, "
            + $"move to {toEnglish}; recordings and transcripts are kept."
            + (subprojects > 0 ? $" Its {subprojects} sub-projects are removed with it." : ""));
    }

    /// <summary>Removes the selected project and its sub-projects, keeping every recording,
    /// once the user has confirmed the move of those recordings to the parent.</summary>
    [RelayCommand]
    async Task RemoveProject()
    {
        var path = FilteredProject;
        // Removal needs a filtered project and a confirmation callback; without either it does
        // nothing.
        if (path is null || ConfirmRemoveProject is null) return;
        try
        {
            AssertProjectEditable(path);
            if (!await ConfirmRemoveProject(RemovalSummary(path)).ConfigureAwait(true)) return;
            // Checked again after the dialog, since other UI work can run while the confirmation
            // is awaited.
            AssertProjectEditable(path);
            // A selection inside the removed subtree is dropped, with its dirty flag cleared,
            // before the folders are removed.
            if (Selected is { Folder: { } f } && FolderPath.IsSameOrInside(f, path))
            {
                _detailDirty = false;
                Selected = null;
            }
            _folders.RemoveKeepingRecordings(path);
            // The subtree's expanded-state keys would otherwise linger in the saved meta
            // forever, expanding some unrelated project that later reuses one of the paths.
            foreach (var key in _expandedFolders.Where(key => key.StartsWith(ProjectPrefix, StringComparison.Ordinal)
                                                             && FolderPath.IsSameOrInside(key[ProjectPrefix.Length..], path)).ToArray())
                _expandedFolders.Remove(key);
            PersistExpandedFolders();
            // The filter goes back to all recordings before the rescan, because the removed
            // project can no longer be chosen.
            FolderFilter = AllKey;
            Rescan();
            JobStatus = LocalizationService.T("项目已删除，录音都保留。", "Project removed; its recordings were kept.");
        }
        catch (Exception ex)
        {
            JobStatus = ex.Message;
            // The library is poked on failure as well, since a removal may have changed files
            // before it threw.
            _library.Poke();
        }
    }
}
