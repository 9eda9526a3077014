/*
 * Builds a horizontal hint row, a small secondary-styled note beside a compact button, whose
 * tooltip, note and label bind to the data context, with its appearance and clicks passed to two
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Dallavel.App.Windows
{
    public partial class HistoryWindow : Window
    {
        // The transcript hint row: a secondary note with a small action button,
        // its tooltip and texts bound to the data context.
        private Control BuildTranscriptHint()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10d,
                Margin = new Thickness(2d, 2d, 0d, 10d)
            };
            // Set on the panel, so one tooltip covers both the note and the button.
            panel.Bind(ToolTip.TipProperty, new Binding("Tip"));
            // Raised each time the row enters the visual tree, not only once.
            panel.AttachedToVisualTree += TranscriptHintShown;

            var text = new TextBlock
            {
                FontSize = 11d,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.Classes.Add("paw-secondary");
            panel.Children.Add(text);

            var button = new Button
            {
                FontSize = 11d,
                Padding = new Thickness(7d, 2d, 7d, 2d)
            };
            // Bound, so the label follows ButtonText on the data context.
            button.Bind(ContentControl.ContentProperty, new Binding("ButtonText"));
            button.Click += TranscriptHintClicked;
            panel.Children.Add(button);

            return panel;
        }
    }
}
