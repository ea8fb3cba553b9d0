using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using RenroLor.Desktop.ViewModels;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace RenroLor.Desktop.Views;

public partial class EditorView : UserControl
{
    /// <summary>The selected part's accent shows; the others' don't.</summary>
    public static readonly IValueConverter SelectedOpacity = new FuncValueConverter<bool, double>(selected => selected ? 1 : 0);

    public EditorView()
    {
        InitializeComponent();
        PartList.ItemTemplate = new FuncDataTemplate<EditPartViewModel>((_, _) => (Control)EditorTemplates.BuildPartRow(null!));
        VideoHost.Attach(VideoArea, player => (DataContext as EditorViewModel)?.AttachPlayer(player),
            () => (DataContext as EditorViewModel)?.PlayPauseCommand.Execute(null));
        // A choice the plan refuses goes back to the one that stands, once the view model has had it.
        foreach (var (box, property, stands) in new (Control, AvaloniaProperty, Func<EditorViewModel, object?>)[]
                 { (ShapeBox, ComboBox.SelectedItemProperty, e => e.Shape), (BrandBox, ComboBox.SelectedItemProperty, e => e.Brand), (CaptionsBox, CheckBox.IsCheckedProperty, e => e.CaptionsOn) })
            box.PropertyChanged += (_, e) =>
            {
                if (e.Property == property)
                    Dispatcher.UIThread.Post(() => { if (DataContext is EditorViewModel editor) box.SetCurrentValue(property, stands(editor)); });
            };
        KeyDown += (_, e) =>
        {
            if (DataContext is not EditorViewModel editor || e.Source is TextBox) return;
            var command = e.Key switch
            {
                Key.Space => editor.PlayPauseCommand,
                Key.Left => editor.SkipBackCommand,
                Key.Right => editor.SkipForwardCommand,
                Key.Delete => editor.DeleteCommand,
                _ => null,
            };
            if (command?.CanExecute(null) != true) return;
            command.Execute(null);
            e.Handled = true;
        };
    }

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
