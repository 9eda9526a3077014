using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Controls;

public partial class AnalysisPanel : UserControl
{
    private static Flyout? _open;

    public AnalysisPanel()
    {
        InitializeComponent();
    }

    // The cloud-service label doubles as the menu: its trigger lists the AI
    // services with the current one checked, plus an entry for configuring
    // more services.
    private void ServiceMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AnalysisPanelViewModel model
            || sender is not Control placementTarget)
            return;

        // Rebuilt on each click, so the entries and check mark match the current service list.
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };

        foreach (var service in model.Services)
        {
            var item = new MenuItem
            {
                Header = (service.IsCurrent ? "✓  " : "     ") + service.Text,
            };
            item.Click += (_, _) => model.SwitchServiceCommand.Execute(service.Label);
            flyout.Items.Add(item);
        }

        // A separator goes in only after listed services; with none, the configure entry stands
        // alone.
        if (flyout.Items.Count > 0)
            flyout.Items.Add(new Separator());

        var more = new MenuItem { Header = model.MoreServicesText };
        more.Click += (_, _) => model.ConfigureMoreCommand.Execute(null);
        flyout.Items.Add(more);

        flyout.ShowAt(placementTarget);
    }
}
