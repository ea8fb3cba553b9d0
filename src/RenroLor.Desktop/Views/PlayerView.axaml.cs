/*
 * Connects the player view's lists to item templates built in code once the markup has loaded,
 * then hooks up the video area and key handling. The legend, row and mark lists share one
 * wrap-panel template, so their items flow onto new lines. Row items are drawn by BuildTag, which
 * binds to Brush and Text on whatever item it is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RenroLor.Desktop;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

/// <summary>
/// Player view; its tags are laid out in a wrapping panel, each one a pill with a
/// coloured dot and a label.
/// </summary>
public partial class PlayerView : UserControl
{
    /// <summary>
    /// FuncTemplate runs its factory on every build, so each list that shares this template gets
    /// its own WrapPanel.
    /// </summary>
    private static readonly ITemplate<Panel?> TagPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Typed as object so any row item matches; the Brush and Text paths are resolved against each
    /// item only at runtime.
    /// </summary>
    private static readonly IDataTemplate TagTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTag());

    public PlayerView()
    {
        // Has to run first, because it creates the named lists and areas assigned below.
        InitializeComponent();
        LegendList.ItemsPanel = TagPanelTemplate;
        LegendList.ItemTemplate = new FuncDataTemplate<MarkerCount>((_, _) => BuildLegendItem());
        MomentList.ItemTemplate = new FuncDataTemplate<MarkerViewModel>((_, _) => BuildMomentItem());
        RowList.ItemsPanel = TagPanelTemplate;
        RowList.ItemTemplate = TagTemplate;
        MarkList.ItemsPanel = TagPanelTemplate;
        MarkList.ItemTemplate = new FuncDataTemplate<MarkViewModel>((_, _) => ItemTemplates.BuildFactChip());
        MissedList.ItemTemplate = new FuncDataTemplate<MarkerViewModel>((_, _) => BuildJumpButtonWithTip());
        ExtraList.ItemTemplate = new FuncDataTemplate<MarkerViewModel>((_, _) => BuildJumpButtonWithTip());
        // Both callbacks read DataContext when they run, so they pick up later context changes and
        // do nothing when it is not a PlayerViewModel.
        VideoHost.Attach(VideoArea, player => (DataContext as PlayerViewModel)?.AttachPlayer(player),
            () => (DataContext as PlayerViewModel)?.PlayPauseCommand.Execute(null));
        KeyDown += OnKey;
    }

    private static Control BuildTag()
    {
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // With no source given, the binding resolves against the pill's inherited DataContext,
        // which is the list item.
        dot.Bind(Shape.FillProperty, new Binding("Brush"));

        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Text"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        content.Children.Add(dot);
        content.Children.Add(label);

        // The margin sits only on the right and bottom, so pills in the wrap panel get gaps
        // between them without a leading offset.
        var pill = new Border
        {
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(9, 2, 9, 2),
            Child = content,
        };
        pill.Classes.Add("pill");
        return pill;
    }
}
