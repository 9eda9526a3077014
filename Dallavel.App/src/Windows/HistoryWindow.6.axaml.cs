/*
 * Builds parts of the history window's UI in code. One part is a message card that shows a role
 * label and Markdown text, both bound to the inherited data context. The other is a compact button
 * theme whose template is a named Border wrapping a content presenter. The theme's template comes
 * from BuildToolSurface. Its nested state styles reach that template through the name
 * "ToolSurface", so the name registered there and the name in the selectors must stay equal.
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

namespace Dallavel.App.Windows;

public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        // Loads the companion XAML into this instance, which gives the window its markup-defined
        // content.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The bindings use the relative paths "Role" and "Text", so the card reads whatever
    /// DataContext it inherits, such as a list item. Citation clicks inside the Markdown go to this
    /// window's CitationClicked handler.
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
        // The converter turns the Role value into the text shown above the message.
        role.Bind(TextBlock.TextProperty, new Binding("Role") { Converter = ChatRoleConverter.Instance });
        role.Classes.Add("paw-secondary");

        var markdown = new MarkdownView();
        stack.Children.Add(markdown);
        markdown.Bind(MarkdownView.MarkdownProperty, new Binding("Text"));
        markdown.CitationClicked += CitationClicked;

        return card;
    }

    private static ControlTheme CreateToolButtonTheme()
    {
        // These setters are theme defaults, so values set locally on a particular Button still
        // take precedence.
        var theme = new ControlTheme(typeof(Button));

        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PawTextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        // The border thickness stays constant, and only its brush changes on focus-visible, so
        // gaining focus does not change the button's size.
        theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
        theme.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)));
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, 54d));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 52d));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(3, 3, 3, 3)));
        theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        theme.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // With the adorner cleared, the accent border from the focus-visible style is the only
        // focus cue.
        theme.Setters.Add(new Setter(Control.FocusAdornerProperty, null));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildToolSurface)));

        // Nesting() matches the themed button, and Template() then selects the Border named
        // ToolSurface inside it, so pointer-over, pressed and focus change only that surface.
        var pointerOver = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("ToolSurface"));
        pointerOver.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PawSurfaceBrush")));
        theme.Children.Add(pointerOver);

        var pressed = new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("ToolSurface"));
        pressed.Setters.Add(new Setter(Visual.OpacityProperty, 0.65));
        theme.Children.Add(pressed);

        var focusVisible = new Style(x => x.Nesting().Class(":focus-visible").Template().OfType<Border>().Name("ToolSurface"));
        focusVisible.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PawAccentBrush")));
        theme.Children.Add(focusVisible);

        // Unlike the states above, this style targets the button itself, so the whole control
        // fades when disabled.
        var disabled = new Style(x => x.Nesting().Class(":disabled"));
        disabled.Setters.Add(new Setter(Visual.OpacityProperty, 0.4));
        theme.Children.Add(disabled);

        return theme;
    }

    /// <summary>
    /// Every visual property here is a TemplateBinding, so the theme's setters and any per-button
    /// values flow into the template.
    /// </summary>
    private static Control BuildToolSurface(Button button, INameScope scope)
    {
        var surface = new Border { Name = "ToolSurface" };
        // Registering the name lets the theme's selectors find this surface by "ToolSurface".
        scope.Register("ToolSurface", surface);
        surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        surface.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        surface.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        surface.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        surface.Child = presenter;
        // "PART_ContentPresenter" is the name Avalonia's ContentControl expects for the presenter
        // that hosts its content.
        scope.Register("PART_ContentPresenter", presenter);
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return surface;
    }
}
