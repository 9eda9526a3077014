/*
 * Partial settings window code that asks its view model to reload sessions when the window opens,
 * and that builds in code a card template for model list items. The card has a header row of
 * action buttons and a title, then a download progress bar and a status line. Each of these is
 * bound by name to properties and commands of the item used as its data context. Installed and
 * downloading flags decide which buttons show, so one card offers download, cancel or manage
 * actions as those flags change.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Dallavel.App.Client;
using Dallavel.App.Features.Devices;
using Dallavel.App.Features.Settings;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// View model whose sessions are reloaded on open; while it is null, the refresh does nothing.
    /// </summary>
    private SettingsViewModel? _vm;

    public SettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Base handling runs first, then the refresh, so session data is requested each time the
    /// window is shown.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        RefreshSessions();
    }

    private void RefreshSessions()
    {
        _vm?.RefreshSessions();
    }

    /// <summary>
    /// The template builds a new control tree for each item and ignores both lambda parameters, so
    /// every value comes from bindings resolved against the item's data context at runtime.
    /// </summary>
    private static IDataTemplate CreateModelItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Brushes come from resource observables, so they follow theme changes instead of
            // staying fixed at creation.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("PawSurfaceBrush"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("PawStrokeBrush"));

            var root = new StackPanel { Spacing = 6 };
            border.Child = root;

            var header = new DockPanel();
            root.Children.Add(header);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            // The actions are docked right and added before the title, so the buttons take their
            // width first and the title fills the remaining space.
            DockPanel.SetDock(actions, Dock.Right);
            header.Children.Add(actions);

            var downloadButton = new Button();
            downloadButton.Bind(Button.ContentProperty, downloadButton.GetResourceObservable("loc_4673a2306165"));
            downloadButton.Classes.Add("paw-primary");
            downloadButton.Bind(Button.CommandProperty, new Binding("DownloadCommand"));
            // Download shows only when the item is not installed, and it is disabled, not hidden,
            // while a download runs; Cancel below is visible only during that download.
            downloadButton.Bind(Visual.IsVisibleProperty, new Binding("!IsInstalled"));
            downloadButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsDownloading"));
            actions.Children.Add(downloadButton);

            var cancelButton = new Button();
            cancelButton.Bind(Button.ContentProperty, cancelButton.GetResourceObservable("loc_2cd0f3be8738"));
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelDownloadCommand"));
            cancelButton.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
            actions.Children.Add(cancelButton);

            var primaryActionButton = new Button();
            primaryActionButton.Bind(Button.ContentProperty, new Binding("PrimaryActionLabel"));
            primaryActionButton.Classes.Add("paw-primary");
            primaryActionButton.Bind(Button.CommandProperty, new Binding("PrimaryActionCommand"));
            primaryActionButton.Bind(Visual.IsVisibleProperty, new Binding("IsPrimaryActionVisible"));
            actions.Children.Add(primaryActionButton);

            var secondaryActionButton = new Button();
            secondaryActionButton.Bind(Button.ContentProperty, new Binding("SecondaryActionLabel"));
            secondaryActionButton.Bind(Button.CommandProperty, new Binding("SecondaryActionCommand"));
            // Secondary and delete actions appear only for installed items, while the primary
            // action has its own visibility flag.
            secondaryActionButton.Bind(Visual.IsVisibleProperty, new Binding("IsInstalled"));
            actions.Children.Add(secondaryActionButton);

            var deleteButton = new Button();
            deleteButton.Bind(Button.ContentProperty, deleteButton.GetResourceObservable("loc_2f9daa828907"));
            deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("IsInstalled"));
            actions.Children.Add(deleteButton);

            var nameRun = new Run { FontWeight = FontWeight.SemiBold };
            nameRun.Bind(Run.TextProperty, new Binding("Name"));
            var sizeRun = new Run();
            sizeRun.Bind(Run.TextProperty, new Binding("SizeText"));

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Inlines = new InlineCollection()
            };
            // The title reads name, a middle-dot separator padded with extra spaces on both sides,
            // then size, with only the name in semibold.
            title.Inlines.Add(nameRun);
            title.Inlines.Add(" ");
            title.Inlines.Add(new Run { Text = " · " });
            title.Inlines.Add(" ");
            title.Inlines.Add(sizeRun);
            header.Children.Add(title);

            // With a range of 0 to 1, DownloadProgress is read as a fraction, so a value of 0.25
            // fills a quarter of the bar.
            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Height = 4
            };
            progress.Bind(ProgressBar.ValueProperty, new Binding("DownloadProgress"));
            progress.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
            root.Children.Add(progress);

            // The status line stays visible in every state and sits below the progress bar.
            var status = new TextBlock();
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Classes.Add("paw-secondary");
            root.Children.Add(status);

            return border;
        });
    }
}
