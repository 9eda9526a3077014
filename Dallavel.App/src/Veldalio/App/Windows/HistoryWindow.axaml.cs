/*
 * Builds the history window's content as one tree rooted in a DockPanel: a header stack docked at
 * the top, an input stack docked at the bottom, and a scrolling message area that fills the rest.
 * Each element goes through the same steps: create it, begin initialization, attach it to its
 * parent, push it on the shared context's parent stack, apply its values, dynamic resources and
 * compiled bindings, then pop it and end initialization. Every markup extension is resolved
 * against one shared context, whose ProvideTargetProperty is set just before each ProvideValue
 * call and cleared just after it. Message rows are not built here: the ItemsControl receives a
 * DataTemplate whose content Build_7 produces later, and the method returns the root DockPanel.
 */
using Veldalio.App.Controls;
using Veldalio.Application;

namespace Veldalio.App.Windows;

public partial class HistoryWindow : global::Avalonia.Controls.Window
{
	private partial class XamlClosure_6
	{
		/// <summary>
		/// Static and unsafe because, further down, it takes the address of Build_7 as a function
		/// pointer for the message item template. Each call creates all of its controls new, so two
		/// calls give two independent trees that share no control. The serviceProvider argument
		/// goes only to CreateContext, and every later step reaches it through the context created
		/// there.
		/// </summary>
		public static unsafe object Build_6(global::System.IServiceProvider serviceProvider)
		{
			// This single context is used by every later step. It holds the parent stack, the
			// current target property, the name scope and the root object, and it is passed as the
			// IServiceProvider to every ProvideValue call. The push and pop calls change its
			// state, so their order matters.
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> __context = CreateContext(serviceProvider);
			// The root DockPanel is stored on the context as its intermediate root before any
			// child exists. Everything built below hangs under this object, and it is the value
			// returned at the end.
			__context.IntermediateRoot = new global::Avalonia.Controls.DockPanel();
			object constructed1 = __context.IntermediateRoot;
			((global::System.ComponentModel.ISupportInitialize)constructed1).BeginInit();
			// The BeginInit call just before this line is matched by the EndInit just before the
			// return. Every element below follows the same begin/end pairing, and the pairs nest
			// the way the tree does, so an inner control always ends initialization before its
			// parent.
			global::Avalonia.Controls.DockPanel contextObject2 = (global::Avalonia.Controls.DockPanel)constructed1;
			// Pushing the panel lets markup extensions resolved inside it see their chain of
			// parents. Every PushParent below is matched by a PopParent once that element's values
			// are set. An unmatched push or pop would leave later extensions seeing the wrong
			// parent.
			__context.PushParent((object)contextObject2);
			// Thickness takes left, top, right and bottom, so the whole layout is inset 16 on
			// every side from the window edge.
			contextObject2.Margin = new global::Avalonia.Thickness(16, 16, 16, 16);
			object constructed3 = constructed1;
			// rootInstance4, rootInstance4_1, contextObject2, constructed1 and constructed3 are
			// all the same DockPanel. Any of them can be used to reach it, and later code does,
			// for example through rootInstance4 when the bottom stack and the ScrollViewer are
			// added.
			global::Avalonia.Controls.DockPanel rootInstance4 = contextObject2;
			global::Avalonia.Controls.DockPanel rootInstance4_1 = contextObject2;
			// Children are attached to the DockPanel in the order it should dock them: the top
			// stack first, then the bottom stack, then the ScrollViewer. That order decides which
			// strip each child claims.
			global::Avalonia.Controls.Controls controls5 = ((global::Avalonia.Controls.Panel)contextObject2).Children;
			// Header stack. It is added to Children right after BeginInit and before any property
			// is set, so it already has its parent while its own values and bindings are applied.
			global::Avalonia.Controls.StackPanel instance6 = new global::Avalonia.Controls.StackPanel();
			global::Avalonia.Controls.StackPanel constructed6 = instance6;
			((global::System.ComponentModel.ISupportInitialize)instance6).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls5).Add((global::Avalonia.Controls.Control)instance6);
			global::Avalonia.Controls.StackPanel contextObject7 = constructed6;
			global::Avalonia.Controls.StackPanel contextObject7_1 = contextObject7;
			__context.PushParent((object)contextObject7_1);
			// Dock value 3 is Top in Avalonia's Dock enum. Because this stack is the first child,
			// it takes the top strip before the bottom stack and the fill area are placed.
			global::Avalonia.Controls.DockPanel.SetDock((global::Avalonia.Controls.Control)contextObject7_1, (global::Avalonia.Controls.Dock)3);
			// Spacing 8 puts 8 units between each of the header's stacked rows: the title row, the
			// combo box, the text line, the button and the expander.
			contextObject7_1.Spacing = 8;
			global::Avalonia.Controls.StackPanel rootInstance8 = contextObject7_1;
			global::Avalonia.Controls.StackPanel rootInstance8_1 = contextObject7_1;
			global::Avalonia.Controls.Controls controls9 = ((global::Avalonia.Controls.Panel)contextObject7_1).Children;
			// Title row. It is a DockPanel so the button can be pinned to one side while the title
			// text takes the remaining width.
			global::Avalonia.Controls.DockPanel instance10 = new global::Avalonia.Controls.DockPanel();
			global::Avalonia.Controls.DockPanel constructed10 = instance10;
			((global::System.ComponentModel.ISupportInitialize)instance10).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls9).Add((global::Avalonia.Controls.Control)instance10);
			global::Avalonia.Controls.DockPanel contextObject11 = constructed10;
			global::Avalonia.Controls.DockPanel contextObject11_1 = contextObject11;
			__context.PushParent((object)contextObject11_1);
			global::Avalonia.Controls.DockPanel rootInstance12 = contextObject11_1;
			global::Avalonia.Controls.DockPanel rootInstance12_1 = contextObject11_1;
			// Children of the title row: the button is added first and the TextBlock last. With
			// DockPanel's default last-child fill, the TextBlock takes whatever width the docked
			// button leaves.
			global::Avalonia.Controls.Controls controls13 = ((global::Avalonia.Controls.Panel)contextObject11_1).Children;
			global::Avalonia.Controls.Button instance14 = new global::Avalonia.Controls.Button();
			global::Avalonia.Controls.Button constructed14 = instance14;
			((global::System.ComponentModel.ISupportInitialize)instance14).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls13).Add((global::Avalonia.Controls.Control)instance14);
			global::Avalonia.Controls.Button contextObject15 = constructed14;
			global::Avalonia.Controls.Button contextObject15_1 = contextObject15;
			__context.PushParent((object)contextObject15_1);
			// Dock value 2 is Right, so the button sits at the right edge of the title row. This
			// works only because the button is added before the TextBlock that fills the rest.
			global::Avalonia.Controls.DockPanel.SetDock((global::Avalonia.Controls.Control)contextObject15_1, (global::Avalonia.Controls.Dock)2);
			global::Avalonia.Controls.Button rootInstance16 = contextObject15_1;
			global::Avalonia.Controls.Button rootInstance16_1 = contextObject15_1;
			// The button's content comes from a dynamic resource looked up by this key, so it
			// follows resource changes at runtime rather than being fixed once.
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension17 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_ea4b29f58f87");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context18;
			// ProvideValue below reads the target property from the context. It is set to
			// ContentProperty here and reset to null right after, so a later extension never sees
			// a stale target.
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding19 = (global::Avalonia.Data.IBinding)extension17.ProvideValue((global::System.IServiceProvider)(context18 = __context));
			__context.ProvideTargetProperty = null;
			// The button and the resource binding are passed to XamlDynamicSetters.doo, with
			// ContentProperty as the target recorded for ProvideValue.
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(rootInstance16_1, binding19);
			global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property20 = global::Avalonia.Controls.Button.CommandProperty;
			// The Command is a compiled binding with a one-step path: the property returned by
			// XamlIlHelpers.cjw, read from the button's data context.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension21 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cjw(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context22;
			__context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding23 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension21.ProvideValue((global::System.IServiceProvider)(context22 = __context));
			__context.ProvideTargetProperty = null;
			// The binding is attached with Bind, so the button follows later changes to the cjw
			// property instead of copying its value once.
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance16, (global::Avalonia.AvaloniaProperty)property20, (global::Avalonia.Data.IBinding)binding23);
			// The button is popped before its EndInit. Pop and end initialization run in that
			// order for each element below.
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed14).EndInit();
			// rootInstance12 is the same title-row DockPanel, so the TextBlock built next joins it
			// as the filling last child.
			global::Avalonia.Controls.Controls controls24 = ((global::Avalonia.Controls.Panel)rootInstance12).Children;
			global::Avalonia.Controls.TextBlock instance25 = new global::Avalonia.Controls.TextBlock();
			global::Avalonia.Controls.TextBlock constructed25 = instance25;
			((global::System.ComponentModel.ISupportInitialize)instance25).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls24).Add((global::Avalonia.Controls.Control)instance25);
			global::Avalonia.Controls.TextBlock contextObject26 = constructed25;
			global::Avalonia.Controls.TextBlock contextObject26_1 = contextObject26;
			__context.PushParent((object)contextObject26_1);
			global::Avalonia.Controls.TextBlock rootInstance27 = contextObject26_1;
			global::Avalonia.Controls.TextBlock rootInstance27_1 = contextObject26_1;
			global::Avalonia.StyledProperty<string> property28 = global::Avalonia.Controls.TextBlock.TextProperty;
			// The title text is a dynamic resource bound to TextProperty, so it changes if the
			// resource under this key changes.
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension29 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_40f0b27f6411");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context30;
			__context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
			global::Avalonia.Data.IBinding binding31 = (global::Avalonia.Data.IBinding)extension29.ProvideValue((global::System.IServiceProvider)(context30 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance27, (global::Avalonia.AvaloniaProperty)property28, (global::Avalonia.Data.IBinding)binding31);
			// FontWeight 600 is Avalonia's SemiBold. Together with size 16 it makes the title
			// stand out from the other text.
			rootInstance27_1.FontWeight = (global::Avalonia.Media.FontWeight)600;
			rootInstance27_1.FontSize = 16;
			((global::Avalonia.Layout.Layoutable)rootInstance27_1).VerticalAlignment = (global::Avalonia.Layout.VerticalAlignment)2;
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed25).EndInit();
			// This pop closes the title row. The next children are added to rootInstance8, which
			// is the header StackPanel again.
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed10).EndInit();
			global::Avalonia.Controls.Controls controls32 = ((global::Avalonia.Controls.Panel)rootInstance8).Children;
			// The combo box goes under the title row, in the header stack at the position it was
			// added.
			global::Veldalio.App.Controls.LocalizedComboBox instance33 = new global::Veldalio.App.Controls.LocalizedComboBox();
			global::Veldalio.App.Controls.LocalizedComboBox constructed33 = instance33;
			((global::System.ComponentModel.ISupportInitialize)instance33).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls32).Add((global::Avalonia.Controls.Control)instance33);
			global::Veldalio.App.Controls.LocalizedComboBox contextObject34 = constructed33;
			global::Veldalio.App.Controls.LocalizedComboBox contextObject34_1 = contextObject34;
			__context.PushParent((object)contextObject34_1);
			global::Veldalio.App.Controls.LocalizedComboBox rootInstance35 = contextObject34_1;
			global::Veldalio.App.Controls.LocalizedComboBox rootInstance35_1 = contextObject34_1;
			// SelectedIndex is bound to the cjz property. This property binds two-way by default,
			// so picking an item writes its zero-based position back to cjz, and changing cjz
			// moves the selection.
			global::Avalonia.DirectProperty<global::Avalonia.Controls.Primitives.SelectingItemsControl, int> property36 = global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty;
			// The path has one step: the property returned by XamlIlHelpers.cjz, read from the
			// combo box's data context.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension37 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cjz(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context38;
			__context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding39 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension37.ProvideValue((global::System.IServiceProvider)(context38 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance35_1, (global::Avalonia.AvaloniaProperty)property36, (global::Avalonia.Data.IBinding)binding39);
			// HorizontalAlignment value 0 is Stretch in Avalonia, so the combo box spans the full
			// width of the header stack.
			rootInstance35_1.HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment)0;
			// Four ComboBoxItem entries are added below in fixed order, and their positions are
			// the index values written to cjz. For example, choosing the third entry sets cjz to
			// 2, and setting cjz to 0 selects the first entry.
			global::Avalonia.Controls.ItemCollection items40 = ((global::Avalonia.Controls.ItemsControl)rootInstance35).Items;
			global::Avalonia.Controls.ComboBoxItem instance41 = new global::Avalonia.Controls.ComboBoxItem();
			global::Avalonia.Controls.ComboBoxItem constructed41 = instance41;
			((global::System.ComponentModel.ISupportInitialize)instance41).BeginInit();
			// The item is added to Items before its content is set, the same attach-first order
			// used for panel children.
			items40.Add((object)instance41);
			global::Avalonia.Controls.ComboBoxItem contextObject42 = constructed41;
			global::Avalonia.Controls.ComboBoxItem contextObject42_1 = contextObject42;
			__context.PushParent((object)contextObject42_1);
			global::Avalonia.Controls.ComboBoxItem rootInstance43 = contextObject42_1;
			// Each entry's label is a dynamic resource with its own key, so every entry's text
			// follows resource changes separately.
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension44 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_cff9186e2a5b");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context45;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding46 = (global::Avalonia.Data.IBinding)extension44.ProvideValue((global::System.IServiceProvider)(context45 = __context));
			__context.ProvideTargetProperty = null;
			// The entry and its resource binding are passed to XamlDynamicSetters.doo, with
			// ContentProperty recorded as the target.
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(contextObject42_1, binding46);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed41).EndInit();
			// Second entry, index 1. It is built exactly like the first, with a different resource
			// key.
			global::Avalonia.Controls.ItemCollection items47 = ((global::Avalonia.Controls.ItemsControl)rootInstance35).Items;
			global::Avalonia.Controls.ComboBoxItem instance48 = new global::Avalonia.Controls.ComboBoxItem();
			global::Avalonia.Controls.ComboBoxItem constructed48 = instance48;
			((global::System.ComponentModel.ISupportInitialize)instance48).BeginInit();
			items47.Add((object)instance48);
			global::Avalonia.Controls.ComboBoxItem contextObject49 = constructed48;
			global::Avalonia.Controls.ComboBoxItem contextObject49_1 = contextObject49;
			__context.PushParent((object)contextObject49_1);
			global::Avalonia.Controls.ComboBoxItem rootInstance50 = contextObject49_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension51 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_bf962b2b913f");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context52;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding53 = (global::Avalonia.Data.IBinding)extension51.ProvideValue((global::System.IServiceProvider)(context52 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(contextObject49_1, binding53);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed48).EndInit();
			// Third entry, index 2.
			global::Avalonia.Controls.ItemCollection items54 = ((global::Avalonia.Controls.ItemsControl)rootInstance35).Items;
			global::Avalonia.Controls.ComboBoxItem instance55 = new global::Avalonia.Controls.ComboBoxItem();
			global::Avalonia.Controls.ComboBoxItem constructed55 = instance55;
			((global::System.ComponentModel.ISupportInitialize)instance55).BeginInit();
			items54.Add((object)instance55);
			global::Avalonia.Controls.ComboBoxItem contextObject56 = constructed55;
			global::Avalonia.Controls.ComboBoxItem contextObject56_1 = contextObject56;
			__context.PushParent((object)contextObject56_1);
			global::Avalonia.Controls.ComboBoxItem rootInstance57 = contextObject56_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension58 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_89037b6c7b29");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context59;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding60 = (global::Avalonia.Data.IBinding)extension58.ProvideValue((global::System.IServiceProvider)(context59 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(contextObject56_1, binding60);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed55).EndInit();
			// Fourth and last entry, index 3. A cjz value outside 0 to 3 has no matching entry
			// here.
			global::Avalonia.Controls.ItemCollection items61 = ((global::Avalonia.Controls.ItemsControl)rootInstance35).Items;
			global::Avalonia.Controls.ComboBoxItem instance62 = new global::Avalonia.Controls.ComboBoxItem();
			global::Avalonia.Controls.ComboBoxItem constructed62 = instance62;
			((global::System.ComponentModel.ISupportInitialize)instance62).BeginInit();
			items61.Add((object)instance62);
			global::Avalonia.Controls.ComboBoxItem contextObject63 = constructed62;
			global::Avalonia.Controls.ComboBoxItem contextObject63_1 = contextObject63;
			__context.PushParent((object)contextObject63_1);
			global::Avalonia.Controls.ComboBoxItem rootInstance64 = contextObject63_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension65 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_0247e6d0f6c6");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context66;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding67 = (global::Avalonia.Data.IBinding)extension65.ProvideValue((global::System.IServiceProvider)(context66 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(contextObject63_1, binding67);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed62).EndInit();
			// This pop closes the combo box after all four entries have been added and
			// initialized, so its item list is complete before it ends initialization.
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed33).EndInit();
			global::Avalonia.Controls.Controls controls68 = ((global::Avalonia.Controls.Panel)rootInstance8).Children;
			// Line of text in the header stack whose text comes from the data context.
			global::Avalonia.Controls.TextBlock instance69 = new global::Avalonia.Controls.TextBlock();
			global::Avalonia.Controls.TextBlock constructed69 = instance69;
			((global::System.ComponentModel.ISupportInitialize)instance69).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls68).Add((global::Avalonia.Controls.Control)instance69);
			global::Avalonia.Controls.TextBlock contextObject70 = constructed69;
			global::Avalonia.Controls.TextBlock contextObject70_1 = contextObject70;
			__context.PushParent((object)contextObject70_1);
			global::Avalonia.Controls.TextBlock rootInstance71 = contextObject70_1;
			global::Avalonia.Controls.TextBlock rootInstance71_1 = contextObject70_1;
			global::Avalonia.StyledProperty<string> property72 = global::Avalonia.Controls.TextBlock.TextProperty;
			// The text is bound to the property returned by XamlIlHelpers.ckb, so it updates
			// whenever that property raises a change.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension73 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckb(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context74;
			__context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding75 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension73.ProvideValue((global::System.IServiceProvider)(context74 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance71, (global::Avalonia.AvaloniaProperty)property72, (global::Avalonia.Data.IBinding)binding75);
			// TextWrapping value 1 is Wrap in Avalonia. Long text breaks onto more lines within
			// the header width instead of being cut off.
			rootInstance71_1.TextWrapping = (global::Avalonia.Media.TextWrapping)1;
			((global::Avalonia.StyledElement)rootInstance71_1).Classes.Add("paw-secondary");
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed69).EndInit();
			global::Avalonia.Controls.Controls controls76 = ((global::Avalonia.Controls.Panel)rootInstance8).Children;
			// Header button whose command and visibility are both bound to the data context.
			global::Avalonia.Controls.Button instance77 = new global::Avalonia.Controls.Button();
			global::Avalonia.Controls.Button constructed77 = instance77;
			((global::System.ComponentModel.ISupportInitialize)instance77).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls76).Add((global::Avalonia.Controls.Control)instance77);
			global::Avalonia.Controls.Button contextObject78 = constructed77;
			global::Avalonia.Controls.Button contextObject78_1 = contextObject78;
			__context.PushParent((object)contextObject78_1);
			global::Avalonia.Controls.Button rootInstance79 = contextObject78_1;
			global::Avalonia.Controls.Button rootInstance79_1 = contextObject78_1;
			// The button's content comes from a dynamic resource, applied through
			// XamlDynamicSetters.doo like the other button labels.
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension80 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_10254af8d61e");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context81;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding82 = (global::Avalonia.Data.IBinding)extension80.ProvideValue((global::System.IServiceProvider)(context81 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(rootInstance79_1, binding82);
			global::Avalonia.Controls.Button rootInstance83 = rootInstance79;
			global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property84 = global::Avalonia.Controls.Button.CommandProperty;
			// The Command comes from the property returned by XamlIlHelpers.ckd.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension85 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckd(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context86;
			__context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding87 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension85.ProvideValue((global::System.IServiceProvider)(context86 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance83, (global::Avalonia.AvaloniaProperty)property84, (global::Avalonia.Data.IBinding)binding87);
			// IsVisible is bound to the property returned by XamlIlHelpers.ckg, so the button
			// shows only while that value is true.
			global::Avalonia.StyledProperty<bool> property88 = global::Avalonia.Visual.IsVisibleProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension89 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context90;
			__context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding91 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension89.ProvideValue((global::System.IServiceProvider)(context90 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance79, (global::Avalonia.AvaloniaProperty)property88, (global::Avalonia.Data.IBinding)binding91);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed77).EndInit();
			global::Avalonia.Controls.Controls controls92 = ((global::Avalonia.Controls.Panel)rootInstance8).Children;
			// Expander that holds a small group of extra controls under the header.
			global::Avalonia.Controls.Expander instance93 = new global::Avalonia.Controls.Expander();
			global::Avalonia.Controls.Expander constructed93 = instance93;
			((global::System.ComponentModel.ISupportInitialize)instance93).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls92).Add((global::Avalonia.Controls.Control)instance93);
			global::Avalonia.Controls.Expander contextObject94 = constructed93;
			global::Avalonia.Controls.Expander contextObject94_1 = contextObject94;
			__context.PushParent((object)contextObject94_1);
			// IsExpanded is set to false before the header and content are attached, so the group
			// starts collapsed and its controls are hidden until the user opens it.
			contextObject94_1.IsExpanded = false;
			global::Avalonia.Controls.Expander rootInstance95 = contextObject94_1;
			global::Avalonia.Controls.Expander rootInstance95_1 = contextObject94_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension96 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_71eea335228d");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context97;
			// Here the target is HeaderProperty rather than ContentProperty. The header's resource
			// binding goes to XamlDynamicSetters.dop instead of doo.
			__context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.HeaderedContentControl.HeaderProperty;
			global::Avalonia.Data.IBinding binding98 = (global::Avalonia.Data.IBinding)extension96.ProvideValue((global::System.IServiceProvider)(context97 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.dop(rootInstance95_1, binding98);
			global::Avalonia.Controls.Expander rootInstance99 = rootInstance95;
			// The StackPanel is assigned as the Expander's single Content instead of being added
			// to a Children collection, because the Expander holds one content object.
			global::Avalonia.Controls.StackPanel instance100 = new global::Avalonia.Controls.StackPanel();
			global::Avalonia.Controls.StackPanel constructed100 = instance100;
			((global::System.ComponentModel.ISupportInitialize)instance100).BeginInit();
			((global::Avalonia.Controls.ContentControl)rootInstance99).Content = (object)instance100;
			global::Avalonia.Controls.StackPanel contextObject101 = constructed100;
			global::Avalonia.Controls.StackPanel contextObject101_1 = contextObject101;
			__context.PushParent((object)contextObject101_1);
			// Spacing 6 is tighter than the header's 8, which groups the expander's controls
			// visually.
			contextObject101_1.Spacing = 6;
			global::Avalonia.Controls.StackPanel rootInstance102 = contextObject101_1;
			global::Avalonia.Controls.StackPanel rootInstance102_1 = contextObject101_1;
			global::Avalonia.Controls.Controls controls103 = ((global::Avalonia.Controls.Panel)contextObject101_1).Children;
			// Text box inside the expander.
			global::Avalonia.Controls.TextBox instance104 = new global::Avalonia.Controls.TextBox();
			global::Avalonia.Controls.TextBox constructed104 = instance104;
			((global::System.ComponentModel.ISupportInitialize)instance104).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls103).Add((global::Avalonia.Controls.Control)instance104);
			global::Avalonia.Controls.TextBox contextObject105 = constructed104;
			global::Avalonia.Controls.TextBox contextObject105_1 = contextObject105;
			__context.PushParent((object)contextObject105_1);
			global::Avalonia.Controls.TextBox rootInstance106 = contextObject105_1;
			global::Avalonia.StyledProperty<string> property107 = global::Avalonia.Controls.TextBox.TextProperty;
			// The text is bound to the property returned by XamlIlHelpers.ckj. This property binds
			// two-way by default, so typing writes back to ckj and changes to ckj show up in the
			// box.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension108 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckj(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context109;
			__context.ProvideTargetProperty = global::Avalonia.Controls.TextBox.TextProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding110 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension108.ProvideValue((global::System.IServiceProvider)(context109 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance106, (global::Avalonia.AvaloniaProperty)property107, (global::Avalonia.Data.IBinding)binding110);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed104).EndInit();
			global::Avalonia.Controls.Controls controls111 = ((global::Avalonia.Controls.Panel)rootInstance102).Children;
			// Button under that text box. Its label is a dynamic resource and its command is the
			// property from XamlIlHelpers.ckl.
			global::Avalonia.Controls.Button instance112 = new global::Avalonia.Controls.Button();
			global::Avalonia.Controls.Button constructed112 = instance112;
			((global::System.ComponentModel.ISupportInitialize)instance112).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls111).Add((global::Avalonia.Controls.Control)instance112);
			global::Avalonia.Controls.Button contextObject113 = constructed112;
			global::Avalonia.Controls.Button contextObject113_1 = contextObject113;
			__context.PushParent((object)contextObject113_1);
			global::Avalonia.Controls.Button rootInstance114 = contextObject113_1;
			global::Avalonia.Controls.Button rootInstance114_1 = contextObject113_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension115 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_201d68ec13b8");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context116;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding117 = (global::Avalonia.Data.IBinding)extension115.ProvideValue((global::System.IServiceProvider)(context116 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(rootInstance114_1, binding117);
			global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property118 = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension119 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckl(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context120;
			__context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding121 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension119.ProvideValue((global::System.IServiceProvider)(context120 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance114, (global::Avalonia.AvaloniaProperty)property118, (global::Avalonia.Data.IBinding)binding121);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed112).EndInit();
			global::Avalonia.Controls.Controls controls122 = ((global::Avalonia.Controls.Panel)rootInstance102).Children;
			// WrapPanel holding two buttons side by side. If the expander is too narrow for both,
			// the second button moves to a new line instead of being clipped.
			global::Avalonia.Controls.WrapPanel instance123 = new global::Avalonia.Controls.WrapPanel();
			global::Avalonia.Controls.WrapPanel constructed123 = instance123;
			((global::System.ComponentModel.ISupportInitialize)instance123).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls122).Add((global::Avalonia.Controls.Control)instance123);
			global::Avalonia.Controls.WrapPanel contextObject124 = constructed123;
			global::Avalonia.Controls.WrapPanel contextObject124_1 = contextObject124;
			__context.PushParent((object)contextObject124_1);
			global::Avalonia.Controls.WrapPanel rootInstance125 = contextObject124_1;
			global::Avalonia.Controls.WrapPanel rootInstance125_1 = contextObject124_1;
			global::Avalonia.Controls.Controls controls126 = ((global::Avalonia.Controls.Panel)contextObject124_1).Children;
			// First of the two buttons, with its command taken from the property returned by
			// XamlIlHelpers.ckn.
			global::Avalonia.Controls.Button instance127 = new global::Avalonia.Controls.Button();
			global::Avalonia.Controls.Button constructed127 = instance127;
			((global::System.ComponentModel.ISupportInitialize)instance127).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls126).Add((global::Avalonia.Controls.Control)instance127);
			global::Avalonia.Controls.Button contextObject128 = constructed127;
			global::Avalonia.Controls.Button contextObject128_1 = contextObject128;
			__context.PushParent((object)contextObject128_1);
			global::Avalonia.Controls.Button rootInstance129 = contextObject128_1;
			global::Avalonia.Controls.Button rootInstance129_1 = contextObject128_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension130 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_61cfa32589d6");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context131;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding132 = (global::Avalonia.Data.IBinding)extension130.ProvideValue((global::System.IServiceProvider)(context131 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(rootInstance129_1, binding132);
			global::Avalonia.Controls.Button rootInstance133 = rootInstance129;
			global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property134 = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension135 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckn(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context136;
			__context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding137 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension135.ProvideValue((global::System.IServiceProvider)(context136 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance133, (global::Avalonia.AvaloniaProperty)property134, (global::Avalonia.Data.IBinding)binding137);
			// A right margin of 6 (left, top, right, bottom order) keeps a gap between this button
			// and the next one in the WrapPanel.
			rootInstance129_1.Margin = new global::Avalonia.Thickness(0, 0, 6, 0);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed127).EndInit();
			global::Avalonia.Controls.Controls controls138 = ((global::Avalonia.Controls.Panel)rootInstance125).Children;
			// Second button, with its command from XamlIlHelpers.ckp. It has no margin of its own,
			// because the gap comes from the first button.
			global::Avalonia.Controls.Button instance139 = new global::Avalonia.Controls.Button();
			global::Avalonia.Controls.Button constructed139 = instance139;
			((global::System.ComponentModel.ISupportInitialize)instance139).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls138).Add((global::Avalonia.Controls.Control)instance139);
			global::Avalonia.Controls.Button contextObject140 = constructed139;
			global::Avalonia.Controls.Button contextObject140_1 = contextObject140;
			__context.PushParent((object)contextObject140_1);
			global::Avalonia.Controls.Button rootInstance141 = contextObject140_1;
			global::Avalonia.Controls.Button rootInstance141_1 = contextObject140_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension142 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_ff852de52d1f");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context143;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding144 = (global::Avalonia.Data.IBinding)extension142.ProvideValue((global::System.IServiceProvider)(context143 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(rootInstance141_1, binding144);
			global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property145 = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension146 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckp(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context147;
			__context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding148 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension146.ProvideValue((global::System.IServiceProvider)(context147 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance141, (global::Avalonia.AvaloniaProperty)property145, (global::Avalonia.Data.IBinding)binding148);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed139).EndInit();
			// These pops unwind in reverse order of the pushes: WrapPanel, expander content stack,
			// Expander, then the header stack. Each is followed by that element's EndInit.
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed123).EndInit();
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed100).EndInit();
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed93).EndInit();
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed6).EndInit();
			// rootInstance4 is the root DockPanel again, so the input stack is its second child.
			global::Avalonia.Controls.Controls controls149 = ((global::Avalonia.Controls.Panel)rootInstance4).Children;
			global::Avalonia.Controls.StackPanel instance150 = new global::Avalonia.Controls.StackPanel();
			global::Avalonia.Controls.StackPanel constructed150 = instance150;
			((global::System.ComponentModel.ISupportInitialize)instance150).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls149).Add((global::Avalonia.Controls.Control)instance150);
			global::Avalonia.Controls.StackPanel contextObject151 = constructed150;
			global::Avalonia.Controls.StackPanel contextObject151_1 = contextObject151;
			__context.PushParent((object)contextObject151_1);
			// Dock value 1 is Bottom. Because this stack is added before the ScrollViewer, it
			// claims the bottom strip, and the ScrollViewer that comes last fills the space
			// between the header and this stack.
			global::Avalonia.Controls.DockPanel.SetDock((global::Avalonia.Controls.Control)contextObject151_1, (global::Avalonia.Controls.Dock)1);
			contextObject151_1.Spacing = 8;
			// The top margin of 8 separates the input stack from the message area above it.
			contextObject151_1.Margin = new global::Avalonia.Thickness(0, 8, 0, 0);
			global::Avalonia.Controls.StackPanel rootInstance152 = contextObject151_1;
			global::Avalonia.Controls.StackPanel rootInstance152_1 = contextObject151_1;
			global::Avalonia.Controls.Controls controls153 = ((global::Avalonia.Controls.Panel)contextObject151_1).Children;
			// Line of text above the question box. It wraps and carries the same style class as
			// the header's text line.
			global::Avalonia.Controls.TextBlock instance154 = new global::Avalonia.Controls.TextBlock();
			global::Avalonia.Controls.TextBlock constructed154 = instance154;
			((global::System.ComponentModel.ISupportInitialize)instance154).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls153).Add((global::Avalonia.Controls.Control)instance154);
			global::Avalonia.Controls.TextBlock contextObject155 = constructed154;
			global::Avalonia.Controls.TextBlock contextObject155_1 = contextObject155;
			__context.PushParent((object)contextObject155_1);
			global::Avalonia.Controls.TextBlock rootInstance156 = contextObject155_1;
			global::Avalonia.Controls.TextBlock rootInstance156_1 = contextObject155_1;
			global::Avalonia.StyledProperty<string> property157 = global::Avalonia.Controls.TextBlock.TextProperty;
			// The text is bound to the property returned by XamlIlHelpers.cks.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension158 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cks(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context159;
			__context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding160 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension158.ProvideValue((global::System.IServiceProvider)(context159 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance156_1, (global::Avalonia.AvaloniaProperty)property157, (global::Avalonia.Data.IBinding)binding160);
			rootInstance156_1.TextWrapping = (global::Avalonia.Media.TextWrapping)1;
			((global::Avalonia.StyledElement)rootInstance156_1).Classes.Add("paw-secondary");
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed154).EndInit();
			global::Avalonia.Controls.Controls controls161 = ((global::Avalonia.Controls.Panel)rootInstance152).Children;
			// Multi-line question box.
			global::Avalonia.Controls.TextBox instance162 = new global::Avalonia.Controls.TextBox();
			global::Avalonia.Controls.TextBox constructed162 = instance162;
			((global::System.ComponentModel.ISupportInitialize)instance162).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls161).Add((global::Avalonia.Controls.Control)instance162);
			global::Avalonia.Controls.TextBox contextObject163 = constructed162;
			global::Avalonia.Controls.TextBox contextObject163_1 = contextObject163;
			__context.PushParent((object)contextObject163_1);
			// The box is given the name ChatQuestion, and the next steps register it under that
			// name in the context's name scope so it can be looked up by name.
			contextObject163_1.Name = "ChatQuestion";
			object constructed163_0 = contextObject163;
			global::Avalonia.Controls.TextBox rootInstance164 = contextObject163_1;
			// Registration uses constructed163_0, which is the same TextBox as contextObject163_1.
			// The later EndInit also runs through that local.
			__context.AvaloniaNameScope.Register("ChatQuestion", constructed163_0);
			global::Avalonia.Controls.TextBox rootInstance165 = rootInstance164;
			global::Avalonia.StyledProperty<string> property166 = global::Avalonia.Controls.TextBox.TextProperty;
			// The text is bound to the property returned by XamlIlHelpers.ckv. This property binds
			// two-way by default, so what the user types flows back to ckv.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension167 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context168;
			__context.ProvideTargetProperty = global::Avalonia.Controls.TextBox.TextProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding169 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension167.ProvideValue((global::System.IServiceProvider)(context168 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance165, (global::Avalonia.AvaloniaProperty)property166, (global::Avalonia.Data.IBinding)binding169);
			global::Avalonia.Controls.TextBox rootInstance170 = rootInstance164;
			// The placeholder text shown while the box is empty comes from a dynamic resource.
			// Unlike the button labels, it is attached with Bind directly on WatermarkProperty.
			global::Avalonia.StyledProperty<string> property171 = global::Avalonia.Controls.TextBox.WatermarkProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension172 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_752d21a66289");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context173;
			__context.ProvideTargetProperty = global::Avalonia.Controls.TextBox.WatermarkProperty;
			global::Avalonia.Data.IBinding binding174 = (global::Avalonia.Data.IBinding)extension172.ProvideValue((global::System.IServiceProvider)(context173 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance170, (global::Avalonia.AvaloniaProperty)property171, binding174);
			// With AcceptsReturn on, Enter inserts a line break in the box. The wrapping and
			// minimum height of 80 set next keep several lines visible.
			rootInstance164.AcceptsReturn = true;
			rootInstance164.TextWrapping = (global::Avalonia.Media.TextWrapping)1;
			((global::Avalonia.Layout.Layoutable)rootInstance164).MinHeight = 80;
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed163_0).EndInit();
			global::Avalonia.Controls.Controls controls175 = ((global::Avalonia.Controls.Panel)rootInstance152).Children;
			// Input button whose command and visibility are bound to the data context.
			global::Avalonia.Controls.Button instance176 = new global::Avalonia.Controls.Button();
			global::Avalonia.Controls.Button constructed176 = instance176;
			((global::System.ComponentModel.ISupportInitialize)instance176).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls175).Add((global::Avalonia.Controls.Control)instance176);
			global::Avalonia.Controls.Button contextObject177 = constructed176;
			global::Avalonia.Controls.Button contextObject177_1 = contextObject177;
			__context.PushParent((object)contextObject177_1);
			global::Avalonia.Controls.Button rootInstance178 = contextObject177_1;
			global::Avalonia.Controls.Button rootInstance178_1 = contextObject177_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension179 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_c019347f0cb0");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context180;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding181 = (global::Avalonia.Data.IBinding)extension179.ProvideValue((global::System.IServiceProvider)(context180 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(rootInstance178_1, binding181);
			global::Avalonia.Controls.Button rootInstance182 = rootInstance178;
			global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property183 = global::Avalonia.Controls.Button.CommandProperty;
			// The Command comes from the property returned by XamlIlHelpers.ckx.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension184 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ckx(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context185;
			__context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding186 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension184.ProvideValue((global::System.IServiceProvider)(context185 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance182, (global::Avalonia.AvaloniaProperty)property183, (global::Avalonia.Data.IBinding)binding186);
			global::Avalonia.StyledProperty<bool> property187 = global::Avalonia.Visual.IsVisibleProperty;
			// IsVisible is bound to the property returned by XamlIlHelpers.cla. The next button
			// binds that same property with the value inverted.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension188 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cla(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context189;
			__context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding190 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension188.ProvideValue((global::System.IServiceProvider)(context189 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance178, (global::Avalonia.AvaloniaProperty)property187, (global::Avalonia.Data.IBinding)binding190);
			// HorizontalAlignment value 3 is Right in Avalonia, so the button sits at the right
			// edge of the input stack instead of stretching across it.
			rootInstance178_1.HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment)3;
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed176).EndInit();
			global::Avalonia.Controls.Controls controls191 = ((global::Avalonia.Controls.Panel)rootInstance152).Children;
			// Second input button. Its command comes from XamlIlHelpers.clc and its enabled state
			// depends on cla.
			global::Avalonia.Controls.Button instance192 = new global::Avalonia.Controls.Button();
			global::Avalonia.Controls.Button constructed192 = instance192;
			((global::System.ComponentModel.ISupportInitialize)instance192).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls191).Add((global::Avalonia.Controls.Control)instance192);
			global::Avalonia.Controls.Button contextObject193 = constructed192;
			global::Avalonia.Controls.Button contextObject193_1 = contextObject193;
			__context.PushParent((object)contextObject193_1);
			global::Avalonia.Controls.Button rootInstance194 = contextObject193_1;
			global::Avalonia.Controls.Button rootInstance194_1 = contextObject193_1;
			global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension extension195 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"loc_edecf0ae6e51");
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context196;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
			global::Avalonia.Data.IBinding binding197 = (global::Avalonia.Data.IBinding)extension195.ProvideValue((global::System.IServiceProvider)(context196 = __context));
			__context.ProvideTargetProperty = null;
			global::CompiledAvaloniaXaml.XamlDynamicSetters.doo(rootInstance194_1, binding197);
			global::Avalonia.Controls.Button rootInstance198 = rootInstance194;
			global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> property199 = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension200 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.clc(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context201;
			__context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding202 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension200.ProvideValue((global::System.IServiceProvider)(context201 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance198, (global::Avalonia.AvaloniaProperty)property199, (global::Avalonia.Data.IBinding)binding202);
			global::Avalonia.Controls.Button rootInstance203 = rootInstance194;
			global::Avalonia.StyledProperty<bool> property204 = global::Avalonia.Input.InputElement.IsEnabledProperty;
			// Not() comes before the property step, so the bound value is the negation of cla. If
			// cla is true, the previous button is visible and this one is disabled. If cla is
			// false, the previous button is hidden and this one is enabled.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension205 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Not().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cla(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context206;
			__context.ProvideTargetProperty = global::Avalonia.Input.InputElement.IsEnabledProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding207 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension205.ProvideValue((global::System.IServiceProvider)(context206 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance203, (global::Avalonia.AvaloniaProperty)property204, (global::Avalonia.Data.IBinding)binding207);
			// This button is also right-aligned, so both input buttons line up at the same edge.
			rootInstance194_1.HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment)3;
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed192).EndInit();
			// This pop closes the input stack. The last child of the root DockPanel comes next.
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed150).EndInit();
			global::Avalonia.Controls.Controls controls212 = ((global::Avalonia.Controls.Panel)rootInstance4).Children;
			// The ScrollViewer is the last child of the root DockPanel. With the default
			// last-child fill, it takes all the height between the header and the input stack and
			// scrolls its content when that content is taller.
			global::Avalonia.Controls.ScrollViewer instance213 = new global::Avalonia.Controls.ScrollViewer();
			global::Avalonia.Controls.ScrollViewer constructed213 = instance213;
			((global::System.ComponentModel.ISupportInitialize)instance213).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls212).Add((global::Avalonia.Controls.Control)instance213);
			global::Avalonia.Controls.ScrollViewer contextObject214 = constructed213;
			global::Avalonia.Controls.ScrollViewer contextObject214_1 = contextObject214;
			__context.PushParent((object)contextObject214_1);
			// A top margin of 12 separates the message area from the header stack above it.
			contextObject214_1.Margin = new global::Avalonia.Thickness(0, 12, 0, 0);
			global::Avalonia.Controls.ScrollViewer rootInstance215 = contextObject214_1;
			global::Avalonia.Controls.ScrollViewer rootInstance215_1 = contextObject214_1;
			// The StackPanel is the ScrollViewer's single Content. It stacks the message list and
			// the markdown view with 10 units between them.
			global::Avalonia.Controls.StackPanel instance216 = new global::Avalonia.Controls.StackPanel();
			global::Avalonia.Controls.StackPanel constructed216 = instance216;
			((global::System.ComponentModel.ISupportInitialize)instance216).BeginInit();
			((global::Avalonia.Controls.ContentControl)rootInstance215_1).Content = (object)instance216;
			global::Avalonia.Controls.StackPanel contextObject217 = constructed216;
			global::Avalonia.Controls.StackPanel contextObject217_1 = contextObject217;
			__context.PushParent((object)contextObject217_1);
			contextObject217_1.Spacing = 10;
			global::Avalonia.Controls.StackPanel rootInstance218 = contextObject217_1;
			global::Avalonia.Controls.StackPanel rootInstance218_1 = contextObject217_1;
			global::Avalonia.Controls.Controls controls219 = ((global::Avalonia.Controls.Panel)contextObject217_1).Children;
			// List of message rows, fed from the data context.
			global::Avalonia.Controls.ItemsControl instance220 = new global::Avalonia.Controls.ItemsControl();
			global::Avalonia.Controls.ItemsControl constructed220 = instance220;
			((global::System.ComponentModel.ISupportInitialize)instance220).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls219).Add((global::Avalonia.Controls.Control)instance220);
			global::Avalonia.Controls.ItemsControl contextObject221 = constructed220;
			global::Avalonia.Controls.ItemsControl contextObject221_1 = contextObject221;
			__context.PushParent((object)contextObject221_1);
			global::Avalonia.Controls.ItemsControl rootInstance222 = contextObject221_1;
			global::Avalonia.Controls.ItemsControl rootInstance222_1 = contextObject221_1;
			global::Avalonia.StyledProperty<global::System.Collections.IEnumerable> property223 = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
			// ItemsSource is bound to the property returned by XamlIlHelpers.cle. Replacing that
			// collection, or changing it if it reports changes, updates the list.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension224 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cle(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context225;
			__context.ProvideTargetProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding226 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension224.ProvideValue((global::System.IServiceProvider)(context225 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance222, (global::Avalonia.AvaloniaProperty)property223, (global::Avalonia.Data.IBinding)binding226);
			global::Avalonia.Controls.ItemsControl rootInstance227 = rootInstance222;
			// Template for each row in the list.
			global::Avalonia.Markup.Xaml.Templates.DataTemplate instance228 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
			global::Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate = instance228;
			// The template is pushed as the parent while its content factory is set up, then
			// popped before it is assigned.
			__context.PushParent((object)dataTemplate);
			// DataType is MeetingMessage, which gives bindings inside each row a known item type.
			dataTemplate.DataType = typeof(global::Veldalio.Application.MeetingMessage);
			// Rows are not built here. The context and a pointer to Build_7 are passed to a
			// deferred factory, which builds a new control tree each time the template is applied
			// to an item.
			dataTemplate.Content = (object)global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate* <global::System.IServiceProvider, object>)&Build_7, __context);
			__context.PopParent();
			// The finished template is assigned as ItemTemplate only after it has been popped, so
			// the push and pop pairs stay balanced.
			rootInstance227.ItemTemplate = (global::Avalonia.Controls.Templates.IDataTemplate)instance228;
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed220).EndInit();
			global::Avalonia.Controls.Controls controls229 = ((global::Avalonia.Controls.Panel)rootInstance218).Children;
			// Markdown view below the message list, inside the same scrolling stack.
			global::Veldalio.App.Controls.MarkdownView instance230 = new global::Veldalio.App.Controls.MarkdownView();
			global::Veldalio.App.Controls.MarkdownView constructed230 = instance230;
			((global::System.ComponentModel.ISupportInitialize)instance230).BeginInit();
			((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)controls229).Add((global::Avalonia.Controls.Control)instance230);
			global::Veldalio.App.Controls.MarkdownView contextObject231 = constructed230;
			global::Veldalio.App.Controls.MarkdownView contextObject231_1 = contextObject231;
			__context.PushParent((object)contextObject231_1);
			global::Veldalio.App.Controls.MarkdownView rootInstance232 = contextObject231_1;
			global::Veldalio.App.Controls.MarkdownView rootInstance232_1 = contextObject231_1;
			global::Avalonia.StyledProperty<string> property233 = global::Veldalio.App.Controls.MarkdownView.MarkdownProperty;
			// The Markdown property is bound to the property returned by XamlIlHelpers.cln, so the
			// rendered text follows that value.
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension234 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cln(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Veldalio.App.Windows.HistoryWindow> context235;
			__context.ProvideTargetProperty = global::Veldalio.App.Controls.MarkdownView.MarkdownProperty;
			global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding236 = (global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)extension234.ProvideValue((global::System.IServiceProvider)(context235 = __context));
			__context.ProvideTargetProperty = null;
			global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)rootInstance232_1, (global::Avalonia.AvaloniaProperty)property233, (global::Avalonia.Data.IBinding)binding236);
			// The CitationClicked event is wired to the window's own CitationClicked method,
			// reached through the context's RootObject. That method must match EventHandler of
			// CitationEventArgs, and one subscription is added for each tree this method builds.
			rootInstance232.CitationClicked += new global::System.EventHandler<global::Veldalio.App.Controls.CitationEventArgs>(__context.RootObject.CitationClicked);
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed230).EndInit();
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed216).EndInit();
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed213).EndInit();
			// The final pop closes the root DockPanel, and the EndInit on it runs only after every
			// descendant has ended initialization.
			__context.PopParent();
			((global::System.ComponentModel.ISupportInitialize)constructed1).EndInit();
			// The root DockPanel is returned fully initialized, with its header, input stack and
			// scrolling message area attached.
			return constructed1;
		}
	}
}
