using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Controls;

public partial class AnalysisPanel : UserControl
{
    private static Flyout? _open;

    /// <summary>Opens a panel for <paramref name="model"/> in a flyout under <paramref name="target"/>,
    /// closing the one open before.</summary>
    public static void ShowAt(Control target, AnalysisPanelViewModel model)
    {
        if (_open is { IsOpen: true })
            _open.Hide();
        var flyout = new Flyout
        {
            Content = new AnalysisPanel { DataContext = model },
            FlyoutPresenterClasses = { "paw-control-flyout" },
            Placement = PlacementMode.Bottom,
        };
        flyout.Closed += (_, _) => { if (ReferenceEquals(_open, flyout)) _open = null; };
        model.CloseRequested += () => flyout.Hide();
        _open = flyout;
        flyout.ShowAt(target);
        // The "On this PC" row says whether Ollama is ready before anything is pressed.
        _ = model.ProbeLocalAsync();
    }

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
