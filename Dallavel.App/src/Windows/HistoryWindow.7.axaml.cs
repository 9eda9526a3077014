/*
 * Shows saved recordings grouped by day and lets the user open a transcript or the transcripts
 * folder. The constructor makes sure the transcripts directory exists, shows its path, binds the
 * list to _days, and queues the first load at background priority. LoadRecordingsAsync reads day
 * groups from the application's recording store and rebuilds _days. Refresh runs that load again.
 * Double-tapping opens a TranscriptWindow for the selected recording. Two static factories build,
 * in code, a ListBoxItem theme and a data template for recording rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Veldalio.Application.ImportExport;

namespace Dallavel.App.Windows
{
    public partial class HistoryWindow : Window
    {
        /// <summary>
        /// Display row for one recording; Meta holds the time, duration and speaker text, already
        /// formatted by LoadRecordingsAsync.
        /// </summary>
        private sealed class HistoryRecordingItem
        {
            public required string Id { get; init; }
            public required string Title { get; init; }
            public required string Meta { get; init; }
        }

        /// <summary>
        /// One day group: a label plus its recording rows, filled before the group is added to
        /// _days.
        /// </summary>
        private sealed class HistoryDayItem
        {
            public required string Label { get; init; }
            public ObservableCollection<HistoryRecordingItem> Recordings { get; } = new();
        }

        /// <summary>
        /// Bound as the list's ItemsSource, so changes show at once. It is cleared and refilled on
        /// every load.
        /// </summary>
        private readonly ObservableCollection<HistoryDayItem> _days = new();

        public HistoryWindow()
        {
            InitializeComponent();

            var transcriptsDir = new StorageLocations().TranscriptsDirectory;
            // CreateDirectory does nothing if the folder already exists, so the folder is present
            // before its path is shown or opened.
            Directory.CreateDirectory(transcriptsDir);
            TranscriptsDirText.Text = transcriptsDir;

            Recordings.ItemsSource = _days;

            // Background priority lets higher-priority dispatcher work run before loading starts.
            // The task is discarded, so a failure during the load is not observed here.
            _ = Dispatcher.UIThread.InvokeAsync(
                () => LoadRecordingsAsync(),
                DispatcherPriority.Background);
        }

        private static ControlTheme CreateRecordingItemTheme()
        {
            // Replaces the default item look: transparent at rest, with state styles below
            // changing the background and border.
            var theme = new ControlTheme(typeof(ListBoxItem))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PawTextBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(3, 2)),
                    new Setter(Layoutable.MarginProperty, new Thickness(4, 1)),
                    new Setter(Control.FocusAdornerProperty, null),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ListBoxItem>((_, scope) =>
                    {
                        // Named and registered as PART_ContentPresenter so the ListBoxItem can
                        // find its content host by that name.
                        var presenter = new ContentPresenter
                        {
                            Name = "PART_ContentPresenter",
                            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                            [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                            [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                        };
                        // Set at Template priority, the level used for values a template gives its
                        // own parts, so a local value can still override it.
                        presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);

                        var surface = new Border
                        {
                            Name = "TreeSurface",
                            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                            [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                            [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                            Child = presenter,
                        };
                        // Rounds the surface that the state styles colour.
                        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(6), BindingPriority.Template);

                        scope.Register("TreeSurface", surface);
                        scope.Register("PART_ContentPresenter", presenter);
                        return surface;
                    })),
                },
            };

            // The state styles nest under the theme and override only the setters they name.
            // Selected rows use accent colours with white text.
            theme.Children.Add(new Style(x => x.Nesting().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PawSurfaceBrush")),
                },
            });
            theme.Children.Add(new Style(x => x.Nesting().Class(":selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PawAccentBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                },
            });
            // With the default focus adorner turned off above, keyboard focus is shown by this
            // accent border instead.
            theme.Children.Add(new Style(x => x.Nesting().Class(":focus-visible"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PawAccentBrush")),
                },
            });
            // Keeps disabled rows fully opaque.
            theme.Children.Add(new Style(x => x.Nesting().Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d),
                },
            });

            return theme;
        }

        private static IDataTemplate CreateRecordingItemTemplate()
        {
            // Each row has two lines: the title, trimmed with an ellipsis when too long, and the
            // Meta line, styled as secondary text.
            return new FuncDataTemplate<HistoryRecordingItem>((_, _) => new StackPanel
            {
                Spacing = 3,
                Margin = new Thickness(0, 5),
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(HistoryRecordingItem.Title)),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(HistoryRecordingItem.Meta)),
                        Classes = { "paw-secondary" },
                    },
                },
            });
        }

        private IRecordingStore? FindRecordingStore()
        {
            // Yields null when there is no current application.
            return ((App?)Avalonia.Application.Current)?.RecordingStore;
        }

        private async Task LoadRecordingsAsync()
        {
            var store = FindRecordingStore();
            // With no store the list is left as it is.
            if (store is null) return;

            var grouped = await store.LoadGroupedByDayAsync();
            // Clearing only after the await keeps the old rows visible while the store is read.
            _days.Clear();
            foreach (var day in grouped)
            {
                var item = new HistoryDayItem { Label = day.Label };
                foreach (var rec in day.Recordings)
                {
                    item.Recordings.Add(new HistoryRecordingItem
                    {
                        Id = rec.Id,
                        Title = rec.Title,
                        Meta = $"{rec.StartedAt:HH:mm}  ·  {FormatDuration(rec.Duration)}  ·  {rec.SpeakerCount} speaker{(rec.SpeakerCount == 1 ? "" : "s")}",
                    });
                }
                _days.Add(item);
            }
        }

        /// <summary>
        /// Seconds are dropped. 90 minutes gives TotalHours 1.5 and "1h 30m"; 45 seconds gives
        /// "0m". Whole hours come from TotalHours, so 25 hours gives "25h 0m".
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalHours >= 1)
            {
                return $"{(int)duration.TotalHours}h {duration.Minutes}m";
            }
            return $"{duration.Minutes}m";
        }

        private void OnRefreshClick(object? sender, RoutedEventArgs e)
        {
            // Fire-and-forget reload; the click handler does not wait for it.
            _ = LoadRecordingsAsync();
        }

        private void OnRecordingDoubleTapped(object? sender, TappedEventArgs e)
        {
            // Reads the current selection, not the tapped element. Nothing happens unless the
            // selection is a recording row.
            if (Recordings.SelectedItem is HistoryRecordingItem item)
            {
                // Each double-tap opens a separate window for that recording's id.
                var tw = new TranscriptWindow(item.Id);
                tw.Show();
            }
        }

        private void OnOpenFolderClick(object? sender, RoutedEventArgs e)
        {
            // Rebuilds the path in the same way as the constructor.
            var transcriptsDir = new StorageLocations().TranscriptsDirectory;
            OpenFolder(transcriptsDir);
        }

        private static void OpenFolder(string path)
        {
            try
            {
                // Only Linux and Windows are handled; on any other system nothing is launched.
                if (OperatingSystem.IsLinux())
                {
                    // The path is quoted so a path with spaces is passed as a single argument.
                    Process.Start("xdg-open", $"\"{path}\"");
                }
                else if (OperatingSystem.IsWindows())
                {
                    Process.Start("explorer", $"\"{path}\"");
                }
            }
            catch
            {
                // Ignore - folder may not exist
            }
        }
    }
}
