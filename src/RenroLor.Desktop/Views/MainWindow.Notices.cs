/*
 * Builds notice-card controls in code for the main window. Every binding is left without a source,
 * so each card takes its values and commands from whatever notice object becomes its DataContext.
 * A Panel stacks a bordered plate over a small dismiss button. The plate holds a full-width open
 * button with an icon and three lines of text, and the dismiss button sits over the plate's
 * corner. BuildNoticeRow instead hands back a NoticeRow control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using System.Net.Http;
using System.Text.Json;

namespace RenroLor.Desktop.Views;

public partial class MainWindow : Window, IAppDialogs
{
    // Notice card: an accent-bordered plate whose body runs the notice's
    // command, with a separate dismiss button in the top-right corner.
    private Control BuildNoticeCard()
    {
        // A Panel lets the plate and the dismiss button overlap. Because the dismiss button is
        // added later, it is drawn above the plate. Because it is a sibling of the open button
        // rather than nested inside it, pressing it runs only DismissCommand.
        var root = new Panel { Margin = new Thickness(0, 0, 0, 10) };

        var plate = new Plate
        {
            Cut = 8,
            Padding = new Thickness(0),
        };
        plate.Classes.Add("popUp");
        plate.SetValue(Plate.BackgroundProperty, this.FindResource("OverlayBrush"));
        // The border colour follows AccentBrush through a resource observable, so it updates if
        // that resource changes. The background above is looked up only once.
        plate.Bind(Plate.BorderBrushProperty, plate.GetResourceObservable("AccentBrush"));
        root.Children.Add(plate);

        var openButton = new Button
        {
            Margin = new Thickness(0),
            Padding = new Thickness(12, 11, 38, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        openButton.Classes.Add("marker");
        // With no source given, OpenCommand is resolved on the card's DataContext.
        openButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        plate.Child = openButton;

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        openButton.Content = layout;

        var iconTile = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 12, 0),
        };
        iconTile.Classes.Add("tile");
        iconTile.Classes.Add("small");
        var icon = new PathIcon();
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        iconTile.Child = icon;
        layout.Children.Add(iconTile);

        var texts = new StackPanel { Spacing = 2 };
        Grid.SetColumn(texts, 1);
        layout.Children.Add(texts);

        var heading = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 1.2,
        };
        heading.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        heading.Bind(TextBlock.ForegroundProperty, heading.GetResourceObservable("AccentBrush"));
        texts.Children.Add(heading);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.SetValue(TextBlock.FontFamilyProperty, this.FindResource("DisplayFont"));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 14;
        title.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(title);

        var message = new TextBlock();
        message.Bind(TextBlock.TextProperty, new Binding("Text"));
        message.FontSize = 12;
        message.SetValue(TextBlock.ForegroundProperty, this.FindResource("TextSecondary"));
        message.TextWrapping = TextWrapping.Wrap;
        message.MaxLines = 3;
        message.TextTrimming = TextTrimming.CharacterEllipsis;
        // When HasText is false the message line is hidden, leaving only the heading and title.
        // Otherwise at most three lines show, and an ellipsis cuts off the rest.
        message.Bind(Visual.IsVisibleProperty, new Binding("HasText"));
        texts.Children.Add(message);

        var dismissButton = new Button
        {
            Width = 24,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0),
        };
        dismissButton.Classes.Add("icon");
        dismissButton.Bind(Button.CommandProperty, new Binding("DismissCommand"));
        ToolTip.SetTip(dismissButton, "Dismiss");
        var closeIcon = new PathIcon { Width = 9, Height = 9 };
        // The close glyph is a fixed resource rather than a binding, so every card shows the same
        // icon.
        closeIcon.SetValue(PathIcon.DataProperty, this.FindResource("IconClose"));
        dismissButton.Content = closeIcon;
        root.Children.Add(dismissButton);

        return root;
    }

    /// <summary>
    /// Each call returns a new NoticeRow, and nothing is cached or shared between rows.
    /// </summary>
    private Control BuildNoticeRow()
    {
        return new NoticeRow();
    }
}
