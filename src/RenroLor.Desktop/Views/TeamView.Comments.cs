/*
 * Builds, in code rather than markup, the row control used to show each comment in a list, for
 * TeamView. CommentRowTemplate creates a fresh row per item, and every binding in it resolves
 * against that item's data context: its At, Name, Text, IsResolved, ResolveLabel and
 * ResolveCommand members. The row is a three-column grid holding a badge, a text stack and an
 * action button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class TeamView : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored, so the row does not depend on the item's type until its
    /// bindings resolve.
    /// </summary>
    public static readonly FuncDataTemplate<object> CommentRowTemplate = new((_, _) => BuildCommentRow());

    /// <summary>
    /// Binds Name and cuts overflow with a trailing ellipsis instead of wrapping.
    /// </summary>
    private static Control BuildTrimmedNameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    private static Control BuildCommentRow()
    {
        // Auto, star and Auto columns let the badge and button keep their natural width while the
        // details column takes whatever width is left.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            Margin = new Thickness(0, 0, 0, 10)
        };
        // The whole row's opacity follows IsResolved through the ResolvedOpacity converter.
        row.Bind(Visual.OpacityProperty, new Binding("IsResolved") { Converter = ResolvedOpacity });

        var badge = new Border
        {
            Classes = { "pill", "accent" },
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // The badge sets no column, so it stays in column 0.
        row.Children.Add(badge);

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("At"));
        badgeText.FontSize = 11;
        badgeText.FontWeight = FontWeight.Bold;
        // Tabular numerals give every digit the same width, so At values line up from row to row.
        badgeText.FontFeatures = new FontFeatureCollection
        {
            FontFeature.Parse("tnum")
        };

        var details = new StackPanel();
        row.Children.Add(details);
        Grid.SetColumn(details, 1);
        details.Spacing = 2;

        var author = new TextBlock();
        details.Children.Add(author);
        author.Bind(TextBlock.TextProperty, new Binding("Name"));
        author.FontWeight = FontWeight.SemiBold;
        author.FontSize = 13;

        var body = new TextBlock();
        details.Children.Add(body);
        body.Classes.Add("body");
        body.Bind(TextBlock.TextProperty, new Binding("Text"));
        // Wrapping works because the star column caps the body's width.
        body.TextWrapping = TextWrapping.Wrap;

        var action = new Button();
        row.Children.Add(action);
        Grid.SetColumn(action, 2);
        action.Classes.Add("secondary");
        action.Bind(ContentControl.ContentProperty, new Binding("ResolveLabel"));
        action.Bind(Button.CommandProperty, new Binding("ResolveCommand"));
        action.Padding = new Thickness(10, 3, 10, 3);
        action.VerticalAlignment = VerticalAlignment.Center;
        action.Margin = new Thickness(12, 0, 0, 0);

        return row;
    }
}
