/*
 * Builds the popover's button looks in code as Avalonia control themes: a base theme whose
 * template is a named border around a content presenter, and a filled variant layered on it
 * through BasedOn. Nested styles in both themes find the border by the name "ActionBorder" to
 * change its background, opacity or border brush on hover, press and keyboard focus.
 * CreatePrimaryPanelButtonTheme takes the base theme as its argument, so CreatePanelButtonTheme
 * has to be built first. Brushes taken through DynamicResourceExtension follow resource changes at
 * runtime, for example a light or dark theme switch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Dallavel.App.Tray;

public partial class PopoverWindow : Window
{
    /// <summary>
    /// Full-width, transparent button with a rounded border whose surface and
    /// accent come from the theme resources.
    /// </summary>
    internal static ControlTheme CreatePanelButtonTheme() => new(typeof(Button))
    {
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PawTextBrush")),
            new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(12)),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            new Setter(Control.FocusAdornerProperty, null),
            new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildActionBorder)),
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("ActionBorder"))
            {
                // Targets the template's border rather than the button itself, so the hover
                // surface shows while the button's own Background property keeps its transparent
                // value.
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PawSurfaceBrush")) },
            },
            new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("ActionBorder"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.7) },
            },
            new Style(x => x.Nesting().Class(":focus-visible").Template().OfType<Border>().Name("ActionBorder"))
            {
                Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PawAccentBrush")) },
            },
            new Style(x => x.Nesting().Class(":disabled"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.45) },
            },
        },
    };

    /// <summary>
    /// Template factory run for each button the theme templates: the border takes its look from the
    /// button through template bindings and hosts the presenter that shows the button's content.
    /// </summary>
    private static Control BuildActionBorder(Button button, INameScope scope)
    {
        // The name "ActionBorder" is what every nested style selector in both themes matches, so
        // it has to stay in step with them or the hover, press and focus styles stop reaching the
        // border.
        var border = new Border { Name = "ActionBorder" };
        // Registering the border in the template's name scope makes it a template part of this
        // button.
        scope.Register("ActionBorder", border);
        // These template bindings carry the theme setters (transparent background, 2-unit border,
        // 12-unit corner radius) from the button onto the border, so a derived theme that changes
        // the button's Background changes the border's too.
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        // PART_ContentPresenter is the name Avalonia's content controls look for to host their
        // content.
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        border.Child = presenter;
        scope.Register("PART_ContentPresenter", presenter);
        // Padding goes on the presenter, inside the border, giving 12 units of spacing between the
        // border and the content.
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        // Content and its template are forwarded, so whatever is put in the button renders inside
        // the border.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        return border;
    }

    /// <summary>
    /// The filled, taller variant of the panel button: white text on blue.
    /// </summary>
    internal static ControlTheme CreatePrimaryPanelButtonTheme(ControlTheme panelButton) => new(typeof(Button))
    {
        BasedOn = panelButton,
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF216FAE)),
            new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            new Setter(Layoutable.HeightProperty, 52.0),
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("ActionBorder"))
            {
                // Uses the same selector as the base hover style, so inside this theme its setters
                // take the place of the base ones for the filled button, and hover adds a fixed
                // border brush.
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new TemplateBinding(Border.BackgroundProperty)),
                    new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x55FFFFFF)),
                },
            },
            new Style(x => x.Nesting().Class(":focus-visible").Template().OfType<Border>().Name("ActionBorder"))
            {
                Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PawTextBrush")) },
            },
        },
    };
}
