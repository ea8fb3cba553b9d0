/*
 * Builds in code the panel and item templates for the journal view: a wrapping row of game chips,
 * a six-column grid of stat cards and a three-column summary grid. Each item control is created
 * per item and takes all of its content from bindings on its data context, so the static templates
 * share no per-item state. All game chips share one radio group, so checking one unchecks the
 * rest.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Views;

public partial class JournalView : UserControl
{
    private static readonly FuncTemplate<Panel?> GameChipsPanelTemplate = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> GameChipTemplate = new((_, _) => BuildGameChip());

    private static readonly FuncTemplate<Panel?> StatGridPanelTemplate = new(() => BuildUniformGrid(6));

    private static readonly FuncDataTemplate<object> StatCardTemplate = new((_, _) => BuildStatCard());

    private static readonly FuncTemplate<Panel?> SummaryGridPanelTemplate = new(() => BuildUniformGrid(3));

    private static Panel BuildUniformGrid(int columns)
    {
        var grid = new UniformGrid();
        // Template priority lets a style or a local value set on the grid override this column
        // count.
        grid.SetValue(UniformGrid.ColumnsProperty, columns, BindingPriority.Template);
        return grid;
    }

    private static Control BuildGameChip()
    {
        var chip = new RadioButton
        {
            GroupName = "journalGame",
            Margin = new Thickness(0, 0, 10, 10)
        };
        chip.Classes.Add("chip");
        // One way, so a click never writes IsSelected back; the checked state follows the item,
        // and the click instead runs the item's Select command with its Game as the parameter.
        chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.OneWay });
        chip.Bind(Button.CommandProperty, new Binding("Select"));
        chip.Bind(Button.CommandParameterProperty, new Binding("Game"));

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Game"));

        var summary = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        summary.Classes.Add("caption");
        summary.Bind(TextBlock.TextProperty, new Binding("Caption"));

        chip.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { name, summary }
        };
        return chip;
    }

    private static Control BuildStatCard()
    {
        // A 22 by 3 coloured bar at the top left of the card, tinted from the item's Brush.
        var accent = new Border
        {
            Height = 3,
            Width = 22,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        accent.Bind(Border.BackgroundProperty, new Binding("Brush"));

        var value = new TextBlock
        {
            FontSize = 22
        };
        value.Classes.Add("stat");
        value.Bind(TextBlock.TextProperty, new Binding("Value"));

        var label = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Classes.Add("caption");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var card = new Plate
        {
            Padding = new Thickness(20, 18, 20, 18),
            Margin = new Thickness(0, 0, 16, 0),
            Child = new StackPanel
            {
                Spacing = 6,
                Children = { accent, value, label }
            }
        };
        card.Classes.Add("card");
        return card;
    }
}
