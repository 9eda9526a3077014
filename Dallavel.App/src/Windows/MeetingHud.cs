using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dallavel.App.Platform;

namespace Dallavel.App.Windows;

/// <summary>
/// Small always-on-top HUD that appears when a meeting is in progress.
/// Buttons let the user record just that app's voice or the full
/// microphone, then auto-hides after 15 s.
/// </summary>
public partial class MeetingHud : Window
{
    /// <summary>
    /// Carries the meeting's pid, or null to record the whole microphone.
    /// </summary>
    public event Action<int?>? RecordRequested;

    private Avalonia.Threading.DispatcherTimer? _autoHide;
    private int _currentPid;

    public MeetingHud()
    {
        InitializeComponent();

        DismissButton.Click += (_, _) => Hide();
    }

    public void ShowFor(int pid, string appName)
    {
        TitleText.Text = LocalizationService.T($"检测到 {appName} 会议正在进行", $"A {appName} meeting is in progress");
        RecordAppButton.Content = LocalizationService.T($"仅录制 {appName}", $"Record {appName} only");
        // Rewire per-pid click handler
        RecordAppButton.Click -= OnRecordApp;
        RecordAllButton.Click -= OnRecordAll;
        _currentPid = pid;
        // Removing first keeps one subscription per button, so a click raises RecordRequested once
        // however often ShowFor runs.
        RecordAppButton.Click += OnRecordApp;
        RecordAllButton.Click += OnRecordAll;

        PositionTopRight();
        Show();

        // Stop the earlier countdown so it cannot hide the reused window before the new 15 s are
        // up.
        _autoHide?.Stop();
        _autoHide = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Normal, (_, _) =>
        {
            _autoHide!.Stop();
            Hide();
        });
        _autoHide.Start();
    }

    private void OnRecordApp(object? s, RoutedEventArgs e)
    {
        Hide();
        RecordRequested?.Invoke(_currentPid);
    }

    private void OnRecordAll(object? s, RoutedEventArgs e)
    {
        Hide();
        RecordRequested?.Invoke(null);
    }

    private void PositionTopRight()
    {
        // Avalonia 11 window position uses physical pixels. Primary screen's
        // WorkingArea is in physical pixels; Width/Height are in DIPs.
        var screen = Screens.Primary;
        if (screen == null) return;
        var wa = screen.WorkingArea;
        double scale = screen.Scaling;
        int physW = (int)(Width * scale);
        int physMargin = (int)(12 * scale);
        // E.g. at scaling 1.5, 340 DIPs become 510 px and the margin 18 px, so the left edge is
        // 528 px inside the working area's right edge.
        Position = new PixelPoint(wa.Right - physW - physMargin, wa.Y + physMargin);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Just hide — the HUD is reused, never closed
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }
}
