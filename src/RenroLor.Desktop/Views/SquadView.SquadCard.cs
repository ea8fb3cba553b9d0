/*
 * Builds, in code rather than markup, the control tree for one card that shows a squad entry.
 * Every displayed value and command comes from a binding resolved against the card's DataContext,
 * so the card keeps no state of its own. The layout is a three-column grid. The first column is a
 * coloured stripe, the second holds the title, captions and a chip list, and the third holds the
 * action buttons. Fonts and icon geometries are looked up from the current application at build
 * time, and a failed lookup leaves that property unset.
 */
using System.Speech.Synthesis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class SquadView : UserControl
{
    /// <summary>
    /// Returns a new, independent control on every call, and binding paths such as "Title" or
    /// "StarCommand" are only matched against the DataContext at runtime, not checked at compile
    /// time.
    /// </summary>
    private static Control BuildSquadCard()
    {
        // Zero padding lets the stripe reach the card's edges, while the bottom margin separates
        // stacked cards.
        var card = new Plate
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 12)
        };
        card.Classes.Add("card");

        // The stripe and the actions size to their content and the info column takes whatever
        // width is left, so long detail text is trimmed instead of pushing the buttons away.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        card.Child = grid;

        // The stripe is never given a column, so it stays in column 0.
        var stripe = new Border { Width = 4 };
        stripe.Bind(Border.BackgroundProperty, new Binding("Brush"));
        grid.Children.Add(stripe);

        var info = new StackPanel
        {
            Margin = new Thickness(22, 18, 22, 18),
            Spacing = 6
        };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 15
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        info.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Caption"));
        info.Children.Add(subtitle);

        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("Text"));
        // When HasText is false the line is collapsed, so it takes no slot in the panel's spacing.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasText"));
        // The mono font is applied only if the resource exists and is a FontFamily; otherwise the
        // line keeps the inherited font.
        if (Application.Current?.FindResource("MonoFont") is FontFamily monoFont)
            detail.FontFamily = monoFont;
        info.Children.Add(detail);

        // The item template ignores its arguments, and Avalonia gives each chip control its
        // SquadViewChip item as DataContext.
        var chips = new ItemsControl
        {
            Margin = new Thickness(0, 4, 0, 0),
            ItemsPanel = CreateChipPanelTemplate(),
            ItemTemplate = new FuncDataTemplate<SquadViewChip>((_, _) => BuildChip())
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Views"));
        info.Children.Add(chips);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var starButton = new Button { Width = 34, Height = 34 };
        starButton.Classes.Add("icon");
        starButton.Bind(Button.CommandProperty, new Binding("StarCommand"));
        starButton.Bind(ToolTip.TipProperty, new Binding("StarTip"));

        // Both icons overlap in a single Panel cell, and the "!IsStarred" negation makes their
        // visibilities opposite, so only one shows at a time.
        var starIcons = new Panel();
        starButton.Content = starIcons;

        var starOutline = new PathIcon { Width = 14, Height = 14 };
        if (Application.Current?.FindResource("IconStarOutline") is Geometry starOutlineData)
            starOutline.Data = starOutlineData;
        starOutline.Bind(Visual.IsVisibleProperty, new Binding("!IsStarred"));
        starIcons.Children.Add(starOutline);

        var starFilled = new PathIcon { Width = 14, Height = 14 };
        if (Application.Current?.FindResource("IconStar") is Geometry starData)
            starFilled.Data = starData;
        // A dynamic resource lets the filled star follow AccentBrush if that resource is replaced
        // later.
        starFilled.Bind(PathIcon.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
        starFilled.Bind(Visual.IsVisibleProperty, new Binding("IsStarred"));
        starIcons.Children.Add(starFilled);

        actions.Children.Add(starButton);

        var askButton = new Button { Content = "Ask for views" };
        askButton.Classes.Add("secondary");
        askButton.Bind(Button.CommandProperty, new Binding("AskCommand"));
        // Asking is hidden entirely when unavailable, whereas the highlight and watch buttons stay
        // visible but disabled.
        askButton.Bind(Visual.IsVisibleProperty, new Binding("CanAsk"));
        ToolTip.SetTip(askButton, "Ask squadmates to send their view to the library");
        actions.Children.Add(askButton);

        var highlightButton = new Button { Content = "Make highlight" };
        highlightButton.Classes.Add("secondary");
        highlightButton.Bind(Button.CommandProperty, new Binding("HighlightCommand"));
        highlightButton.Bind(InputElement.IsEnabledProperty, new Binding("CanHighlight"));
        ToolTip.SetTip(highlightButton, "Cut the play and a replay from each view into one clip");
        actions.Children.Add(highlightButton);

        var watchButton = new Button();
        watchButton.Classes.Add("accent");
        watchButton.Bind(Button.CommandProperty, new Binding("WatchCommand"));
        watchButton.Bind(InputElement.IsEnabledProperty, new Binding("CanWatch"));

        var watchContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        watchButton.Content = watchContent;

        var playIcon = new PathIcon { Width = 12, Height = 12 };
        // If IconPlay is missing the icon stays empty, but the label still appears.
        if (Application.Current?.FindResource("IconPlay") is Geometry playData)
            playIcon.Data = playData;
        watchContent.Children.Add(playIcon);
        watchContent.Children.Add(new TextBlock { Text = "Watch together" });

        actions.Children.Add(watchButton);

        // Only the outer Plate is returned, so the inner controls are reachable through its Child.
        return card;
    }
}
