/*
 * Lays out exactly three children (a title, an actions strip and a delete control) in one of three
 * arrangements chosen from the available width. Measure picks the arrangement and stores IsCompact
 * and IsTwoRows, and Arrange reads those flags, so Arrange relies on a prior Measure. In
 * single-row form the title fills the left and the other two sit at the right edge; otherwise the
 * title spans a first row above them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;

namespace Dallavel.App.Controls;

public sealed class RibbonLayout : Panel
{
    public static readonly StyledProperty<double> TitleMinWidthProperty = AvaloniaProperty.Register<RibbonLayout,double>(nameof(TitleMinWidth), 300);
    public static readonly StyledProperty<double> GapProperty = AvaloniaProperty.Register<RibbonLayout,double>(nameof(Gap), 16);
    public static readonly StyledProperty<double> RowGapProperty = AvaloniaProperty.Register<RibbonLayout,double>(nameof(RowGap), 6);

    /// <summary>
    /// NaN until the first measure made while not compact; after that it holds the last width
    /// measured outside compact mode.
    /// </summary>
    private double _captionedWidth = double.NaN;

    static RibbonLayout() => AffectsMeasure<RibbonLayout>(TitleMinWidthProperty, GapProperty, RowGapProperty);

    public double TitleMinWidth { get => GetValue(TitleMinWidthProperty); set => SetValue(TitleMinWidthProperty, value); }
    public double Gap { get => GetValue(GapProperty); set => SetValue(GapProperty, value); }
    public double RowGap { get => GetValue(RowGapProperty); set => SetValue(RowGapProperty, value); }

    public bool IsCompact { get; private set; }
    public bool IsTwoRows { get; private set; }
    /// <summary>
    /// Returns 0 for a single row, 1 for the title above full actions, and 2 for compact. For
    /// example, with captioned 150, gap 16 and title 300: available 500 gives 0 (466 fits), 400
    /// gives 1 and 100 gives 2.
    /// </summary>
    public static int Arrangement(double available, double captionedActions, double titleMinimum, double gap)
        => available >= captionedActions + gap + titleMinimum ? 0 : available >= captionedActions ? 1 : 2;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Any other child count falls back to the plain Panel measure, and arrange does the same.
        if (Children.Count != 3) return base.MeasureOverride(availableSize);
        var title = Children[0]; var actions = Children[1]; var delete = Children[2];
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        actions.Measure(infinite); delete.Measure(infinite);

        var captionedWidth = actions.DesiredSize.Width + Gap + delete.DesiredSize.Width;
        if (!IsCompact) _captionedWidth = captionedWidth;
        // While compact, the cached width is used, so leaving compact mode depends on the width
        // measured before it was entered.
        var captionedDemand = double.IsNaN(_captionedWidth) ? captionedWidth : _captionedWidth;
        // With unbounded width, ask for exactly the single-row width.
        var normalWidth = double.IsInfinity(availableSize.Width) ? captionedDemand + Gap + TitleMinWidth : availableSize.Width;
        var arrangement = Arrangement(normalWidth, captionedDemand, TitleMinWidth, Gap);
        var compact = arrangement == 2;
        // Toggling the pseudo-class can restyle the children, so measure is requested again to
        // pick up their new sizes.
        if (compact != IsCompact) { IsCompact = compact; PseudoClasses.Set(":compact", compact); InvalidateMeasure(); }
        IsTwoRows = arrangement != 0;
        var actionHeight = Math.Max(actions.DesiredSize.Height, delete.DesiredSize.Height);
        if (IsTwoRows)
        {
            title.Measure(new Size(normalWidth, double.PositiveInfinity));
            return new(normalWidth, title.DesiredSize.Height + RowGap + actionHeight);
        }

        // The title gets the width left after the actions, the delete control and two gaps,
        // clamped at zero.
        title.Measure(new(Math.Max(0, normalWidth - captionedWidth - Gap), double.PositiveInfinity));
        return new(normalWidth, Math.Max(title.DesiredSize.Height, actionHeight));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count != 3) return base.ArrangeOverride(finalSize);
        var title = Children[0]; var actions = Children[1]; var delete = Children[2];
        var height = Math.Max(actions.DesiredSize.Height, delete.DesiredSize.Height);
        var deleteWidth = delete.DesiredSize.Width;
        if (IsTwoRows)
        {
            var titleHeight = title.DesiredSize.Height;
            title.Arrange(new(0,0,finalSize.Width,titleHeight));
            var top = titleHeight + RowGap;
            // Narrows the actions so they stop a gap short of the right-aligned delete control.
            var actionWidth = Math.Min(actions.DesiredSize.Width,Math.Max(0,finalSize.Width-deleteWidth-Gap));
            actions.Arrange(new(0,top,actionWidth,height));
            delete.Arrange(new(Math.Max(0,finalSize.Width-deleteWidth),top,deleteWidth,height));
        }
        else
        {
            var actionWidth = actions.DesiredSize.Width;
            // The actions start where the right-packed actions, gap and delete control begin,
            // clamped at zero.
            var deleteX = Math.Max(0, finalSize.Width - deleteWidth - Gap - actionWidth);
            title.Arrange(new(0,0,Math.Max(0,deleteX-Gap),finalSize.Height));
            actions.Arrange(new(deleteX,0,actionWidth,finalSize.Height));
            delete.Arrange(new(finalSize.Width-deleteWidth,0,deleteWidth,finalSize.Height));
        }
        return finalSize;
    }
}
