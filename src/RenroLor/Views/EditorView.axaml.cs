using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class EditorView : UserControl
{
    private static Control BuildDocumentTitle()
    {
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(ToolTip.TipProperty, new Binding("DocumentPath"));
        return title;
    }

    private Control BuildDocumentRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        row.Bind(ToolTip.TipProperty, new Binding("DocumentPath"));

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var tag = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(tag, 1);
        tag.Bind(TextBlock.TextProperty, new Binding("Kind"));
        if (this.TryFindResource("TextTertiary", out var brush))
            tag.Foreground = brush as IBrush;
        row.Children.Add(tag);

        return row;
    }

    private static Control BuildTrimmedTitle()
    {
        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        return title;
    }
}
