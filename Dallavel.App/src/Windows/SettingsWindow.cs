/*
 * Builds the visual for one list row: the item's own value as trimmed text, with a button beside
 * it that runs a remove command. The button takes its label and command from the view model of the
 * enclosing ItemsControl and passes the row's item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallavel.App.Windows
{
    public partial class SettingsWindow : Window
    {
        private static Control BuildListItem()
        {
            // The star column takes the leftover width and the auto column fits the button, so
            // long text is cut with an ellipsis.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                Margin = new Thickness(0, 1, 0, 1)
            };

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // An empty Binding binds to the row's DataContext itself, which is the list item.
            text.Bind(TextBlock.TextProperty, new Binding());
            grid.Children.Add(text);

            var link = new Button
            {
                FontSize = 12
            };
            Grid.SetColumn(link, 1);
            link.Classes.Add("paw-link");
            // Inside the row the DataContext is the item, so the ancestor search reaches the
            // list's view model.
            link.Bind(ContentControl.ContentProperty, new Binding("DataContext.RemoveItemText")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            link.Bind(Button.CommandProperty, new Binding("DataContext.RemoveItemCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // Passes the row's item so the command knows which entry to remove.
            link.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(link);

            return grid;
        }
    }
}
