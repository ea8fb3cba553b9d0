/*
 * Builds a new control tree for the settings view on each call and returns it as an object. One
 * method builds a colour-swatch radio button, one builds an empty wrap panel, and one builds a
 * bordered badge that holds a label and a tag. Each method gets a context from CreateContext,
 * stores its root as IntermediateRoot, and walks down the tree, pushing each element onto the
 * context's parent stack before configuring it and popping it afterwards. Property values come
 * from compiled bindings or a dynamic resource, each resolved through that context while its
 * ProvideTargetProperty names the property being set. Every element is wrapped in BeginInit and
 * EndInit so that its setup is finished before it counts as initialised.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RenroLor.Desktop.Views;

public partial class SettingsView : UserControl
{
    private partial class SettingsTemplates { public static object Build_14(IServiceProvider a)
    {
        // RadioButton
        CompiledAvaloniaXaml.XamlIlContext.Context<SettingsView> xamlIlNeighbour0 = CreateContext(a);
        // The context holds the root under construction, so markup extensions resolved further
        // down can reach it while the tree is still incomplete.
        xamlIlNeighbour0.IntermediateRoot = new Avalonia.Controls.RadioButton();

        // The root is kept as object because the method returns object; the typed variables below
        // are casts of this same instance.
        object xamlIlRoot = xamlIlNeighbour0.IntermediateRoot;
        ((global::System.ComponentModel.ISupportInitialize)(xamlIlRoot)).BeginInit();
        var xamlIlNeighbour = (global::Avalonia.Controls.RadioButton)xamlIlRoot;
        // Pushing the radio button makes it the current parent while the bindings below are
        // resolved; the matching pop near the end of the method returns the stack to its starting
        // depth.
        xamlIlNeighbour0.PushParent(xamlIlNeighbour);
        var xamlIlNeighbour1 = (object)xamlIlRoot;
        var xamlIlNeighbour2 = (global::Avalonia.Controls.RadioButton)xamlIlNeighbour;
        ((Avalonia.StyledElement)(xamlIlNeighbour2)).Classes.Add("swatch");
        var xamlIlNeighbour3 = (global::Avalonia.Controls.RadioButton)xamlIlNeighbour2;
        // The binding path has one property step, the property that XamlIlHelpers.lhp() returns,
        // read through an INotifyPropertyChanged accessor so the checked state is re-read when the
        // source raises PropertyChanged for it.
        var isCheckedBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.lhp(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        // ProvideValue reads the target property from the context, so it must be set before the
        // call; it is cleared right after so the next extension does not see a stale target.
        xamlIlNeighbour0.ProvideTargetProperty = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
        var isCheckedValue = isCheckedBinding.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        // IsChecked is a nullable bool, hence the cast to a StyledProperty of bool? before
        // binding.
        xamlIlNeighbour3.Bind((Avalonia.StyledProperty<System.Nullable<System.Boolean>>)Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, isCheckedValue, null);
        var xamlIlNeighbour4 = (global::Avalonia.Controls.RadioButton)xamlIlNeighbour2;
        // IsEnabled and then ToolTip.Tip follow the same sequence of set target, provide value,
        // clear target, bind, using the paths from lhs() and lhu().
        var isEnabledBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.lhs(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        xamlIlNeighbour0.ProvideTargetProperty = global::Avalonia.Input.InputElement.IsEnabledProperty;
        var isEnabledValue = isEnabledBinding.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        xamlIlNeighbour4.Bind((Avalonia.StyledProperty<global::System.Boolean>)Avalonia.Input.InputElement.IsEnabledProperty, isEnabledValue, null);
        var xamlIlNeighbour5 = (global::Avalonia.Controls.RadioButton)xamlIlNeighbour2;
        var tipBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.lhu(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        // ToolTip.Tip is an attached property of type object, so the tooltip can show any value
        // the bound property returns.
        xamlIlNeighbour0.ProvideTargetProperty = (global::Avalonia.AttachedProperty<global::System.Object>)global::Avalonia.Controls.ToolTip.TipProperty;
        var xamlIlNeighbour6 = tipBinding.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        xamlIlNeighbour5.Bind(global::Avalonia.Controls.ToolTip.TipProperty, xamlIlNeighbour6, null);
        // Thickness is left, top, right, bottom: 0, 0, 10, 8 leaves 10 units to the right of each
        // swatch and 8 below it, which spaces swatches apart when several are laid out together.
        xamlIlNeighbour2.Margin = new global::Avalonia.Thickness(0d, 0d, 10d, 8d);
        var xamlIlNeighbour7 = (global::Avalonia.Controls.RadioButton)xamlIlNeighbour2;
        // Border
        var Item_9_21 = new Avalonia.Controls.Border();
        ((global::System.ComponentModel.ISupportInitialize)(Item_9_21)).BeginInit();
        // The border is set as the radio button's Content before it is configured, so it already
        // sits in the tree when its own binding is resolved.
        xamlIlNeighbour7.Content = Item_9_21;
        var xamlIlNeighbour8 = (global::Avalonia.Controls.Border)Item_9_21;
        xamlIlNeighbour0.PushParent(xamlIlNeighbour8);
        // A 28 by 28 square with a corner radius of 1 on every corner gives an almost square
        // colour tile.
        xamlIlNeighbour8.Width = 28d;
        xamlIlNeighbour8.Height = 28d;
        xamlIlNeighbour8.CornerRadius = new global::Avalonia.CornerRadius(1d, 1d, 1d, 1d);
        var xamlIlNeighbour9 = (global::Avalonia.Controls.Border)xamlIlNeighbour8;
        // The tile's fill is an IBrush bound through the path from lhw(), so the swatch shows
        // whatever brush the source supplies.
        var backgroundBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.lhw(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        xamlIlNeighbour0.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
        var backgroundValue = backgroundBinding.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        xamlIlNeighbour9.Bind((Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)Avalonia.Controls.Border.BackgroundProperty, backgroundValue, null);
        // This pop matches the push of the border, and the next pop matches the push of the radio
        // button, which keeps pushes and pops balanced.
        xamlIlNeighbour0.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(Item_9_21)).EndInit();
        
        xamlIlNeighbour0.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(xamlIlRoot)).EndInit();
        // The returned object is the RadioButton itself, with the Border as its content.
        return xamlIlRoot;
    } public static object Build_15(IServiceProvider a)
    {
        // WrapPanel
        CompiledAvaloniaXaml.XamlIlContext.Context<SettingsView> xamlIlNeighbour0 = CreateContext(a);
        // The wrap panel gets no properties or children here and is returned initialised and
        // empty.
        xamlIlNeighbour0.IntermediateRoot = new Avalonia.Controls.WrapPanel();

        object xamlIlRoot = xamlIlNeighbour0.IntermediateRoot;
        ((global::System.ComponentModel.ISupportInitialize)(xamlIlRoot)).BeginInit();
        ((global::System.ComponentModel.ISupportInitialize)(xamlIlRoot)).EndInit();
        return xamlIlRoot;
    } public static object Build_16(IServiceProvider a)
    {
        // Border
        CompiledAvaloniaXaml.XamlIlContext.Context<SettingsView> xamlIlNeighbour0 = CreateContext(a);
        xamlIlNeighbour0.IntermediateRoot = new Avalonia.Controls.Border();

        object xamlIlRoot = xamlIlNeighbour0.IntermediateRoot;
        ((global::System.ComponentModel.ISupportInitialize)(xamlIlRoot)).BeginInit();
        var xamlIlNeighbour = (global::Avalonia.Controls.Border)xamlIlRoot;
        // The badge border is pushed as parent for every binding and resource resolved below, and
        // it is popped last.
        xamlIlNeighbour0.PushParent(xamlIlNeighbour);
        var xamlIlNeighbour1 = (object)xamlIlRoot;
        var xamlIlNeighbour2 = (global::Avalonia.Controls.Border)xamlIlNeighbour;
        var xamlIlNeighbour3 = (global::Avalonia.Controls.Border)xamlIlNeighbour2;
        ((Avalonia.StyledElement)(xamlIlNeighbour3)).Classes.Add("inset");
        ((Avalonia.StyledElement)(xamlIlNeighbour3)).Classes.Add("credit");
        var xamlIlNeighbour4 = (global::Avalonia.Controls.Border)xamlIlNeighbour3;
        // The badge gets the inset and credit classes unconditionally, while the ultra class
        // depends on the value bound from the path that ljj() returns.
        var ultraBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ljj(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        // For a class binding the target is the string "class:ultra" rather than an Avalonia
        // property, because no property object stands for a style class.
        xamlIlNeighbour0.ProvideTargetProperty = "class:ultra";
        var ultraValue = ultraBinding.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        // BindClass adds the ultra class while the bound value is true and removes it when the
        // value turns false, so styles keyed on that class switch along with the source.
        xamlIlNeighbour4.BindClass("ultra", ultraValue, null);
        var xamlIlNeighbour5 = (global::Avalonia.Controls.Border)xamlIlNeighbour3;
        // Padding 10, 4, 10, 4 makes the badge 20 units wider and 8 units taller than its content,
        // and the margin leaves 8 units to its right and below it.
        xamlIlNeighbour5.CornerRadius = new global::Avalonia.CornerRadius(2d, 2d, 2d, 2d);
        xamlIlNeighbour5.Padding = new global::Avalonia.Thickness(10d, 4d, 10d, 4d);
        xamlIlNeighbour5.Margin = new global::Avalonia.Thickness(0d, 0d, 8d, 8d);
        var xamlIlNeighbour6 = (global::Avalonia.Controls.Border)xamlIlNeighbour3;
        // StackPanel
        var Item_10_26 = new Avalonia.Controls.StackPanel();
        ((global::System.ComponentModel.ISupportInitialize)(Item_10_26)).BeginInit();
        // A Border holds a single Child, so the stack panel is what groups the two text blocks
        // inside it.
        xamlIlNeighbour6.Child = Item_10_26;
        var xamlIlNeighbour7 = (global::Avalonia.Controls.StackPanel)Item_10_26;
        xamlIlNeighbour0.PushParent(xamlIlNeighbour7);
        // Horizontal orientation with spacing 8 places the label and the tag side by side with 8
        // units between them.
        xamlIlNeighbour7.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
        xamlIlNeighbour7.Spacing = 8d;
        var xamlIlNeighbour8 = (global::Avalonia.Controls.StackPanel)xamlIlNeighbour7;
        var xamlIlNeighbour9 = (global::Avalonia.Controls.StackPanel)xamlIlNeighbour8;
        var xamlIlNeighbour10 = (global::Avalonia.Controls.StackPanel)xamlIlNeighbour9;
        var xamlIlNeighbour11 = xamlIlNeighbour10.Children;
        // TextBlock
        var Item_11_31 = new Avalonia.Controls.TextBlock();
        ((global::System.ComponentModel.ISupportInitialize)(Item_11_31)).BeginInit();
        // Each text block is added to Children before it is configured, and the order of the Add
        // calls sets the left-to-right order: label first, tag second.
        xamlIlNeighbour11.Add(Item_11_31);
        var xamlIlNeighbour12 = (global::Avalonia.Controls.TextBlock)Item_11_31;
        xamlIlNeighbour0.PushParent(xamlIlNeighbour12);
        var xamlIlNeighbour13 = (global::Avalonia.Controls.TextBlock)xamlIlNeighbour12;
        var xamlIlNeighbour14 = (global::Avalonia.Controls.TextBlock)xamlIlNeighbour13;
        // The label text comes from the path that ljm() returns and is drawn at size 12.
        var labelBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ljm(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        xamlIlNeighbour0.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
        var labelValue = labelBinding.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        xamlIlNeighbour14.Bind((Avalonia.StyledProperty<global::System.String>)Avalonia.Controls.TextBlock.TextProperty, labelValue, null);
        xamlIlNeighbour13.FontSize = 12d;
        xamlIlNeighbour0.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(Item_11_31)).EndInit();
        
        var xamlIlNeighbour15 = xamlIlNeighbour10.Children;
        // TextBlock
        var Item_12_35 = new Avalonia.Controls.TextBlock();
        ((global::System.ComponentModel.ISupportInitialize)(Item_12_35)).BeginInit();
        xamlIlNeighbour15.Add(Item_12_35);
        var xamlIlNeighbour16 = (global::Avalonia.Controls.TextBlock)Item_12_35;
        xamlIlNeighbour0.PushParent(xamlIlNeighbour16);
        var xamlIlNeighbour17 = (global::Avalonia.Controls.TextBlock)xamlIlNeighbour16;
        var xamlIlNeighbour18 = (global::Avalonia.Controls.TextBlock)xamlIlNeighbour17;
        var tagBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ljp(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        xamlIlNeighbour0.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
        var tagValue = tagBinding.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        xamlIlNeighbour18.Bind((Avalonia.StyledProperty<global::System.String>)Avalonia.Controls.TextBlock.TextProperty, tagValue, null);
        var xamlIlNeighbour19 = (global::Avalonia.Controls.TextBlock)xamlIlNeighbour17;
        // The tag's visibility is bound separately from its text, through ljr(), so the tag can be
        // hidden while its text binding stays in place.
        var tagVisibleBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ljr(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        xamlIlNeighbour0.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
        var tagVisibleValue = tagVisibleBinding.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        xamlIlNeighbour19.Bind((Avalonia.StyledProperty<global::System.Boolean>)Avalonia.Visual.IsVisibleProperty, tagVisibleValue, null);
        // At size 9, bold, with letter spacing 1, the tag is smaller than the size-12 label beside
        // it.
        xamlIlNeighbour17.FontSize = 9d;
        xamlIlNeighbour17.FontWeight = global::Avalonia.Media.FontWeight.Bold;
        xamlIlNeighbour17.LetterSpacing = 1d;
        var xamlIlNeighbour20 = (global::Avalonia.Controls.TextBlock)xamlIlNeighbour17;
        // The foreground is a dynamic resource looked up by the key AccentBrush, so the tag's
        // colour follows that resource if it is replaced at run time.
        var accentResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"AccentBrush");
        xamlIlNeighbour0.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
        var accentValue = accentResource.ProvideValue(xamlIlNeighbour0);
        xamlIlNeighbour0.ProvideTargetProperty = null;
        xamlIlNeighbour20.Bind((Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)Avalonia.Controls.TextBlock.ForegroundProperty, accentValue, null);
        // Vertical centering lines up the smaller tag text with the taller label in the horizontal
        // row.
        xamlIlNeighbour17.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
        xamlIlNeighbour0.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(Item_12_35)).EndInit();
        
        // These pops unwind the stack panel and then the border, in reverse order of their pushes,
        // before the root's EndInit.
        xamlIlNeighbour0.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(Item_10_26)).EndInit();
        
        xamlIlNeighbour0.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(xamlIlRoot)).EndInit();
        // Returns the Border at the top of the badge tree.
        return xamlIlRoot;
    } }
}
