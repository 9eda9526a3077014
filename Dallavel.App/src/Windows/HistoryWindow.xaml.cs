/*
 * Implements part of the history window: naming speakers for the selected recording in a modal
 * dialog, an export menu, Markdown export of one transcript, and close handling. Each action first
 * calls vm.TryCommitEdits and stops if it returns false. Speaker naming and export both read the
 * selected item's AudioPath, and export reloads the transcript from TranscriptStore by that path.
 * Closing saves the layout, then hides the window instead of closing it when the user closed it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Application;
using Dallavel.App.Controls;
using Dallavel.App.Platform;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Windows;

public partial class HistoryWindow : Window
{
    async void NameSpeakersClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm || vm.Selected is null || !vm.TryCommitEdits())
        {
            return;
        }

        var path = vm.Selected.AudioPath;
            // The speaker-names model is created on first use and reused by later dialogs, so the
            // handler subscription must be undone each time.
            var model = _speakerNames ?? (_speakerNames = new SpeakerNamesViewModel(null));
        var changed = false;
        // The closure sets the local flag when model.Changed fires while this dialog is open.
        Action onChanged = () => changed = true;
        model.Changed += onChanged;
        model.Load(path);

        // ShowInTaskbar is true only when VELDALIO_PROFILE_ROOT is set to a non-blank value.
        var dialog = new Window
        {
            Title = model.Title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 680,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = !string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("VELDALIO_PROFILE_ROOT"))
        };
        var done = new Button
        {
            Content = LocalizationService.T("完成", "Done"),
            IsDefault = false,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        done.Classes.Add("paw-primary");
        done.Click += (_, _) => dialog.Close();
        dialog.Content = new DockPanel
        {
            Margin = new(20),
            Children =
            {
                done.WithDock(Dock.Bottom),
                // 名单随窗高变化时改为内部滚动
                new ScrollViewer
                {
                    Margin = new(0, 0, 0, 14),
                    Content = new Controls.SpeakerNamesPanel { DataContext = model }
                }
            }
        };

        try
        {
            await dialog.ShowDialog(this);
        }
        finally
        {
            // Unsubscribing in finally keeps the shared model from piling up handlers from earlier
            // dialogs, even if showing the dialog throws.
            model.Changed -= onChanged;
        }

        // The history is reloaded only when at least one change was reported.
        if (changed)
        {
            vm.ReloadAfterSpeakerNames(path);
        }
    }

    void ExportMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm)
        {
            return;
        }
        // The single-export action discards its task, so ExportCurrent catches its own errors.
        ShowMenu(sender, [
            MenuEntry(LocalizationService.T("导出当前录音…", "Export this recording…"),
                () => _ = ExportCurrent(), vm.HasTranscript),
            new Separator(),
            MenuEntry(LocalizationService.T("选择多段或全部导出…", "Export several or all…"),
                () => vm.ExportCommand.Execute(null), vm.HasRecording)
        ]);
    }

    async Task ExportCurrent()
    {
        if (DataContext is not HistoryViewModel vm || vm.Selected is not { } item
            || !vm.TryCommitEdits())
        {
            return;
        }
        // Errors from the picker, the transcript load or the file write are shown in JobStatus
        // rather than escaping the discarded task.
        try
        {
            await ExportOne(vm, item);
        }
        catch (Exception e)
        {
            vm.JobStatus = LocalizationService.T("导出失败：", "Export failed: ") + e.Message;
        }
    }

    /// <summary>
    /// For example, "Team/Sync." becomes "Team_Sync.md". A blank name or one made only of dots
    /// becomes "Veldalio-meeting.md". The base name is capped at 80 characters.
    /// </summary>
    public static string SuggestedExportName(string displayName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trimming runs after replacement, then trailing dots go, so "Notes. " becomes "Notes" and
        // "..." becomes empty.
        var cleaned = new string(displayName.Select(c => invalid.Contains(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.');
        // The 80-character cap applies before ".md" is added, so the result is at most 83
        // characters.
        return (cleaned.Length is 0 ? "Veldalio-meeting" : cleaned[..Math.Min(cleaned.Length, 80)])
            + ".md";
    }

    async Task ExportOne(HistoryViewModel vm, LibraryItem item)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = LocalizationService.T("导出 Markdown", "Export Markdown"),
            SuggestedFileName = SuggestedExportName(item.DisplayName),
            DefaultExtension = "md",
            FileTypeChoices = [new FilePickerFileType("Markdown") { Patterns = ["*.md"] }]
        });
        // A cancelled picker gives a null file, and storage without a local path gives a null
        // path; both return without writing.
        var path = file?.TryGetLocalPath();
        // Edits are committed again after the picker returns, and a failed commit also stops the
        // export.
        if (path is null || !vm.TryCommitEdits())
        {
            return;
        }
        // A missing transcript throws, and ExportCurrent turns the message into JobStatus.
        var doc = TranscriptStore.LoadDoc(item.AudioPath)
            ?? throw new InvalidOperationException(
                LocalizationService.T("转写已不可用", "Transcript is no longer available"));
        // The Markdown write runs on the thread pool.
        await Task.Run(() => MarkdownExporter.ExportTo(item.AudioPath, doc, path));
        vm.JobStatus = LocalizationService.T("已导出：" + Path.GetFileName(path),
            "Exported: " + Path.GetFileName(path));
    }

    /// <summary>
    /// Each entry holds an id, a Chinese name, an English name and a hex colour.
    /// </summary>
    static readonly (string Id, string ZhName, string EnName, string Hex)[] ProjectColors =
    [
        ("blue", "蓝色", "Blue", "#3695E2"),
        ("green", "绿色", "Green", "#2A9B62"),
        ("orange", "橙色", "Orange", "#DE8925"),
        ("pink", "粉色", "Pink", "#DB6DAD"),
        ("purple", "紫色", "Purple", "#9867D4"),
        ("teal", "青色", "Teal", "#2A9B9C"),
        ("brown", "棕色", "Brown", "#9B785E"),
        ("gray", "灰色", "Gray", "#8B929C")
    ];

    /// <summary>关闭时保存窗口尺寸与栏宽（非正常状态时保留已记忆的尺寸）。</summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
        {
            // The "LibraryLayout" grid is assumed to exist, and its columns 0 and 4 supply the
            // saved widths.
            var cols = this.FindControl<Grid>("LibraryLayout")!.ColumnDefinitions;
            // For example, when the window is maximized, the stored HistoryWindowWidth and
            // HistoryWindowHeight are saved again instead of the screen-sized values.
            vm.SaveLayout(
                WindowState == WindowState.Normal ? Width : vm.LayoutSettings.HistoryWindowWidth,
                WindowState == WindowState.Normal ? Height : vm.LayoutSettings.HistoryWindowHeight,
                cols[0].ActualWidth,
                cols[4].ActualWidth,
                _sidebarVisible);
        }
        // Only a user close is cancelled, with playback paused and the window hidden; other close
        // reasons let it close. The layout is saved in both cases.
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            (DataContext as HistoryViewModel)?.PausePlayback();
            Hide();
        }
        base.OnClosing(e);
    }
}
