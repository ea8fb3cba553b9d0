/*
 * Builds the summary card for the journal view in code: a two-column grid puts a 4-pixel accent
 * stripe beside a stack of four text blocks. Every visual is filled by bindings with no explicit
 * source, so they resolve against whatever DataContext the card inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Avalonia.Platform.Storage;

namespace RenroLor.Desktop.Views
{
    public partial class JournalView : UserControl
    {
        public JournalView()
        {
            BuildLayout();
        }

        // Summary card: accent stripe on the left, heading, large figure, description and caption on the right.
        private static Control BuildSummaryCard()
        {
            var accent = new Border
            {
                Width = 4
            };
            // With no DataContext providing Gradient, the stripe keeps no background and stays
            // invisible.
            accent.Bind(Border.BackgroundProperty, new Binding("Gradient"));

            var eyebrow = new TextBlock { Classes = { "eyebrow" } };
            eyebrow.Bind(TextBlock.TextProperty, new Binding("Label"));

            // This locally set size takes precedence over any size the stat style class sets.
            var value = new TextBlock { Classes = { "stat" }, FontSize = 34 };
            value.Bind(TextBlock.TextProperty, new Binding("Value"));

            var detail = new TextBlock { Classes = { "body" } };
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

            var caption = new TextBlock { Classes = { "caption" } };
            caption.Bind(TextBlock.TextProperty, new Binding("ValueText"));

            var content = new StackPanel
            {
                Margin = new Thickness(22, 20, 22, 20),
                Spacing = 5
            };
            // Column 1 is the star column, so the text gets all width left after the stripe's Auto
            // column.
            Grid.SetColumn(content, 1);
            content.Children.Add(eyebrow);
            content.Children.Add(value);
            content.Children.Add(detail);
            content.Children.Add(caption);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            // The accent has no column set, so it stays in column 0.
            grid.Children.Add(accent);
            grid.Children.Add(content);

            // Zero padding lets the stripe reach the card's edge, and the right and bottom margins
            // space neighbouring cards 18 apart.
            var card = new Plate
            {
                Classes = { "card" },
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 18, 18),
                Child = grid
            };
            return card;
        }
    }
}
