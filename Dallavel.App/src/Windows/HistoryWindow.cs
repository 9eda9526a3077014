/*
 * Builds the history window's dialogs and menus in code and forwards slider, keyboard and menu
 * events to the HistoryViewModel held in DataContext. PromptName and Confirm each build a modal
 * Window. Button handlers write the user's choice into a captured local, which is returned once
 * ShowDialog finishes. ExportRecordings narrows the library to recordings with a valid sidecar and
 * lets the user tick which ones to export. It then exports a single pick directly, or asks for a
 * folder and runs a batch export off the UI thread. The event handlers look up the view model on
 * each call and skip their work when DataContext is anything else.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Dallavel.App.ViewModels;
using Dallavel.App.Controls;

namespace Dallavel.App.Windows;

public partial class HistoryWindow
{
    /// <summary>
    /// Returns null when the dialog is cancelled or closed, and the trimmed text when confirmed;
    /// passing projects adds a picker whose choice is copied into the text box.
    /// </summary>
    private async Task<string?> PromptName(string title, string initial, string[]? projects = null, bool multiline = false)
    {
        // Stays null unless the confirm handler runs, so closing the window counts as cancelling.
        string? result = null;
        // The dialog only shows in the taskbar when VELDALIO_PROFILE_ROOT is set to a non-blank
        // value.
        var dialog = new Window { Title = title, Width = 400, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELDALIO_PROFILE_ROOT")) };
        // MinHeight gives room for several lines only in multiline mode; single-line boxes size to
        // their content.
        var name = new TextBox { Text = initial, Watermark = title, AcceptsReturn = multiline, TextWrapping = TextWrapping.Wrap, MinHeight = multiline ? 150 : 0 };
        var confirm = new Button { Content = Platform.LocalizationService.T("确认", "Confirm"), IsDefault = true }; confirm.Classes.Add("paw-primary");
        var cancel = new Button { Content = Platform.LocalizationService.T("取消", "Cancel"), IsCancel = true };
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 14 }; panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold });
        // The hint shows the line format that multiline callers expect, one mapping per line.
        if (multiline)
        {
            panel.Children.Add(new TextBlock
            {
                Text = Platform.LocalizationService.T(
                    "每行一项，例如 system=对方 或 system#说话人1=姓名",
                    "One per line, e.g. system=Remote or system#Speaker1=Name"),
                TextWrapping = TextWrapping.Wrap
            });
        }
        if (projects is { Length: > 0 })
        {
            // 已有项目做下拉，选中后填进输入框（仍可改一个新名字=新项目）
            var list = new ComboBox { ItemsSource = projects, SelectedItem = initial, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Selecting an item overwrites whatever is typed, but typing afterwards leaves the
            // selection alone, so the box still holds the final name; non-string items are
            // ignored.
            list.SelectionChanged += (_, _) => { if (list.SelectedItem is string s) name.Text = s; };
            panel.Children.Add(list);
        }
        panel.Children.Add(name);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, confirm } });
        // In single-line mode blank input refocuses the box and keeps the dialog open; otherwise "
        // Q3 review " returns "Q3 review", and in multiline mode empty input returns "".
        confirm.Click += (_, _) => { if (!multiline && string.IsNullOrWhiteSpace(name.Text)) { name.Focus(); return; } result = name.Text?.Trim() ?? ""; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        // Selecting all on open lets typing replace the initial value in one step.
        dialog.Content = panel; dialog.Opened += (_, _) => { name.Focus(); name.SelectAll(); };
        await dialog.ShowDialog(this); return result;
    }
    /// <summary>
    /// Switches the library to section 1 and posts the focus request, so it runs after the switch
    /// is handled; only a ChatQuestion box whose every ancestor is visible gets focus, and if none
    /// matches nothing happens.
    /// </summary>
    public void FocusChat() { if (DataContext is HistoryViewModel vm) vm.LibrarySectionIndex = 1; Avalonia.Threading.Dispatcher.UIThread.Post(() => this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(box => box.Name == "ChatQuestion" && box.GetVisualAncestors().OfType<Control>().All(c => c.IsVisible))?.Focus()); }
    /// <summary>
    /// A seek starts only on a left-button press; release and capture loss both end it with the
    /// slider's current value, so a drag interrupted by lost capture still commits.
    /// </summary>
    private void PlaybackSeekPressed(object? sender, PointerPressedEventArgs e) { if (DataContext is HistoryViewModel vm && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) vm.BeginPlaybackSeek(); }
    private void PlaybackSeekReleased(object? sender, PointerReleasedEventArgs e) { if (sender is Slider slider && DataContext is HistoryViewModel vm) vm.EndPlaybackSeek(slider.Value); }
    private void PlaybackSeekCaptureLost(object? sender, PointerCaptureLostEventArgs e) { if (sender is Slider slider && DataContext is HistoryViewModel vm) vm.EndPlaybackSeek(slider.Value); }
    /// <summary>
    /// Arrow, Home and End keys seek at once with the new value, without the begin/end pair a
    /// pointer drag uses.
    /// </summary>
    private void PlaybackSeekKeyUp(object? sender, KeyEventArgs e) { if (e.Key is Key.Left or Key.Right or Key.Home or Key.End && sender is Slider slider && DataContext is HistoryViewModel vm) vm.SeekPlayback(slider.Value); }
    /// <summary>
    /// Returns true only when the confirm button is clicked; closing the window any other way
    /// returns false, and confirm replaces the default button label.
    /// </summary>
    private async Task<bool> Confirm(string title, string message, string? confirm = null)
    {
        var accepted = false;
        var dialog = new Window { Title = title, Width = 430, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        var yes = new Button { Content = confirm ?? Platform.LocalizationService.T("确认", "Confirm") }; var no = new Button { Content = Platform.LocalizationService.T("取消", "Cancel") };
        yes.Click += (_, _) => { accepted = true; dialog.Close(); }; no.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel { Margin = new Thickness(24), Spacing = 16, Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, yes, no } };
        await dialog.ShowDialog(this); return accepted;
    }
    /// <summary>
    /// Each picked file without a local path is skipped; imports run one after another, and
    /// DataContext is checked again before each file.
    /// </summary>
    private async void ImportClicked(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Platform.LocalizationService.T("导入音视频", "Import audio or video"),
            AllowMultiple = true,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType(Platform.LocalizationService.T("音视频", "Audio and video")) { Patterns = ["*.m4a", "*.mp3", "*.wav", "*.flac", "*.ogg", "*.mp4", "*.mov", "*.mkv", "*.webm"] }]
        });
        foreach (var file in picked.Select(p => p.TryGetLocalPath()).Where(p => p != null))
            if (DataContext is HistoryViewModel vm) await vm.ImportAsync(file!);
    }
    /// <summary>
    /// Shows a checklist dialog over the given recordings and exports the ticked ones, reporting
    /// results through vm.JobStatus.
    /// </summary>
    private async Task ExportRecordings(IReadOnlyList<Dallavel.Application.LibraryItem> recordings)
    {
        if (DataContext is not HistoryViewModel vm) return;
        // Only recordings whose sidecar is Valid can be offered, so one with another state never
        // reaches the exporter.
        var candidates = recordings.Where(i => i.SidecarState == Dallavel.Core.Storage.SidecarState.Valid).ToArray();
        // With no candidates, the status line explains why and no dialog opens.
        if (candidates.Length == 0) { vm.JobStatus = Platform.LocalizationService.T("没有可导出的转写", "No readable transcripts to export"); return; }
        // 默认只勾当前这场
        var chosen = candidates.Where(i => i.AudioPath == vm.Selected?.AudioPath).Select(i => i.AudioPath).ToHashSet();
        var accepted = false;
        var dialog = new Window { Title = Platform.LocalizationService.T("导出会议记录", "Export meeting records"), Width = 520, Height = 510, MinWidth = 420, MinHeight = 350, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var all = new Button { Content = Platform.LocalizationService.T("选择全部", "Select all") };
        var none = new Button { Content = Platform.LocalizationService.T("清空选择", "Clear selection") };
        var go = new Button { Content = Platform.LocalizationService.T("导出", "Export"), IsDefault = true }; go.Classes.Add("paw-primary");
        var cancel = new Button { Content = Platform.LocalizationService.T("取消", "Cancel"), IsCancel = true };
        var boxes = candidates.Select(item =>
        {
            var box = new CheckBox { Content = new TextBlock { Text = $"{item.DisplayName} · {item.StartedAt:yyyy-MM-dd HH:mm}" }, IsChecked = chosen.Contains(item.AudioPath), Margin = new Thickness(4, 6) };
            // The set follows every checkbox change, so the Select all and Clear buttons update it
            // through this same handler.
            box.IsCheckedChanged += (_, _) => { if (box.IsChecked == true) chosen.Add(item.AudioPath); else chosen.Remove(item.AudioPath); };
            return box;
        }).ToArray();
        all.Click += (_, _) => { foreach (var box in boxes) box.IsChecked = true; };
        none.Click += (_, _) => { foreach (var box in boxes) box.IsChecked = false; };
        // Export does nothing while no box is ticked, so an accepted dialog always has at least
        // one recording.
        go.Click += (_, _) => { if (chosen.Count > 0) { accepted = true; dialog.Close(); } };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new DockPanel
        {
            Margin = new Thickness(20), Children =
            {
                new StackPanel { Spacing = 10, Children =
                {
                    new TextBlock { Text = Platform.LocalizationService.T("选择当前、多段或全部录音。已存在的导出文件会保留。", "Select one, multiple or all recordings. Existing export files are preserved."), TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { all, none } }
                }}.WithDock(Dock.Top),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, go } }.WithDock(Dock.Bottom),
                new ListBox { ItemsSource = boxes, Margin = new Thickness(0, 12, 0, 0) }
            }
        };
        await dialog.ShowDialog(this);
        // Pending edits must commit first; if TryCommitEdits fails, the export is abandoned.
        if (!accepted || !vm.TryCommitEdits()) return;
        // Filtering candidates rather than the set keeps the list's original order.
        var selected = candidates.Where(i => chosen.Contains(i.AudioPath)).ToArray();
        // A single pick goes to ExportOne and skips the folder picker.
        if (selected.Length == 1)
        {
            await ExportOne(vm, selected[0]);
            return;
        }
        var folder = (await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = Platform.LocalizationService.T("选择导出文件夹", "Choose export folder")
        })).FirstOrDefault()?.TryGetLocalPath();
        // A cancelled folder picker ends the export, and edits are committed once more right
        // before writing.
        if (folder == null || !vm.TryCommitEdits()) return;
        // The batch export runs on the thread pool so the window stays responsive, and the count
        // it returns feeds the status message.
        var paths = await Task.Run(() => Dallavel.Application.MarkdownExporter.ExportBatchTo(selected, folder));
        vm.JobStatus = Platform.LocalizationService.T($"已导出 {paths.Count} 场会议", $"Exported {paths.Count} meetings");
    }
    /// <summary>
    /// With check null the header is plain; true prefixes a check mark and false prefixes spaces,
    /// so checkable entries line up.
    /// </summary>
    private static MenuItem MenuEntry(string header, Action action, bool enabled = true, bool? check = null)
    {
        var item = new MenuItem
        {
            Header = check is null ? header : (check.Value ? "✓  " : "     ") + header,
            IsEnabled = enabled
        };
        item.Click += (_, _) => action();
        return item;
    }
    /// 分段按钮弹出菜单
    private static void ShowMenu(object? sender, params Control[] items)
    {
        // Without a Control to anchor to, no menu appears.
        if (sender is not Control anchor) return;
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var item in items) menu.Items.Add(item);
        menu.ShowAt(anchor);
    }
    private void TranscribeMenuClicked(object? sender, RoutedEventArgs e)
    {
        // Passing Confirm as a callback lets the transcription panel ask the user for confirmation
        // through this window's dialog.
        if (DataContext is HistoryViewModel vm && sender is Control anchor)
            TranscribePanel.ShowAt(anchor, vm.CreateTranscribePanel(), (t, m) => Confirm(t, m));
    }
    private void AnalyzeMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HistoryViewModel vm && sender is Control anchor)
            AnalysisPanel.ShowAt(anchor, vm.CreateAnalysisPanel());
    }
    private void SpeakersMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm) return;
        // The first entry is disabled whenever vm.CanAnalyze is false; the other two reuse the
        // original sender and event args when invoked.
        ShowMenu(sender,
            MenuEntry(Platform.LocalizationService.T("本地分离对方声音", "Separate remote speakers locally"),
                () => vm.IdentifySpeakersCommand.Execute(null), vm.CanAnalyze),
            MenuEntry(Platform.LocalizationService.T("说话人命名…", "Name speakers…"),
                () => NameSpeakersClicked(sender, e)),
            new Separator(),
            MenuEntry(Platform.LocalizationService.T("声道名称（我 / 对方）…", "Channel names (me / remote)…"),
                () => EditSpeakersClicked(sender, e)));
    }
}
