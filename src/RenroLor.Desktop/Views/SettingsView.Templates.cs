/*
 * Builds Avalonia control trees in code for the settings view. Each static factory takes an
 * IServiceProvider, creates a control, sets its properties between BeginInit and EndInit, and
 * returns it as object. Build_1 is a template: a framed ContentPresenter that shows the templated
 * control's Content and registers the frame as "Ring" in the name scope the provider supplies.
 * Build_2 lays out a mute chip, a slider and a value readout in three columns bound to
 * data-context properties. The remaining factories return a text item, an empty wrap panel, a chip
 * toggle and a single-row uniform grid.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RenroLor.Desktop.Views{
    public partial class SettingsView: UserControl{
    private partial class SettingsTemplates{
       /// <summary>
       /// Padding, radius, border and brushes are set at Template priority, so styles and local
       /// values on the frame take precedence over them.
       /// </summary>
       public static object Build_1(IServiceProvider serviceProvider) {
        var frame=new global::Avalonia.Controls.Border();
        ((global::System.ComponentModel.ISupportInitialize)(frame)).BeginInit();
        frame.Name = "Ring";
        // If the provider is null or offers no INameScope, registration is skipped and the Border
        // keeps only its Name.
        var nameScope=serviceProvider?.GetService(typeof(INameScope)) as INameScope;
        nameScope?.Register("Ring", frame);
        ((global::Avalonia.AvaloniaObject)frame).SetValue(global::Avalonia.Controls.Decorator.PaddingProperty, new Avalonia.Thickness(3, 3, 3, 3), BindingPriority.Template);
        ((global::Avalonia.AvaloniaObject)frame).SetValue(global::Avalonia.Controls.Border.CornerRadiusProperty, new Avalonia.CornerRadius(2, 2, 2, 2), BindingPriority.Template);
        ((global::Avalonia.AvaloniaObject)frame).SetValue(global::Avalonia.Controls.Border.BorderThicknessProperty, new Avalonia.Thickness(2, 2, 2, 2), BindingPriority.Template);
        ((global::Avalonia.AvaloniaObject)frame).SetValue(global::Avalonia.Controls.Border.BorderBrushProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF), BindingPriority.Template);
        ((global::Avalonia.AvaloniaObject)frame).SetValue(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF), BindingPriority.Template);
        // Same object as frame, so EndInit on innerBorder closes the BeginInit called on frame.
        var innerBorder=frame;
        var presenter=new global::Avalonia.Controls.Presenters.ContentPresenter();
        ((global::System.ComponentModel.ISupportInitialize)(presenter)).BeginInit();
        // The presenter is attached as the child before its own EndInit, so its binding is set
        // while it already sits in the tree.
        innerBorder.Child = presenter;
        // A TemplateBinding reads from the templated parent, so the presenter shows that control's
        // ContentControl.Content rather than a data-context value.
        presenter[!global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty] = new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty);
        ((global::System.ComponentModel.ISupportInitialize)(presenter)).EndInit();
        ((global::System.ComponentModel.ISupportInitialize)(innerBorder)).EndInit();
        return innerBorder;
    }
    public static object Build_2(IServiceProvider serviceProvider) {
        var grid=new global::Avalonia.Controls.Grid();
        ((global::System.ComponentModel.ISupportInitialize)(grid)).BeginInit();
        // Auto, 1*, Auto: the chip and the value box take their natural widths and the slider
        // fills whatever width is left.
        grid.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions{new Avalonia.Controls.ColumnDefinition(Avalonia.Controls.GridLength.Auto),new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)),new Avalonia.Controls.ColumnDefinition(Avalonia.Controls.GridLength.Auto),};
        // While ShowAllMutes is false the whole row is disabled, and the disabled state carries
        // down to the chip, slider and value box.
        grid[!global::Avalonia.Input.InputElement.IsEnabledProperty] = new global::Avalonia.Data.Binding("ShowAllMutes");
        {
            // No Grid.Column is set here, so the chip falls in column 0.
            grid.Children.Add(
            new global::Avalonia.Controls.Primitives.ToggleButton
            {
                Classes = {"chip"},
                Content = new global::Avalonia.Controls.StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 6,
                    Children = {new global::Avalonia.Controls.PathIcon
                    {
                        Width = 12,
                        Height = 12,
                        Data = (global::Avalonia.Media.Geometry?)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconVolume").ProvideValue(serviceProvider),
                    }
,new global::Avalonia.Controls.TextBlock
                    {
                        Text = "Mute",
                    }
,
                    }
,
                },
                Margin = new Avalonia.Thickness(0, 0, 14, 0),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                [global::Avalonia.Controls.ToolTip.TipProperty] = "Keep this track out of clips until you unmute it",
                [!global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new global::Avalonia.Data.Binding("AnyMuted"),
            }
);
        }
        
        // Alias for grid.Children; the slider and value box below are added to the same collection
        // after the chip.
        global::Avalonia.Controls.Controls children=grid.Children;
        {
            // The range is 0 to 200 with ticks every 5. SmallChange 5 and LargeChange 10 are both
            // multiples of the tick spacing, so stepped changes stay on ticks, e.g. 35, 40, 50.
            // The "!AnyMuted" path negates the value, so the slider is disabled whenever the chip
            // shows muted.
            var slider=
            new global::Avalonia.Controls.Slider
            {
                [global::Avalonia.Controls.Grid.ColumnProperty] = 1,
                Minimum = 0,
                Maximum = 200,
                SmallChange = 5,
                LargeChange = 10,
                TickFrequency = 5,
                IsSnapToTickEnabled = true,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                [!global::Avalonia.Controls.Primitives.RangeBase.ValueProperty] = new global::Avalonia.Data.Binding("Avg"),
                [!global::Avalonia.Input.InputElement.IsEnabledProperty] = new global::Avalonia.Data.Binding("!AnyMuted"),
            }
;
            children.Add(slider);
        }
{
            // A fixed width of 78 plus a 12 left margin makes the Auto column 90 wide, whatever
            // the length of the AvgLabel text, so the slider does not resize as the label changes.
            var valueBorder=
            new global::Avalonia.Controls.Border
            {
                [global::Avalonia.Controls.Grid.ColumnProperty] = 2,
                Width = 78,
                Classes = {"inset"},
                Padding = new global::Avalonia.Thickness(0, 6, 0, 6),
                CornerRadius = new global::Avalonia.CornerRadius(10, 10, 10, 10),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Margin = new global::Avalonia.Thickness(12, 0, 0, 0),
                Child = new global::Avalonia.Controls.TextBlock
                {
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                    FontSize = 13,
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("AvgLabel"),
                },
            }
;
            children.Add(valueBorder);
        }
        ((global::System.ComponentModel.ISupportInitialize)(grid)).EndInit();
        return grid;
    }
       public static object Build_3(IServiceProvider serviceProvider) {
        var textBlock=new global::Avalonia.Controls.TextBlock();
        ((global::System.ComponentModel.ISupportInitialize)(textBlock)).BeginInit();
        // Shows the raw Avg value, not the formatted AvgLabel used in Build_2.
        textBlock[!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Avg");
        ((global::System.ComponentModel.ISupportInitialize)(textBlock)).EndInit();
        return textBlock;
    }
       public static object Build_4(IServiceProvider serviceProvider) {
        // Returned with no children and no properties set.
        var wrapPanel=new global::Avalonia.Controls.WrapPanel();
        ((global::System.ComponentModel.ISupportInitialize)(wrapPanel)).BeginInit();
        ((global::System.ComponentModel.ISupportInitialize)(wrapPanel)).EndInit();
        return wrapPanel;
    }
       public static object Build_5(IServiceProvider serviceProvider) {
        var toggleButton=new global::Avalonia.Controls.Primitives.ToggleButton();
        ((global::System.ComponentModel.ISupportInitialize)(toggleButton)).BeginInit();
        {
            toggleButton.Classes.Add(
            "chip");
        }
        // Both the label and the checked state come from the data context, and IsChecked uses the
        // same ShowAllMutes path that Build_2 binds to IsEnabled.
        toggleButton[!global::Avalonia.Controls.ContentControl.ContentProperty] = new global::Avalonia.Data.Binding("ShowAllMutesLabel");
        toggleButton[!global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new global::Avalonia.Data.Binding("ShowAllMutes");
        // The margin is only on the right and bottom, so each chip leaves 8 of space after it and
        // below it.
        toggleButton.Margin = new global::Avalonia.Thickness(0, 0, 8, 8);
        ((global::System.ComponentModel.ISupportInitialize)(toggleButton)).EndInit();
        return toggleButton;
    }
       /// <summary>
       /// Rows is 1 and Columns is left unset, so every child goes in one row of equal cells; four
       /// children would each get a quarter of the width.
       /// </summary>
       public static object BuildOffersPanel(IServiceProvider serviceProvider) {
        var uniformGrid=new global::Avalonia.Controls.Primitives.UniformGrid();
        ((global::System.ComponentModel.ISupportInitialize)(uniformGrid)).BeginInit();
        ((global::Avalonia.AvaloniaObject)uniformGrid).SetValue(global::Avalonia.Controls.Primitives.UniformGrid.RowsProperty, 1, BindingPriority.Template);
        ((global::System.ComponentModel.ISupportInitialize)(uniformGrid)).EndInit();
        return uniformGrid;
    }
}
}
}
