using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallavel.App.Platform;
using Dallavel.App.ViewModels;
using Dallavel.Core.Logic;

namespace Dallavel.App.Windows;

public partial class HistoryWindow : Window
{
    // “新建项目” button — always creates a project at the root.
    private async void NewProjectClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm)
        {
            return;
        }
        var name = await PromptName(
            LocalizationService.T("新建项目", "New project"),
            "", null, false);
        if (name is null)
        {
            return;
        }
        // Cleared so that a parent left over from an earlier "New sub-project" does not turn this
        // into a child project.
        vm.NewProjectParent = null;
        vm.ProjectName = name;
        vm.CreateProjectCommand.Execute(null);
    }

    private async void MoveRecordingClicked(object? sender, RoutedEventArgs e)
    {
        await MoveRecording();
    }

    // Moves the active recording into a named project.
    private async Task MoveRecording()
    {
        if (DataContext is not HistoryViewModel vm || vm.Selected is null)
        {
            return;
        }
        // Captured before the await so the check after the prompt has something to compare
        // against.
        var audioPath = vm.Selected.AudioPath;
        var name = await PromptName(
            LocalizationService.T("移入项目", "Move to project"),
            vm.Selected.Folder ?? "",
            vm.FolderOptions.Where(f => f.Name is not null).Select(f => f.Name!).ToArray(), false);
        // The prompt is awaited, so the selection can change while it is open. Compare against the
        // path captured before the prompt (ignoring case) and drop the move if a different
        // recording is now selected; otherwise the name would be applied to the wrong recording.
        if (name is null ||
            !string.Equals(vm.Selected?.AudioPath, audioPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        vm.ProjectName = name;
        vm.MoveToProjectCommand.Execute(null);
    }

    private async void ProjectContextClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm || sender is not MenuItem item ||
            item.DataContext is not LibraryTreeRow row ||
            !row.IsFolder)
        {
            return;
        }
        var tag = item.Tag as string;
        if (tag == "chat")
        {
            // Chat is offered on every folder row, including non-project ones, so it is handled
            // before the project-only guard.
            vm.StartProjectChat(row.FolderKey);
            return;
        }

        // Everything below is a project-only action.
        if (!row.IsProject)
        {
            return;
        }
        // The parameterless commands below (up, down, remove, rename) are pointed at this project
        // through the folder filter, so it must be set before any of them runs.
        vm.FolderFilter = row.FolderKey;

        switch (tag)
        {
            case "sub":
                var subName = await PromptName(
                    LocalizationService.T("新建子项目", "New sub-project"), "", null, false);
                if (subName is null)
                {
                    return;
                }
                vm.NewProjectParent = row.ProjectPath;
                vm.ProjectName = subName;
                vm.CreateProjectCommand.Execute(null);
                break;
            case "archive":
                await vm.ArchiveByMonthCommand.ExecuteAsync(row.ProjectPath);
                break;
            // Acts on the project `row` was clicked on — skipped if the folder filter
            // moved elsewhere while the prompt was open.
            case "rename":
                var renamed = await PromptName(
                    LocalizationService.T("重命名项目", "Rename project"), row.Title, null, false);
                if (renamed is null || vm.FolderFilter != row.FolderKey)
                {
                    return;
                }
                vm.ProjectName = renamed;
                vm.RenameProjectCommand.Execute(null);
                break;
            case "up":
                vm.MoveProjectUpCommand.Execute(null);
                break;
            case "down":
                vm.MoveProjectDownCommand.Execute(null);
                break;
            case "remove": await vm.RemoveProjectCommand.ExecuteAsync(null); break;
            // Tags look like "color:3", which sets index 3. A suffix that is not a number leaves
            // the colour unchanged.
            case var t when t?.StartsWith("color:") == true:
                if (int.TryParse(t["color:".Length..], out var index))
                {
                    vm.ProjectColorIndex = index;
                }
                break;
        }
    }

    // Reveal a row, with a bounded number of attempts.
    private void RevealSidebarRow(LibraryTreeRow row)
    {
        // Three attempts at most, so a row that never appears cannot keep rescheduling.
        RevealSidebarRow(row, 3);
    }

    // The menu a project row's ⋯ button opens — the same menu as the right-click,
    // just anchored to the button.
    private void ProjectOptionsClicked(object? sender, RoutedEventArgs e)
    {
        // The ⋯ button opens the menu only for project rows. A right-click accepts any folder row.
        if (sender is Button { DataContext: LibraryTreeRow row } button && row.IsProject)
        {
            ProjectMenu(row).Open(button);
        }
    }

    private void ProjectContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is Control { DataContext: LibraryTreeRow row } control && row.IsFolder)
        {
            ProjectMenu(row).Open(control);
            e.Handled = true;
        }
    }

    // The row's menu: a colour swatch strip plus Rename / Delete — project
    // management without opening Manage projects. Recording rows get their own menu.

    private ContextMenu ProjectMenu(LibraryTreeRow row)
    {
        var vm = DataContext as HistoryViewModel;
        var current = vm?.ProjectColorName(row.FolderKey);
        var colors = new MenuItem { Header = LocalizationService.T("项目颜色", "Project color") };
        colors.Items.Add(ColorOption(LocalizationService.T("默认", "Default"), null, new Ellipse
        {
            Width = 12, Height = 12,
            Stroke = Brushes.Gray, StrokeThickness = 1.2
        }));
        colors.Items.Add(new Separator());
        // Each swatch passes its colour id as the value. The "Default" entry passes null.
        foreach (var (id, zh, en, hex) in ProjectColors)
        {
            colors.Items.Add(ColorOption(LocalizationService.T(zh, en), id,
                new Ellipse
                {
                    Width = 12, Height = 12,
                    Fill = new SolidColorBrush(Color.Parse(hex))
                }));
        }

        var menu = new ContextMenu();

        // Folder rows that are not projects get only the chat entry.
        if (!row.IsProject)
        {
            menu.Items.Add(MenuEntry(LocalizationService.T("AI 对话（未分类）", "AI chat (Unfiled)"), "chat"));
            return menu;
        }

        menu.Items.Add(MenuEntry(LocalizationService.T("AI 对话（此项目）", "AI chat (this project)"), "chat"));
        menu.Items.Add(new Separator());
        var projectPath = row.ProjectPath;
        // The row's path decides whether the project may have children. At the depth limit, a
        // disabled note replaces "New sub-project" and "Archive by month".
        if (projectPath != null && FolderPath.CanHaveChildren(projectPath))
        {
            menu.Items.Add(MenuEntry(LocalizationService.T("新建子项目…", "New sub-project…"), "sub"));
            menu.Items.Add(MenuEntry(LocalizationService.T("按月份归档…", "Archive by month…"), "archive"));
        }
        else
        {
            menu.Items.Add(new MenuItem
            {
                Header = LocalizationService.T("已是第三层，不能再建子项目", "Third level: no further sub-projects"),
                IsEnabled = false
            });
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry(LocalizationService.T("重命名…", "Rename…"), "rename"));
        menu.Items.Add(colors);
        menu.Items.Add(MenuEntry(LocalizationService.T("项目上移", "Move project up"), "up"));
        menu.Items.Add(MenuEntry(LocalizationService.T("项目下移", "Move project down"), "down"));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry(LocalizationService.T("删除项目…", "Remove project…"), "remove"));
        return menu;
    }

    // The custom drag goes through tunnelled Pointer* handlers that also see
    // handled events, so the ListBox's own press handling cannot swallow the gesture.

    private void WireRecordingDrag()
    {
        var list = this.FindControl<ListBox>("SidebarList")!;
        list.AddHandler(InputElement.PointerPressedEvent, SidebarPointerPressed, RoutingStrategies.Tunnel, true);
        list.AddHandler(InputElement.PointerMovedEvent, SidebarPointerMoved, RoutingStrategies.Tunnel, true);
        list.AddHandler(InputElement.PointerReleasedEvent, SidebarPointerReleased, RoutingStrategies.Tunnel, true);
        list.AddHandler(DragDrop.DragOverEvent, SidebarDragOver);
        list.AddHandler(DragDrop.DragLeaveEvent, (_, _) => { SetDropRow(null); TrackDragHover(null); });
        list.AddHandler(DragDrop.DropEvent, SidebarDrop);
    }

    private static LibraryTreeRow? RowAt(object? source)
    {
        // The true argument lets the search include the source itself, so a hit on the ListBoxItem
        // itself also resolves.
        return (source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext as LibraryTreeRow;
    }

    private void SidebarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Reset on every press so state from an earlier gesture, such as a release outside the
        // list, cannot carry over.
        _dragOrigin = null;
        _dragPath = null;
        _pressedFolder = null;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // The row's own buttons (reveal, delete) take the press.
        if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) is not null ||
            (e.Source as Visual)?.FindAncestorOfType<CheckBox>(true) is not null)
        {
            return;
        }
        // A folder click opens it on release (SidebarPointerReleased), not on
        // selection change; handling the press keeps it out of the selection.
        var row = RowAt(e.Source);
        if (row is { IsFolder: true })
        {
            _pressedFolder = row;
            e.Handled = true;
            (sender as ListBox)?.Focus();
            return;
        }

        (sender as ListBox)?.Focus();
        // A drag is armed only for recordings the view model says can move. Every other press
        // leaves the drag fields null, so movement does nothing.
        if (RowAt(e.Source) is { IsRecording: true } recordingRow && recordingRow.Recording is { } recording &&
            DataContext is HistoryViewModel vm && vm.CanMoveRecording(recording.AudioPath))
        {
            _dragOrigin = e.GetPosition(this);
            _dragPath = recording.AudioPath;
        }
    }

    // Arrow keys step through the *visible* recordings — a collapsed folder's contents
    // are skipped. Built on SidebarSelection, so moving by keyboard and by mouse is one
    // code path.

    private void SidebarKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm || sender is not ListBox ||
            e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }
        var recordings = vm.SidebarRows.Where(r => r.IsRecording).ToList();
        if (recordings.Count == 0)
        {
            return;
        }
        // -1 means nothing is selected, or the selection is not a recording. From -1, both Down
        // and Up land on the first recording.
        var index = vm.SidebarSelection is null ? -1 : recordings.IndexOf(vm.SidebarSelection);
        int next;
        switch (e.Key)
        {
            case Key.Down: next = Math.Min(recordings.Count - 1, index + 1); break;
            case Key.Up: next = Math.Max(0, index < 0 ? 0 : index - 1); break;
            case Key.Home: next = 0; break;
            case Key.End: next = recordings.Count - 1; break;
            default: return;
        }
        // Marked handled even when already at an end, for example Down on the last of 5 rows,
        // where Min(4, 5) = 4. This keeps the ListBox's own key handling from moving the
        // selection.
        e.Handled = true;
        if (next == index)
        {
            return;
        }
        vm.SidebarSelection = recordings[next];
        // Reveal the row once the selection took; RevealSidebarRow retries until the
        // tree has materialised it (attempts-bounded, so a missing row can't spin).
        if (vm.SidebarSelection == recordings[next])
        {
            RevealSidebarRow(recordings[next]);
        }
    }

    private void SidebarPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Any release disarms a pending drag. A press and release on a recording without moving 6
        // pixels therefore never starts one.
        _dragOrigin = null;
        _dragPath = null;
        // A click that *started* on a folder row opens it — but only when the release
        // ALSO lands on that folder. A press-and-drag that ends elsewhere is not a click.
        var folder = _pressedFolder;
        _pressedFolder = null;
        // Only a left-button press counts as a click on the folder.
        if (folder is not null && e.InitialPressMouseButton == MouseButton.Left &&
            RowAt(e.Source) == folder)
        {
            if (DataContext is HistoryViewModel vm)
            {
                vm.ChooseProject(folder);
                e.Handled = true;
            }
        }
    }

    private async void SidebarPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragOrigin is not { } origin || _dragPath is not { } path)
        {
            return;
        }
        var now = e.GetPosition(this);
        // The pointer must move at least 6 pixels on one axis before a drag starts. Smaller jitter
        // is still treated as a click.
        if (Math.Abs(now.X - origin.X) < 6 && Math.Abs(now.Y - origin.Y) < 6)
        {
            return;
        }
        // One gesture, one drag: consume the origin before the awaited drag below, so
        // a move delivered while the drag is running cannot start a second one.
        _dragOrigin = null;
        _dragPath = null;
        var data = new DataObject();
        data.Set(RecordingDragFormat, path);
        try
        {
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
        }
        finally
        {
            // Runs whether the drag drops, is cancelled or throws, so no row stays highlighted
            // afterwards.
            SetDropRow(null);
        }
    }

    // The folder a drop would land in, or null when it is aimed at nothing that
    // can take the recording.
    private LibraryTreeRow? DropFolder(DragEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm || e.Data.Get(RecordingDragFormat) is not string path)
        {
            return null;
        }
        var row = RowAt(e.Source);
        if (row is null || !vm.CanDropRecording(path, row.FolderKey))
        {
            return null;
        }
        // The visible row, so the highlight tracks the row that was actually hit.
        return vm.SidebarRows.FirstOrDefault(r => r.IsFolder && r.FolderKey == row.FolderKey);
    }

    private void SetDropRow(LibraryTreeRow? row)
    {
        // Unchanged targets return early, so repeated DragOver events over one row do not re-set
        // the flag.
        if (ReferenceEquals(_dropRow, row))
        {
            return;
        }
        if (_dropRow is not null)
        {
            _dropRow.IsDropTarget = false;
        }
        _dropRow = row;
        if (row is not null)
        {
            row.IsDropTarget = true;
        }
    }

    // Dragging a recording over a collapsed folder for a moment expands it, so the
    // drag can carry on into a folder the user had not opened yet.

    private void TrackDragHover(LibraryTreeRow? over)
    {
        // Only a collapsed folder starts the timer. Staying over the same folder leaves the
        // running timer alone, and any other row cancels it.
        var closed = over is { IsFolder: true, IsExpanded: false } ? over : null;
        if (ReferenceEquals(closed, _hoverFolder))
        {
            return;
        }
        _hoverFolder = closed;
        _hoverTimer?.Stop();
        if (closed is null)
        {
            return;
        }
        // This is a one-shot timer: it stops itself on the first tick. It expands the folder only
        // if the pointer is still over it after 700 ms and the folder is still collapsed.
        _hoverTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(700), DispatcherPriority.Background,
            (timer, _) =>
            {
                (timer as DispatcherTimer)?.Stop();
                if (ReferenceEquals(_hoverFolder, closed) && !closed.IsExpanded &&
                    DataContext is HistoryViewModel vm)
                {
                    vm.ToggleSidebarFolderCommand.Execute(closed);
                }
                _hoverFolder = null;
            });
        _hoverTimer.Start();
    }

    private void SidebarDragOver(object? sender, DragEventArgs e)
    {
        var folder = DropFolder(e);
        // Only recording drags expand folders on hover. Any other payload cancels pending
        // expansion.
        TrackDragHover(e.Data.Contains(RecordingDragFormat) ? RowAt(e.Source) : null);
        SetDropRow(folder);
        e.DragEffects = folder is null ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
    }

    private void SidebarDrop(object? sender, DragEventArgs e)
    {
        var folder = DropFolder(e);
        // Clears the highlight and any pending hover timer before moving, so a folder cannot
        // expand after the drop.
        SetDropRow(null);
        TrackDragHover(null);
        if (folder is not null && e.Data.Get(RecordingDragFormat) is string path &&
            DataContext is HistoryViewModel vm)
        {
            vm.MoveRecordingTo(path, folder.FolderKey);
        }
        e.Handled = true;
    }

    private async void RecordingContextClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm || sender is not MenuItem { DataContext: LibraryTreeRow { Recording: { } recording } row })
        {
            return;
        }
        // The menu acts on the recording it was opened on, so make that the selection
        // first — and skip the action if it could not be (a recording that is not in
        // the saved library, which would otherwise act on a stale selection).
        vm.SidebarSelection = row;
        if (!string.Equals(vm.Selected?.AudioPath, recording.AudioPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        switch ((sender as Control)?.Tag as string)
        {
            case "rename": await RenameRecording(); break;
            case "move": await MoveRecording(); break;
            case "unfiled": vm.MoveToUnfiledCommand.Execute(null); break;
            case "reveal": vm.RevealRecordingCommand.Execute(null); break;
            case "delete": await vm.DeleteRecordingCommand.ExecuteAsync(null); break;
        }
    }
}
