/*
 * Builds one marker row entirely in code: a flat button whose command and four text columns bind
 * by name to whatever data context the row receives. Colours come from application resources, so
 * this needs a running Avalonia application, since Application.Current is dereferenced with !.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class StudioView : UserControl
{
    // A marker row: a flat button that shows that moment's frame when pressed.
    static Button BuildMarkerButton()
    {
        var row = new Button();
        row.Classes.Add("marker");
        // No CommandParameter is set, so SeekCommand is invoked with a null parameter.
        row.Bind(Button.CommandProperty, new Binding("SeekCommand"));
        row.Padding = new Thickness(6, 2, 6, 2);
        row.Margin = new Thickness(0);
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Stretching the content as well as the button lets the grid span the whole row, so the
        // star column gets the leftover width.
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ToolTip.SetTip(row, "Show this moment's frame");

        // Three fixed columns use 180 pixels. For example, a 300-wide row minus 12 of padding
        // leaves 108 for the detail text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("50,40,90,*") };
        row.Content = grid;

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 11;
        label.FontWeight = FontWeight.Bold;
        label.VerticalAlignment = VerticalAlignment.Center;
        // The 'as IBrush' cast yields null if the key is missing or is not a brush.
        label.Foreground = Application.Current!.FindResource("WarnBrush") as IBrush;
        grid.Children.Add(label);

        var time = new TextBlock();
        Grid.SetColumn(time, 1);
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        time.FontSize = 11;
        // Tabular digits keep time values the same width, so they line up across rows.
        time.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
        time.Foreground = Application.Current!.FindResource("TextTertiary") as IBrush;
        time.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(time);

        var category = new TextBlock();
        Grid.SetColumn(category, 2);
        category.Bind(TextBlock.TextProperty, new Binding("Kind"));
        category.FontSize = 11;
        category.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(category);

        var detail = new TextBlock();
        Grid.SetColumn(detail, 3);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.FontSize = 11;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.Foreground = Application.Current!.FindResource("TextSecondary") as IBrush;
        detail.VerticalAlignment = VerticalAlignment.Center;
        // The tooltip repeats the full detail, which the ellipsis trimming may cut off.
        detail.Bind(ToolTip.TipProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        return row;
    }
}
