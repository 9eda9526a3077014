/*
 * Builds the record view of the history window in code, top to bottom: a placeholder status card,
 * then the summaries group, then the notes card. The summaries group holds an edit bar, the cloud
 * summary card, the chapter list, the local summary card and a rewrite-result card.
 * BuildRecordSections calls BuildSummaryCard twice, and each call adds a regenerate flyout from
 * BuildRegenerateButton, so both summaries share one layout and the same bound view-model state.
 * Every value comes from BindTo, which binds a property path on the data context, or from
 * BindResource, which binds a dynamic resource key. A path starting with "!" binds the negated
 * value, and that is how each view and its editor swap places.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Dallavel.App.Controls;

using AvaloniaWindow = Avalonia.Controls.Window;
using Path = Avalonia.Controls.Shapes.Path;

namespace Dallavel.App.Windows;

/// <summary>
/// The full record for a library conversation: its summaries, its chapters,
/// and its notes, each shown as a card that can be edited in place.
/// </summary>
public partial class HistoryWindow : AvaloniaWindow
{
    /// <summary>
    /// Path markup parsed by Geometry.Parse for each summary card's icon; the icon sets only a
    /// stroke brush and no fill, so the shape is drawn as lines.
    /// </summary>
    private const string DocumentIcon = "M4,3 H16 L21,8 V22 H4 Z M16,3 V9 H21 M8,13 H17 M8,17 H15";

    /// <summary>
    /// The order here is the order of the style list, and the selected position is stored through
    /// RewriteIndex, so reordering or inserting keys changes which style a saved index
    /// picks.
    /// </summary>
    private static readonly string[] RegenerateStyleKeys =
    {
        "loc_3d708e8e8b1f",
        "loc_3bce4e6eacd1",
        "loc_7f17ee31c4db",
        "loc_73fe6c01b502",
        "loc_2b10195ac07b",
        "loc_4eafa9e925b3",
    };

    /// <summary>
    /// Returns a fresh tree on each call; the three named sections live in a NameScope owned by
    /// this root, so name lookups against this tree resolve them.
    /// </summary>
    private Control BuildRecordSections()
    {
        var root = new StackPanel { Spacing = 16, Margin = new Thickness(0, 0, 0, 14) };
        // Setting Name in code does not register a control, so each named section is also added to
        // this scope by hand.
        var scope = new NameScope();
        NameScope.SetNameScope(root, scope);

        // Status card above the summaries.
        var status = new Border { Name = "SummarySection", Padding = new Thickness(16) };
        scope.Register("SummarySection", status);
        status.Classes.Add("paw-card");
        // The status card shows only while ShowSummaryPlaceholder is true; its title and hint text
        // come from the view model rather than from resources.
        BindTo(status, Visual.IsVisibleProperty, "ShowSummaryPlaceholder");
        var statusBody = new StackPanel { Spacing = 6 };
        var statusTitle = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 14 };
        BindTo(statusTitle, TextBlock.TextProperty, "SummaryPlaceholderTitle");
        var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindTo(statusText, TextBlock.TextProperty, "SummaryPlaceholderHint");
        statusText.Classes.Add("paw-secondary");
        statusBody.Children.Add(statusTitle);
        statusBody.Children.Add(statusText);
        status.Child = statusBody;
        root.Children.Add(status);

        // The summaries group nests inside root, so the cards in it sit 14 apart while root's own
        // sections sit 16 apart.
        var summaries = new StackPanel { Spacing = 14 };

        // Edit bar, only while the summaries are being edited.
        var editBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The bar is visible only while EditSummary is true, and the checkbox below binds the same
        // flag, so the checkbox can only leave edit mode; unchecking it hides the bar and returns
        // both summary cards to their views.
        BindTo(editBar, Visual.IsVisibleProperty, "EditSummary");
        var editToggle = new CheckBox();
        BindResource(editToggle, ContentControl.ContentProperty, "loc_9bbfe496c6c0");
        BindTo(editToggle, ToggleButton.IsCheckedProperty, "EditSummary");
        var saveSummary = new Button { FontSize = 12 };
        BindResource(saveSummary, ContentControl.ContentProperty, "loc_991bb7cfe5a8");
        // Saving runs SaveEditsCommand from the data context; its enabled state comes from that
        // command.
        BindTo(saveSummary, Button.CommandProperty, "SaveEditsCommand");
        editBar.Children.Add(editToggle);
        editBar.Children.Add(saveSummary);
        summaries.Children.Add(editBar);

        // Cloud card: visible on ShowCloudSummary, accent-brush icon, regenerate parameter
        // "cloud", text from CloudSummary, chapter markers hidden by HideCloudChapters.
        summaries.Children.Add(BuildSummaryCard(
            "ShowCloudSummary", "PawAccentBrush", "loc_634a0181e247", "cloud", "CloudSummary", "HideCloudChapters"));

        // The chapter list sits between the two summary cards and shows only when HasChapters is
        // true.
        var chapters = new Border { Name = "ChaptersSection", Padding = new Thickness(16) };
        scope.Register("ChaptersSection", chapters);
        chapters.Classes.Add("paw-card");
        BindTo(chapters, Visual.IsVisibleProperty, "HasChapters");
        var chapterList = new ChapterListView();
        // Chapters, recording start, duration, playback position and playing state all feed the
        // list, which is what lets it mark the current chapter as playback moves.
        BindTo(chapterList, ChapterListView.ChaptersProperty, "Chapters");
        BindTo(chapterList, ChapterListView.RecordingStartProperty, "RecordingStart");
        BindTo(chapterList, ChapterListView.DurationProperty, "DurationSeconds");
        BindTo(chapterList, ChapterListView.PositionProperty, "PlaybackSeconds");
        BindTo(chapterList, ChapterListView.IsPlayingProperty, "IsPlaying");
        // Chapter clicks go to the window's ChapterClicked handler.
        chapterList.ChapterClicked += ChapterClicked;
        chapters.Child = chapterList;
        summaries.Children.Add(chapters);

        // Local card: same layout as the cloud card but with the mic channel brush, the "local"
        // parameter and LocalSummary with HideLocalChapters.
        summaries.Children.Add(BuildSummaryCard(
            "ShowLocalSummary", "PawChannelMicBrush", "loc_eb26c66c2c7b", "local", "LocalSummary", "HideLocalChapters"));

        // Shows the markdown in RewriteResult only while HasRewriteResult is true; unlike the
        // other sections this card is not named in the scope.
        var actionItems = new Border { Padding = new Thickness(16) };
        actionItems.Classes.Add("paw-card");
        BindTo(actionItems, Visual.IsVisibleProperty, "HasRewriteResult");
        var actionItemsBody = new StackPanel { Spacing = 12 };
        var actionItemsTitle = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        BindResource(actionItemsTitle, TextBlock.TextProperty, "loc_f690677f7f7b");
        var actionItemsView = new MarkdownView();
        BindTo(actionItemsView, MarkdownView.MarkdownProperty, "RewriteResult");
        actionItemsView.CitationClicked += CitationClicked;
        actionItemsBody.Children.Add(actionItemsTitle);
        actionItemsBody.Children.Add(actionItemsView);
        actionItems.Child = actionItemsBody;
        summaries.Children.Add(actionItems);

        root.Children.Add(summaries);

        // Notes card with its own edit mode.
        var notes = new Border { Name = "NotesSection", Padding = new Thickness(16) };
        scope.Register("NotesSection", notes);
        notes.Classes.Add("paw-card");
        BindTo(notes, Visual.IsVisibleProperty, "ShowNotes");
        var notesBody = new StackPanel { Spacing = 10 };
        var notesHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var notesTitle = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
        BindResource(notesTitle, TextBlock.TextProperty, "loc_b778e307964f");
        var editNotes = new Button { FontSize = 11, Padding = new Thickness(7, 3, 7, 3) };
        Grid.SetColumn(editNotes, 1);
        BindResource(editNotes, ContentControl.ContentProperty, "loc_cb100fb35e7b");
        // The notes edit button uses a click handler rather than a command, so entering notes edit
        // mode goes through EditNotesClicked.
        editNotes.Click += EditNotesClicked;
        notesHeader.Children.Add(notesTitle);
        notesHeader.Children.Add(editNotes);
        notesBody.Children.Add(notesHeader);

        var notesView = new MarkdownView();
        BindTo(notesView, MarkdownView.MarkdownProperty, "Notes");
        // The rendered notes hide while EditNotes is true, leaving only the editor in view.
        BindTo(notesView, Visual.IsVisibleProperty, "!EditNotes");
        notesView.CitationClicked += CitationClicked;
        notesBody.Children.Add(notesView);

        var notesEditor = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120 };
        // When CanEdit is false the editor can still be shown but it is read-only.
        BindTo(notesEditor, TextBox.IsReadOnlyProperty, "!CanEdit");
        BindTo(notesEditor, TextBox.TextProperty, "Notes");
        BindTo(notesEditor, Visual.IsVisibleProperty, "EditNotes");
        notesBody.Children.Add(notesEditor);

        var saveNotes = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        // This reuses the summary's save text and SaveEditsCommand, so saving notes runs the same
        // command as saving summaries.
        BindResource(saveNotes, ContentControl.ContentProperty, "loc_991bb7cfe5a8");
        BindTo(saveNotes, Button.CommandProperty, "SaveEditsCommand");
        // Shown only in notes edit mode, beside the editor.
        BindTo(saveNotes, Visual.IsVisibleProperty, "EditNotes");
        notesBody.Children.Add(saveNotes);

        notes.Child = notesBody;
        root.Children.Add(notes);

        return root;
    }

    /// <summary>
    /// Builds one summary card; visiblePath, summaryPath and hideChaptersPath are binding paths,
    /// iconBrushKey and titleKey are resource keys, and source becomes the regenerate command
    /// parameter.
    /// </summary>
    private Border BuildSummaryCard(
        string visiblePath,
        string iconBrushKey,
        string titleKey,
        string source,
        string summaryPath,
        string hideChaptersPath)
    {
        var card = new Border { Padding = new Thickness(16) };
        card.Classes.Add("paw-card");
        BindTo(card, Visual.IsVisibleProperty, visiblePath);

        var body = new StackPanel { Spacing = 12 };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var heading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var icon = new Path
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            Data = Geometry.Parse(DocumentIcon),
        };
        BindResource(icon, Shape.StrokeProperty, iconBrushKey);
        var title = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        BindResource(title, TextBlock.TextProperty, titleKey);
        heading.Children.Add(icon);
        heading.Children.Add(title);
        header.Children.Add(heading);

        // The regenerate button goes in the Auto column, so it stays at the right edge while the
        // heading takes the remaining width.
        var actions = new Panel();
        Grid.SetColumn(actions, 1);
        actions.Children.Add(BuildRegenerateButton(source));
        header.Children.Add(actions);
        body.Children.Add(header);

        var view = new MarkdownView();
        BindTo(view, MarkdownView.MarkdownProperty, summaryPath);
        BindTo(view, MarkdownView.HideChaptersProperty, hideChaptersPath);
        // Both summary cards follow the single EditSummary flag, so they switch between view
        // and editor together.
        BindTo(view, Visual.IsVisibleProperty, "!EditSummary");
        view.CitationClicked += CitationClicked;
        // Time links in the summary go to MinutesTimeClicked, while citation links share
        // CitationClicked with the notes and rewrite views.
        view.TimeClicked += MinutesTimeClicked;
        body.Children.Add(view);

        var editor = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 220 };
        BindTo(editor, TextBox.IsReadOnlyProperty, "!CanEdit");
        // TextBox.Text binds two-way by default, so typing here writes back to the same
        // summaryPath the markdown view renders.
        BindTo(editor, TextBox.TextProperty, summaryPath);
        BindTo(editor, Visual.IsVisibleProperty, "EditSummary");
        body.Children.Add(editor);

        card.Child = body;
        return card;
    }

    /// <summary>
    /// Each card gets its own flyout, but both flyouts bind the same RewriteIndex and
    /// RewriteInstruction, so a style or instruction chosen for the cloud summary also applies
    /// to the local one.
    /// </summary>
    private static Button BuildRegenerateButton(string source)
    {
        // One button per card; its content text is the same resource used for the flyout title.
        var button = new Button { FontSize = 11, Padding = new Thickness(7, 3, 7, 3) };
        BindResource(button, ContentControl.ContentProperty, "loc_9cf6d4395272");
        // Both the button and the run action inside its flyout are disabled while Analyzing is
        // true, so no rewrite can start during analysis.
        BindTo(button, InputElement.IsEnabledProperty, "!Analyzing");

        // The fixed 280 width keeps the flyout from resizing as the localized item texts change
        // length.
        var panel = new StackPanel { Width = 280, Spacing = 10 };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindResource(title, TextBlock.TextProperty, "loc_9cf6d4395272");
        panel.Children.Add(title);

        var style = new LocalizedComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // SelectedIndex is a position in RegenerateStyleKeys, from 0 to 5; for example, a stored
        // RewriteIndex of 2 selects the third key.
        BindTo(style, SelectingItemsControl.SelectedIndexProperty, "RewriteIndex");
        foreach (var key in RegenerateStyleKeys)
        {
            var item = new ComboBoxItem();
            // Each item's text is a dynamic resource, so the list updates when the resource under
            // its key is replaced and never stores fixed text.
            BindResource(item, ContentControl.ContentProperty, key);
            style.Items.Add(item);
        }
        panel.Children.Add(style);

        var instructions = new TextBox();
        // The free-text instruction is shared state: text typed in one card's flyout appears in
        // the other's.
        BindTo(instructions, TextBox.TextProperty, "RewriteInstruction");
        BindResource(instructions, TextBox.WatermarkProperty, "loc_ece15d080781");
        panel.Children.Add(instructions);

        // The source string, "cloud" or "local", is the only thing that tells the shared
        // RewriteCommand which summary to rebuild.
        var run = new Button { CommandParameter = source };
        BindResource(run, ContentControl.ContentProperty, "loc_2aa25f90c812");
        run.Classes.Add("paw-primary");
        BindTo(run, Button.CommandProperty, "RewriteCommand");
        BindTo(run, InputElement.IsEnabledProperty, "!Analyzing");
        panel.Children.Add(run);

        // The flyout panel is built once per button and reused each time the flyout opens.
        button.Flyout = new Flyout { Content = panel };
        return button;
    }

    /// <summary>
    /// Each call makes a new Binding with only a path, so it resolves against the target's
    /// inherited DataContext and uses the property's default binding mode.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// DynamicResourceExtension looks up the key through the target's resource tree, so the value
    /// follows later changes to that resource.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}
