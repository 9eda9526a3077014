/*
 * Builds in code the pieces the history window's view hosts: the tool-button theme, the document
 * list's row templates, chat message cards and project menu entries. The static constructor adds
 * the tool-button theme to the application resources before any view loads, since the sidebar rows
 * look it up as a static resource. OnInitialized registers templates for headers, transcript hints
 * and messages. OnDataContextChanged keeps two layout columns in step with the view model's chat
 * width. Menu entries all route to ProjectContextClicked, which reads their tag. Populate loads
 * the view's markup through AvaloniaXamlLoader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Dallavel.App.Controls;
using Dallavel.App.ViewModels;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Logic;

namespace Dallavel.App.Windows;

// The members of HistoryWindow.6.axaml.cs (whose constructor repeats the one in HistoryWindow.axaml.cs),
// and what the view needs to host the pieces the other files build in code.
public partial class HistoryWindow : Window
{
    /// <summary>
    /// The card's DataContext is the MeetingMessage the template receives, so "Role" and "Text" are
    /// read from the message.
    /// </summary>
    private Control BuildMessageCard()
    {
        var card = new Border
        {
            Padding = new Thickness(10, 10, 10, 10),
            Margin = new Thickness(0, 0, 0, 10)
        };
        card.Classes.Add("paw-card");

        var stack = new StackPanel { Spacing = 6 };
        card.Child = stack;

        var role = new TextBlock();
        stack.Children.Add(role);
        // The role goes through ChatRoleConverter before it is shown.
        role.Bind(TextBlock.TextProperty, new Binding("Role") { Converter = ChatRoleConverter.Instance });
        role.Classes.Add("paw-secondary");

        var markdown = new MarkdownView();
        stack.Children.Add(markdown);
        markdown.Bind(MarkdownView.MarkdownProperty, new Binding("Text"));
        // Citation clicks in the rendered markdown go to the window's CitationClicked handler.
        markdown.CitationClicked += CitationClicked;

        return card;
    }

    private static ControlTheme CreateToolButtonTheme()
    {
        var theme = new ControlTheme(typeof(Button));

        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PawTextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        // The border keeps a thickness of 1 in every state, so the focus-visible accent only
        // recolours it and the button's size does not change.
        theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
        theme.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)));
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, 54d));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 52d));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(3, 3, 3, 3)));
        theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        theme.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // Removes the default focus adorner; keyboard focus shows through the focus-visible style
        // instead.
        theme.Setters.Add(new Setter(Control.FocusAdornerProperty, null));
        // The template comes from BuildToolSurface, whose Border named "ToolSurface" is what the
        // following styles select.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildToolSurface)));

        // Each of these styles reaches into the template by type and by the name "ToolSurface", so
        // that name must match the one BuildToolSurface registers.
        var pointerOver = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("ToolSurface"));
        pointerOver.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PawSurfaceBrush")));
        theme.Children.Add(pointerOver);

        var pressed = new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("ToolSurface"));
        pressed.Setters.Add(new Setter(Visual.OpacityProperty, 0.65));
        theme.Children.Add(pressed);

        var focusVisible = new Style(x => x.Nesting().Class(":focus-visible").Template().OfType<Border>().Name("ToolSurface"));
        focusVisible.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PawAccentBrush")));
        theme.Children.Add(focusVisible);

        // Unlike the other states, this style applies to the whole button rather than to its
        // template surface.
        var disabled = new Style(x => x.Nesting().Class(":disabled"));
        disabled.Setters.Add(new Setter(Visual.OpacityProperty, 0.4));
        theme.Children.Add(disabled);

        return theme;
    }

    private static Control BuildToolSurface(Button button, INameScope scope)
    {
        var surface = new Border { Name = "ToolSurface" };
        // Registering the name in the template's scope is what lets the theme's
        // Name("ToolSurface") selectors find this Border.
        scope.Register("ToolSurface", surface);
        // Each surface property follows the button's own value through a template binding, so the
        // theme's setters reach the visible Border.
        surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
        surface.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty), BindingPriority.Template);
        surface.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty), BindingPriority.Template);
        surface.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty), BindingPriority.Template);

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        surface.Child = presenter;
        // The presenter is registered under the usual content-presenter part name in the same
        // scope.
        scope.Register("PART_ContentPresenter", presenter);
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty), BindingPriority.Template);

        return surface;
    }

    /// <summary>The compact tool-button theme the sidebar rows load as a static resource; it has to
    /// exist before the view loads.</summary>
    static HistoryWindow()
    {
        // Registers the theme once; it is skipped when the key already exists or when no
        // Application is current yet.
        if (Avalonia.Application.Current is { } app && !app.Resources.ContainsKey("LibraryToolButton"))
            app.Resources["LibraryToolButton"] = CreateToolButtonTheme();
    }

    /// <summary>The document list's rows that the code builds: the minutes page of a recording,
    /// the hints at the ends of a long transcript, and chat message cards.</summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        DataTemplates.Add(new FuncDataTemplate<DocumentHeader>(header => header is not null, (header, _) =>
        {
            // Each header gets fresh sections whose DataContext is header.Owner, so their bindings
            // read the owner and not the header.
            var sections = BuildRecordSections();
            sections.DataContext = header.Owner;
            return sections;
        }));
        // The hint object itself is not used; every hint gets the same built control.
        DataTemplates.Add(new FuncDataTemplate<TranscriptHint>(hint => hint is not null, (_, _) => BuildTranscriptHint()));
        // The message becomes the card's DataContext, which its Role and Text bindings read.
        DataTemplates.Add(new FuncDataTemplate<MeetingMessage>(message => message is not null, (_, _) => BuildMessageCard()));
    }

    /// <summary>The inline chat's two columns follow the view model, which collapses them to zero
    /// while the chat is hidden (grid columns take no bindings).</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other DataContext is left alone, and no handler is attached.
        if (DataContext is not HistoryViewModel vm) return;
        void Apply()
        {
            var columns = LibraryLayout.ColumnDefinitions;
            // Columns 3 and 4 are the splitter and the chat; the view model sets them to zero
            // while the chat is hidden.
            columns[3].Width = vm.InlineChatSplitterWidth;
            columns[4].MinWidth = vm.InlineChatMinWidth;
            columns[4].Width = vm.InlineChatWidth;
        }
        vm.PropertyChanged += (_, change) =>
        {
            // Only a change of InlineChatWidth triggers this, and then all three values are
            // applied again.
            if (change.PropertyName is nameof(HistoryViewModel.InlineChatWidth)) Apply();
        };
        // Applies the current values right away, before any change is raised.
        Apply();
    }

    /// <summary>A project menu entry; its tag says what <see cref="ProjectContextClicked"/> does.</summary>
    private MenuItem MenuEntry(string header, string tag)
    {
        var item = new MenuItem { Header = header, Tag = tag };
        // Every entry shares ProjectContextClicked, which tells the entries apart by their Tag.
        item.Click += ProjectContextClicked;
        return item;
    }

    /// <summary>A colour entry of the project menu: tag "color:n" picks FolderService.Palette[n - 1],
    /// "color:0" the default.</summary>
    private MenuItem ColorOption(string header, string? colorId, Control swatch)
    {
        // A null id gives 0, and an id at palette position i gives i + 1 (Palette[2] gives
        // "color:3"). An id not in the palette makes IndexOf return -1, which also yields 0.
        var index = colorId is null ? 0 : Array.IndexOf(FolderService.Palette, colorId) + 1;
        var item = new MenuItem { Header = header, Icon = swatch, Tag = "color:" + index };
        item.Click += ProjectContextClicked;
        return item;
    }

    // What the compiled view's loader would provide; PopulateTrampoline() in HistoryWindow.SidebarReveal.cs loads the view through them.
    private static Action<HistoryWindow>? PopulateOverride;
    /// <summary>
    /// Loads the view's markup into this window through AvaloniaXamlLoader with the given service
    /// provider.
    /// </summary>
    private static void Populate(IServiceProvider? services, HistoryWindow window) => AvaloniaXamlLoader.Load(services, window);
}
