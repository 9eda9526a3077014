/*
 * Code-behind for a window that shows one recording's minutes, transcript and notes beside a
 * collapsible library sidebar, and passes most clicks on to a HistoryViewModel. When the
 * DataContext becomes a HistoryViewModel, the window fills in the model's confirm and export
 * callbacks, subscribes to its scroll and find events, and restores its saved window and sidebar
 * sizes. Find state lives here as an index into the model's match list, tied to the query it was
 * computed for. Scrolling helpers post their work twice at Loaded priority, so the list can create
 * a row's container before any offset is measured. A wheel scroll during playback sets a deadline
 * that pauses follow-scrolling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallavel.App.Controls;
using Dallavel.App.Platform;
using Dallavel.App.ViewModels;
using Dallavel.Application;

namespace Dallavel.App.Windows;

public partial class HistoryWindow : Window
{
    /// <summary>
    /// How long, in milliseconds, follow-scrolling stays paused after the user scrolls with the
    /// wheel during playback.
    /// </summary>
    private const long FollowHoldMs = 5000;
    /// <summary>
    /// Environment.TickCount64 deadline checked by ScrollToEntry. Its initial 0 means
    /// follow-scrolling is active from the start.
    /// </summary>
    private long _followHeldUntil;
    /// <summary>
    /// One-shot timer that clears a jump highlight. A new jump stops the old timer, so an earlier
    /// jump cannot clear a later highlight.
    /// </summary>
    private DispatcherTimer? _jumpMark;
    private const string RecordingDragFormat = "application/x-veldalio-recording";
    private Point? _dragOrigin;
    private string? _dragPath;
    private LibraryTreeRow? _dropRow;
    private LibraryTreeRow? _pressedFolder;
    private LibraryTreeRow? _hoverFolder;
    private DispatcherTimer? _hoverTimer;
    private SpeakerNamesViewModel? _speakerNames;
    /// <summary>
    /// Width restored when the sidebar is shown again, kept within 220–460 wherever it is set.
    /// </summary>
    private double _sidebarWidth = 280;
    private bool _sidebarVisible = true;
    /// <summary>
    /// Zero-based position in vm.FindMatches, with -1 meaning no match is chosen yet. _lastFind
    /// holds the query this index belongs to.
    /// </summary>
    private int _findIndex = -1;
    private string _lastFind = "";

    public HistoryWindow()
    {
        InitializeComponent();

        // Registered with handledEventsToo set to true, so these handlers still run after the
        // slider has handled the input itself. The press tunnels so the window sees it before the
        // slider does.
        PlayheadSlider.AddHandler(InputElement.PointerPressedEvent,
            PlaybackSeekPressed, RoutingStrategies.Tunnel, true);
        PlayheadSlider.AddHandler(InputElement.PointerReleasedEvent,
            PlaybackSeekReleased, RoutingStrategies.Bubble, true);
        PlayheadSlider.AddHandler(InputElement.PointerCaptureLostEvent,
            PlaybackSeekCaptureLost, RoutingStrategies.Bubble, true);
        PlayheadSlider.AddHandler(InputElement.KeyUpEvent,
            PlaybackSeekKeyUp, RoutingStrategies.Bubble, true);
        // Scrolling the document by hand holds follow-scroll off briefly, so the
        // user can read without the list snapping back the next tick.
        RecordingDocument.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) =>
        {
            if (DataContext is HistoryViewModel { IsPlaying: true })
            {
                _followHeldUntil = Environment.TickCount64 + FollowHoldMs;
            }
        }, RoutingStrategies.Tunnel, true);

        // Supplies the model's confirmation prompts through Confirm, using localized titles and
        // confirm-button text. Delete confirmations take their title from the caller and pass null
        // button text.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is HistoryViewModel vm)
            {
                vm.ConfirmRemoveProject = message => Confirm(
                    LocalizationService.T("删除项目？", "Remove project?"),
                    message,
                    LocalizationService.T("删除项目（录音保留）", "Remove project (keep recordings)"));
                vm.ConfirmArchive = message => Confirm(
                    LocalizationService.T("按月份归档", "Archive by month"),
                    message,
                    LocalizationService.T("归档", "Archive"));
                vm.ConfirmDelete = (title, message) => Confirm(
                    title,
                    message,
                    null);
                vm.FollowEntryRequested += ScrollToEntry;
                vm.JumpEntryRequested += JumpToEntry;
                vm.KeepInPlaceRequested += KeepInPlace;
                vm.FindRestartRequested += RestartFind;
                vm.RevealRecordingRequested += RevealSidebarRow;
                vm.ExportRequested = ExportRecordings;
            }
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is HistoryViewModel vm)
            {
                var layout = vm.LayoutSettings;
                // Saved sizes are clamped between the window minimums and 3840×2160, so a stored
                // width of 5000 opens at 3840.
                Width = Math.Clamp(layout.HistoryWindowWidth, MinWidth, 3840);
                Height = Math.Clamp(layout.HistoryWindowHeight, MinHeight, 2160);
                // A saved sidebar width of 180 becomes 220, and one of 600 becomes 460.
                _sidebarWidth = Math.Clamp(layout.HistorySidebarWidth, 220, 460);
                SetSidebarVisible(layout.HistorySidebarVisible);
            }
        };
        // Tunnel routing lets Ctrl+F and Escape reach the window before a focused text box can
        // consume them.
        AddHandler(KeyDownEvent, FindShortcut, RoutingStrategies.Tunnel);
        WireRecordingDrag();
    }

    /// <summary>Hides the session library to widen the transcript surface.</summary>
    private void ToggleSidebarClicked(object? sender, RoutedEventArgs e)
        => SetSidebarVisible(!_sidebarVisible);

    private void SetSidebarVisible(bool visible)
    {
        var layout = LibraryLayout;
        // The live width is captured only when the sidebar goes from shown to hidden and the
        // column is at least 220 wide. Otherwise the earlier remembered width is kept, so a
        // collapsed 0-width column is never stored.
        if (_sidebarVisible && !visible && layout.ColumnDefinitions[0].ActualWidth >= 220)
        {
            _sidebarWidth = Math.Clamp(layout.ColumnDefinitions[0].ActualWidth, 220, 460);
        }
        _sidebarVisible = visible;
        // MinWidth must drop to 0 so the column can collapse. Column 1 is the 5-pixel splitter
        // track, collapsed along with it.
        layout.ColumnDefinitions[0].MinWidth = visible ? 220 : 0;
        layout.ColumnDefinitions[0].Width = new GridLength(visible ? _sidebarWidth : 0);
        layout.ColumnDefinitions[1].Width = new GridLength(visible ? 5 : 0);
        LibrarySidebar.IsVisible = visible;
        SidebarSplitter.IsVisible = visible;
    }

    private void CitationClicked(object? sender, CitationEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
        {
            vm.OpenCitation(e.Citation);
        }
    }

    private void MinutesTimeClicked(object? sender, TimeEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
        {
            vm.OpenCitation(e.Time);
        }
    }

    private void ChapterClicked(object? sender, ChapterEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
        {
            vm.PlayFrom(e.StartSeconds);
        }
    }

    private void ToggleFindClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm)
        {
            return;
        }
        vm.ShowFind = !vm.ShowFind;
        if (vm.ShowFind)
        {
            // Puts the cursor in the query box as soon as the find bar opens.
            this.FindControl<TextBox>("TranscriptFind")?.Focus();
        }
    }

    private void FindShortcut(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            ToggleFindClicked(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && DataContext is HistoryViewModel vm && vm.ShowFind)
        {
            vm.ShowFind = false;
            e.Handled = true;
        }
    }

    private void FindNextClicked(object? sender, RoutedEventArgs e) => FindMatch(1);
    private void FindPreviousClicked(object? sender, RoutedEventArgs e) => FindMatch(-1);

    private void FindQueryKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            FindMatch(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
            e.Handled = true;
        }
    }

    /// <summary>Steps through the matches (wrapping) and reveals the current one.</summary>
    private void FindMatch(int step)
    {
        if (DataContext is not HistoryViewModel vm)
        {
            return;
        }
        var matches = vm.FindMatches;
        if (matches.Count == 0)
        {
            return;
        }
        // A changed query restarts stepping. A forward step then lands on index 0 (-1+1), and a
        // backward step lands on the last match: with 5 matches, (0-1+5)%5 = 4.
        if (_lastFind != vm.FindText)
        {
            _lastFind = vm.FindText;
            _findIndex = step > 0 ? -1 : 0;
        }
        // Adding Count keeps the sum non-negative, so stepping back from index 0 wraps to the end
        // instead of going negative.
        _findIndex = (_findIndex + step + matches.Count) % matches.Count;
        var row = matches[_findIndex];
        vm.MarkFound(row);
        ScrollToEntry(row);
        // The model receives a one-based position, such as 3 of 7.
        vm.SetFindPosition(_findIndex + 1, matches.Count);
    }

    /// <summary>
    /// Runs when the model raises FindRestartRequested, and only while the find bar is open. It
    /// selects the first match, or clears the highlight when there is none.
    /// </summary>
    private void RestartFind()
    {
        if (DataContext is not HistoryViewModel vm || !vm.ShowFind)
        {
            return;
        }
        _lastFind = vm.FindText;
        _findIndex = -1;
        if (vm.FindMatches.Count > 0)
        {
            FindMatch(1);
        }
        else
        {
            vm.MarkFound(null);
        }
    }

    /// <summary>Toggles editing of the minutes, transcript and notes together.</summary>
    private void EditRecordingClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm)
        {
            return;
        }
        // If any of the three editors is on, all three turn off. They all turn on only when every
        // one was off.
        var show = !vm.EditTranscript && !vm.EditSummary && !vm.EditNotes;
        vm.EditTranscript = vm.EditSummary = vm.EditNotes = show;
        ScrollToSection("TranscriptSection");
    }

    /// <summary>Closes any open button flyouts once one of their commands runs.</summary>
    private void DismissSidebarFlyouts(object? sender, RoutedEventArgs e)
    {
        // Walks the whole visual tree and hides every button's flyout, not just the sender's.
        foreach (var button in this.GetVisualDescendants().OfType<Button>())
        {
            button.Flyout?.Hide();
        }
    }

    private void EditSummaryClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
        {
            vm.EditSummary = !vm.EditSummary;
            ScrollToSection("SummarySection");
        }
    }

    private void EditTranscriptClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
        {
            vm.EditTranscript = !vm.EditTranscript;
            ScrollToSection("TranscriptSection");
        }
    }

    private void EditNotesClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
        {
            vm.EditNotes = !vm.EditNotes;
            ScrollToSection("NotesSection");
        }
    }

    /// <summary>Scrolls the transcript so a timecode's row sits in view, for audio-follow.</summary>
    private void ScrollToEntry(EntryRow row)
    {
        if (DataContext is not HistoryViewModel vm
            || this.FindControl<ListBox>("RecordingDocument") is not { } list)
        {
            return;
        }
        // Skips following while the wheel-scroll deadline has not passed.
        if (Environment.TickCount64 < _followHeldUntil)
        {
            return; // user is reading elsewhere
        }
        vm.Reveal(row);
        // The first post lets ScrollIntoView create the row's container. The second runs after
        // that layout, when the container can be measured.
        Dispatcher.UIThread.Post(() =>
        {
            list.ScrollIntoView(row);
            Dispatcher.UIThread.Post(() =>
            {
                if (list.ContainerFromItem(row) is not { } container
                    || list.Scroll is not ScrollViewer scroller)
                {
                    return;
                }
                if (container.TranslatePoint(default, scroller) is not { } inViewer)
                {
                    return;
                }
                // Margin that centers the row: a 600-pixel viewport with a 40-pixel row gives 280.
                // A row taller than the viewport gives a negative value, which Math.Max turns into
                // 0, so the row's top is aligned instead.
                var centered = (scroller.Viewport.Height - container.Bounds.Height) / 2;
                // The row's position inside the viewer is added to the current offset to get its
                // absolute position, and the centering margin is subtracted.
                var target = scroller.Offset.Y + inViewer.Y - Math.Max(0, centered);
                // The largest valid offset, clamped to 0 when the content is shorter than the
                // viewport.
                var max = Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height);
                scroller.Offset = scroller.Offset.WithY(Math.Clamp(target, 0, max));
            }, DispatcherPriority.Loaded);
        }, DispatcherPriority.Loaded);
    }

    private void ScrollToTop(EntryRow row)
    {
        if (this.FindControl<ListBox>("RecordingDocument") is not { } list)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            list.ScrollIntoView(row);
            Dispatcher.UIThread.Post(() =>
            {
                if (list.ContainerFromItem(row) is not { } container
                    || list.Scroll is not ScrollViewer scroller)
                {
                    return;
                }
                if (container.TranslatePoint(default, scroller) is { } inViewer)
                {
                    // Bring the row's leading edge to the top, clamped at 0.
                    scroller.Offset = scroller.Offset.WithY(Math.Max(0, scroller.Offset.Y + inViewer.Y));
                }
            }, DispatcherPriority.Loaded);
        }, DispatcherPriority.Loaded);
    }

    private void JumpToEntry(EntryRow row)
    {
        if (DataContext is not HistoryViewModel vm)
        {
            return;
        }
        ScrollToTop(row);
        _jumpMark?.Stop();
        // After 2 seconds the timer stops itself. It clears the highlight only if find is closed
        // and the row is still marked.
        _jumpMark = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background,
            (timer, _) =>
            {
                ((DispatcherTimer)timer!).Stop();
                if (!vm.ShowFind && row.IsFound)
                {
                    vm.MarkFound(null); // clear the brief highlight unless find is open
                }
            });
        _jumpMark.Start();
    }

    private void KeepInPlace(EntryRow row)
    {
        ScrollToTop(row);
    }

    /// <summary>
    /// When the bottom hint comes into view, the following lines are loaded automatically.
    /// </summary>
    private void TranscriptHintShown(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Only the bottom hint (IsTop false) loads more lines on attach. The load is posted at
        // Background priority so it does not run during the attach itself.
        if (sender is Control { DataContext: TranscriptHint { IsTop: false } hint }
            && DataContext is HistoryViewModel vm)
        {
            Dispatcher.UIThread.Post(() => vm.LoadLaterLinesCommand.Execute(null), DispatcherPriority.Background);
        }
    }

    private void TranscriptHintClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: TranscriptHint hint }
            && DataContext is HistoryViewModel vm)
        {
            // The top hint loads earlier lines, and any other hint loads later ones.
            if (hint.IsTop)
            {
                vm.LoadEarlierLinesCommand.Execute(null);
            }
            else
            {
                vm.LoadLaterLinesCommand.Execute(null);
            }
        }
    }

    /// <summary>Scrolls the whole page to a section (minutes / transcript / notes).</summary>
    private void ScrollToSection(string name)
    {
        if (DataContext is not HistoryViewModel vm)
        {
            return;
        }
        // "TranscriptSection" selects tab 1, and every other section name selects tab 0.
        vm.DetailTab = name == "TranscriptSection" ? 1 : 0;
        if (vm.DocumentRows.Count == 0)
        {
            return;
        }
        // Scrolls the list to its first row, then after layout brings the first visual descendant
        // with the given name into view. With no rows there is nothing to scroll to.
        this.FindControl<ListBox>("RecordingDocument")?.ScrollIntoView(vm.DocumentRows[0]);
        Dispatcher.UIThread.Post(() =>
        {
            this.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(c => c.Name == name)?.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private async void EditSpeakersClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm || vm.Selected is null)
        {
            return;
        }
        // The selected path is captured before the prompt is awaited. The answer is dropped if the
        // prompt returns null or the selection now points to a different recording. This check
        // compares paths with ordinal, case-sensitive equality.
        var path = vm.Selected.AudioPath;
        var next = await PromptName(
            LocalizationService.T("说话人名称", "Speaker names"), vm.SpeakerNamesText, null, true);
        if (next is null || vm.Selected?.AudioPath != path)
        {
            return;
        }
        vm.SpeakerNamesText = next;
        vm.SaveEditsCommand.Execute(null);
    }

    /// <summary>
    /// An async void wrapper is needed here because event handlers cannot return a Task.
    /// </summary>
    private async void RenameRecordingClicked(object? sender, RoutedEventArgs e) => await RenameRecording();

    private async Task RenameRecording()
    {
        if (DataContext is not HistoryViewModel vm || vm.Selected is null)
        {
            return;
        }
        var audioPath = vm.Selected.AudioPath;
        var next = await PromptName(
            LocalizationService.T("重命名录音", "Rename recording"), vm.RecordingTitle, null, false);
        // Unlike the speaker-name check, this comparison ignores case when deciding whether the
        // same recording is still selected.
        if (next is null || !string.Equals(vm.Selected?.AudioPath, audioPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The new title is set on the model and then saved with the other edits.
        vm.RecordingTitle = next;
        vm.SaveEditsCommand.Execute(null);
    }
}
