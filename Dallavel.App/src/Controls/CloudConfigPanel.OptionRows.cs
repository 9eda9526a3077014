/*
 * Builds one option row in code: a fixed-width purpose label on the left and, on the right, a bold
 * name with status badges above a smaller note. Every binding uses a bare path, so the row shows
 * whatever object becomes its DataContext. The three badges come from one helper that differs only
 * in brush key, visibility path and text colouring.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Dallavel.App.Controls
{
    public partial class CloudConfigPanel : UserControl
    {
        private static Control BuildOptionRow()
        {
            // The label column is fixed at 150 pixels and the details column takes all remaining
            // width, so labels line up across stacked rows.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                Margin = new Thickness(0, 3, 0, 3)
            };
            row.Bind(ToolTip.TipProperty, new Binding("PurposeDetail"));
            // Alpha is zero, so nothing is painted, but a non-null background makes the whole row
            // hit-testable, which lets the PurposeDetail tooltip appear over empty space too.
            row.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);

            var label = new TextBlock();
            row.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Purpose"));
            label.FontSize = 12;
            label.Classes.Add("paw-secondary");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, 1, 0, 0);
            label.TextWrapping = TextWrapping.Wrap;

            var details = new StackPanel();
            row.Children.Add(details);
            Grid.SetColumn(details, 1);
            details.Spacing = 2;

            var header = new WrapPanel();
            details.Children.Add(header);

            var title = new TextBlock();
            header.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.FontSize = 12;
            title.FontWeight = FontWeight.SemiBold;
            title.Margin = new Thickness(0, 0, 8, 0);
            title.VerticalAlignment = VerticalAlignment.Bottom;
            title.TextWrapping = TextWrapping.Wrap;

            // Each badge shows the same Tag text and is visible only while its bound path is true,
            // so two or all three can appear at once if the data allows it.
            header.Children.Add(CreateBadge("PawToolGreenBrush", "Ok", true));
            header.Children.Add(CreateBadge("PawToolOrangeBrush", "Warn", true));
            header.Children.Add(CreateBadge("PawStrokeBrush", "Neutral", false));

            var description = new TextBlock();
            details.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Note"));
            description.FontSize = 11;
            description.Classes.Add("paw-secondary");
            description.TextWrapping = TextWrapping.Wrap;

            return row;
        }

        /// <summary>
        /// Returns a rounded outline whose border brush, and optionally text brush, come from the
        /// named resource key.
        /// </summary>
        private static Border CreateBadge(string brushKey, string visibilityPath, bool colouredText)
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(7, 7, 7, 7),
                Padding = new Thickness(6, 0, 6, 0),
                BorderThickness = new Thickness(1, 1, 1, 1),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // A dynamic resource is looked up through the control tree and re-applied when that
            // resource changes, such as on a theme switch.
            badge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(brushKey));
            badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

            var text = new TextBlock();
            badge.Child = text;
            text.Bind(TextBlock.TextProperty, new Binding("Tag"));
            text.FontSize = 10;
            if (colouredText)
            {
                text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(brushKey));
            }
            else
            {
                // The neutral badge keeps an outline only and takes its text colour from the
                // shared secondary style.
                text.Classes.Add("paw-secondary");
            }

            return badge;
        }
    }
}
