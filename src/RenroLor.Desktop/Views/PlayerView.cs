/*
 * Builds, in code, the controls for a player view's repeated items: legend entries with a coloured
 * dot, label and count, and compact jump buttons that show a time and a label. Each control binds
 * by property name to its data context (Brush, Label, Count, TimeText, JumpCommand, Text).
 * Secondary text colours come from application resources when a control is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class PlayerView : UserControl
{
    /// <summary>
    /// Returns a new collection on each call and turns on tabular figures, so digits share one
    /// width and changing counts or times stay aligned.
    /// </summary>
    private static FontFeatureCollection TabularNumbers() => new() { FontFeature.Parse("tnum") };

    private static void ApplyForeground(TextElement element, string resourceKey)
    {
        // If there is no application, the key is missing, or the resource is not a brush, the run
        // keeps its inherited foreground. The brush is read once here rather than bound.
        if (Application.Current?.TryFindResource(resourceKey, out var value) == true && value is IBrush brush)
            element.Foreground = brush;
    }

    /// <summary>Legend entry: a coloured dot, a bold label and a secondary value.</summary>
    private static Control BuildLegendItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 16, 4)
        };

        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The dot's fill follows the item's Brush, so the colour comes from the data.
        dot.Bind(Shape.FillProperty, new Binding("Brush"));
        panel.Children.Add(dot);

        var text = new TextBlock
        {
            FontSize = 12,
            FontFeatures = TabularNumbers()
        };
        var label = new Run { FontWeight = FontWeight.SemiBold };
        label.Bind(Run.TextProperty, new Binding("Label"));
        text.Inlines!.Add(label);
        text.Inlines.Add(" ");
        var value = new Run();
        value.Bind(Run.TextProperty, new Binding("Count"));
        ApplyForeground(value, "TextSecondary");
        text.Inlines.Add(value);
        panel.Children.Add(text);

        return panel;
    }

    /// <summary>
    /// A new wrap panel is made on each call, and items flow onto the next line when the width runs
    /// out.
    /// </summary>
    private static Panel BuildFirstItemsPanel() => new WrapPanel();

    private static Panel BuildSecondItemsPanel() => new WrapPanel();

    /// <summary>
    /// Both jump buttons use this content: the time first, then the label in the tertiary colour.
    /// </summary>
    private static TextBlock BuildJumpButtonText()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            FontFeatures = TabularNumbers()
        };
        var time = new Run();
        time.Bind(Run.TextProperty, new Binding("TimeText"));
        text.Inlines!.Add(time);
        text.Inlines.Add(" ");
        var label = new Run();
        label.Bind(Run.TextProperty, new Binding("Label"));
        ApplyForeground(label, "TextTertiary");
        text.Inlines.Add(label);
        return text;
    }

    /// <summary>Jump button with a fixed hint about fixing the detection rule.</summary>
    private static Control BuildJumpButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(6, 2, 6, 2)
        };
        button.Classes.Add("secondary");
        button.Bind(Button.CommandProperty, new Binding("JumpCommand"));
        // This tooltip is the same for every item, unlike BuildJumpButtonWithTip, which binds it
        // to the item's Text.
        ToolTip.SetTip(button, "Jump there, then open Detection Studio to fix the rule");
        button.Content = BuildJumpButtonText();
        return button;
    }

    /// <summary>Jump button whose hint comes from the item.</summary>
    private static Control BuildJumpButtonWithTip()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(6, 2, 6, 2)
        };
        button.Classes.Add("secondary");
        button.Bind(Button.CommandProperty, new Binding("JumpCommand"));
        button.Bind(ToolTip.TipProperty, new Binding("Text"));
        button.Content = BuildJumpButtonText();
        return button;
    }
}
