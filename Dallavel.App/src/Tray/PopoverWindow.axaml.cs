using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Dallavel.App.Tray;

/// <summary>
/// The tray popover UI: custom chrome (no title bar/border), transient —
/// dismisses on outside click (deactivate) or Esc, and always anchored ABOVE
/// the taskbar, centred horizontally on the tray icon.
///
/// <para>
/// Positioned screen-relatively via <see cref="PixelPoint"/> at show time,
/// using the <em>target</em> screen's scaling to turn the logical gap and
/// window size into physical pixels: on a 125% screen the 8 logical px gap
/// becomes ceil(8 × 1.25) = 10 physical px. <see cref="ToggleAt"/> is the
/// single entry point for showing the popover.
/// </para>
/// </summary>
public partial class PopoverWindow : Window
{
    /// <summary>Logical gap between the popover and the taskbar's inner edge.</summary>
    private const double GapLogicalPx = 8d;

    /// <summary>Last shell-provided click point (physical px, the icon coordinate space).</summary>
    private PixelPoint? _anchor;

    /// <summary>
    /// Preview mode: keeps the popover on screen when focus leaves it —
    /// deactivation alone no longer hides it; Esc still does.
    /// </summary>
    internal bool KeepOpenForPreview { get; set; }

    public PopoverWindow()
    {
        InitializeComponent();

        // Transient popover: dismiss when focus leaves (click anywhere outside),
        // except in preview mode, where it stays open.
        Deactivated += (_, _) =>
        {
            if (!KeepOpenForPreview) Hide();
        };

        // Content can resize while visible — re-seat above the taskbar
        // (height tracks actual content).
        SizeChanged += (_, _) =>
        {
            if (IsVisible) PositionAtAnchor();
        };

        KeyDown += (_, e) =>
        {
            // Esc hides even in preview mode.
            if (e.Key != Key.Escape) return;
            Hide();
            e.Handled = true;
        };

    }

    /// <summary>
    /// Toggles popover visibility anchored above the taskbar with its horizontal
    /// center at <paramref name="anchor"/> (the tray icon's physical-px rect
    /// center): shown → hide; hidden → size to content, seat, show, activate.
    /// </summary>
    public void ToggleAt(PixelPoint anchor)
    {
        if (IsVisible)
        {
            Hide();
            return;
        }

        _anchor = anchor;

        // Working-area height of the SHOWING screen minus the 8 gap on each
        // edge ⇒ the content can never extend past the taskbar line.
        var screen = Screens.ScreenFromPoint(anchor) ?? Screens.Primary;
        if (screen != null)
            MaxHeight = Math.Max(1d, screen.WorkingArea.Height / screen.Scaling - 2 * GapLogicalPx);

        var content = Content as Control;
        if (content != null)
        {
            // Measured (not rendered+rounded) desired height at the current
            // content state; MaxHeight keeps it inside the working area.
            content.Measure(new Size(Width, MaxHeight));
            PositionAtAnchor(content.DesiredSize.Height);
        }

        Show();
        Activate();

        // Re-seat once after first layout, using the rendered height.
        Dispatcher.UIThread.Post(() =>
        {
            // Loaded priority runs after layout, so Bounds.Height now holds the rendered height.
            if (IsVisible) PositionAtAnchor();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Seats Position: X centered on the anchor, clamped inside the anchor
    /// screen's working area; Y bottom-aligned to the work-area bottom minus
    /// the gap when the anchor lies in the lower half of the screen, otherwise top-aligned.
    /// <paramref name="measuredHeight"/> (logical px at the target scale) pre-empts
    /// one frame's render rounding; Bounds.Height is the steady-state source.
    /// </summary>
    private void PositionAtAnchor(double? measuredHeight = null)
    {
        if (_anchor is not { } a) return;

        var screen = Screens.ScreenFromPoint(a) ?? Screens.Primary;
        if (screen is null) return;

        var wa = screen.WorkingArea;           // PixelRect, screen physical px
        var s = screen.Scaling;                // 1.25 on 125% screens
        var gp = (int)Math.Ceiling(GapLogicalPx * s);

        // Rounding up keeps the reserved space from falling short of the rendered size.
        int w = (int)Math.Ceiling(Width * s);
        int h = (int)Math.Ceiling((measuredHeight ?? Bounds.Height) * s);

        int leftMin = wa.X + gp;
        int topMin = wa.Y + gp;
        // Math.Max keeps the upper bound at or above the lower one, so Math.Clamp below does not
        // throw when the window is wider than the working area.
        int leftMax = Math.Max(leftMin, wa.Right - w - gp);
        int topMax = Math.Max(topMin, wa.Bottom - h - gp);

        // With the anchor at X 1800 and w 450, x starts at 1575 before the clamp.
        int x = Math.Clamp(a.X - w / 2, leftMin, leftMax);
        // An anchor in the lower half means a bottom taskbar, so seat above it; otherwise seat
        // below the top edge. With the working area at Y 0 and height 1040, an anchor at Y 1060 is
        // past 520, so topMax is used.
        int y = a.Y > wa.Y + wa.Height / 2 ? topMax : topMin;
        Position = new PixelPoint(x, y);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Cancelling the close keeps this window instance alive so ToggleAt can show it again;
        // closing only hides it.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private void RepositionIfVisible()
    {
        if (IsVisible) PositionAtAnchor();
    }
}
