/*
 * Builds in code the item templates for the journal's lists: place rows, count rows for enemies
 * and found and lost items, and full run cards. Each template creates fresh controls for every
 * item and binds them by property name to whatever object it is given. The paths used here (Name,
 * Count, Bar, HasFound and so on) must therefore match the item's properties, and a path that does
 * not match is not caught at compile time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class JournalView
{
    // A map: its badge, name and runs, and how often you got out of it.
    private static IDataTemplate CreatePlaceTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        // Three columns: the badge and the rate take their own width, and the name column takes
        // what is left, which pushes the rate to the right edge.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 12) };
        // The item supplies the badge's brush through Gradient and its letters through Initials,
        // so each place can have its own colours.
        var badge = new Border { Width = 34, Height = 34, Margin = new Thickness(0, 0, 12, 0), [!Border.BackgroundProperty] = new Binding("Gradient") };
        badge.Child = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            [!TextBlock.TextProperty] = new Binding("Initials"),
        };
        row.Children.Add(badge);
        // Name and caption stack in the middle column; the rate and its caption go in column 2,
        // right-aligned.
        row.Children.Add(Stacked(1, Bind(Text("body"), TextBlock.TextProperty, "Name"), Bind(Text("caption"), TextBlock.TextProperty, "Caption")));
        var rate = Stacked(2, Bind(Text("stat"), TextBlock.TextProperty, "Rate"), Bind(Text("caption"), TextBlock.TextProperty, "RateCaption"));
        rate.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(rate);
        return row;
    });

    /// <summary>
    /// The enemy, found and lost templates differ only in the bar's brush and whether an extra
    /// caption comes before the count; only enemies show Xp.
    /// </summary>
    private static IDataTemplate CreateEnemyTemplate() => CountRow("AccentBrush", "Xp");

    private static IDataTemplate CreateFoundItemTemplate() => CountRow("SuccessBrush", null);

    private static IDataTemplate CreateLostItemTemplate() => CountRow("RecordBrush", null);

    // A name with its count, and a bar as long as its share of the most.
    private static IDataTemplate CountRow(string barBrush, string? extraPath) => new FuncDataTemplate<object>((_, _) =>
    {
        // Row 0 holds the name and the count, and row 1 holds the bar, which spans both columns
        // under them.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(0, 0, 0, 10) };
        row.Children.Add(Bind(Text("body"), TextBlock.TextProperty, "Name"));
        var count = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // With no extraPath the count stands alone; extraPath is captured once per template, so
        // every row built from it looks the same.
        if (extraPath != null) count.Children.Add(Bind(Text("caption"), TextBlock.TextProperty, extraPath));
        count.Children.Add(Bind(Text("mono"), TextBlock.TextProperty, "Count"));
        Grid.SetColumn(count, 1);
        row.Children.Add(count);
        // The bar runs from 0 to 1, so the item's Bar must be a fraction; for example, a count of
        // 5 where the largest is 20 means Bar 0.25 and a quarter-filled bar.
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 3, MinHeight = 3, Margin = new Thickness(0, 4, 0, 0), Foreground = Resource(barBrush) as IBrush };
        bar.Bind(RangeBase.ValueProperty, new Binding("Bar"));
        Grid.SetRow(bar, 1);
        Grid.SetColumnSpan(bar, 2);
        row.Children.Add(bar);
        return row;
    });

    // One run: where and when, how it ended, its story, what was destroyed, found, lost and brought home.
    private static IDataTemplate CreateRunTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var body = new StackPanel { Spacing = 8 };

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The subtitle line is hidden unless HasSubtitle is true, so an empty subtitle leaves no
        // gap under the title.
        head.Children.Add(Stacked(0,
            Bind(Text("h2"), TextBlock.TextProperty, "Title"),
            Bind(Bind(Text("caption"), TextBlock.TextProperty, "Subtitle"), IsVisibleProperty, "HasSubtitle")));
        var outcome = new Border { Padding = new Thickness(8, 2), VerticalAlignment = VerticalAlignment.Top };
        outcome.Classes.AddRange(["pill", "outcome"]);
        // The pill gets the "good" or "bad" class from IsGood and IsBad; when both are false it
        // keeps only the plain pill and outcome styling.
        outcome.BindClass("good", new Binding("IsGood"), null!);
        outcome.BindClass("bad", new Binding("IsBad"), null!);
        outcome.Child = Bind(new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold }, TextBlock.TextProperty, "Outcome");
        Grid.SetColumn(outcome, 1);
        head.Children.Add(outcome);
        body.Children.Add(head);

        var when = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        when.Children.Add(Bind(Text("caption"), TextBlock.TextProperty, "When"));
        when.Children.Add(Bind(Bind(Text("caption"), TextBlock.TextProperty, "Length"), IsVisibleProperty, "HasLength"));
        body.Children.Add(when);

        var story = Bind(Text("body"), TextBlock.TextProperty, "Story");
        story.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(story);

        // The enemy chips use the pill template and panel and appear only when HasEnemies is true.
        var enemies = Bind(List("EnemyChips", CreatePillTemplate()), IsVisibleProperty, "HasEnemies");
        enemies.ItemsPanel = CreatePillPanelTemplate();
        body.Children.Add(enemies);
        // Builds three labelled sections; each one's visibility path is "Has" plus its text path,
        // so the item needs HasFound, HasLost and HasBroughtHome besides Found, Lost and
        // BroughtHome.
        foreach (var (label, path) in new[] { ("Found", "Found"), ("Lost", "Lost"), ("Brought home", "BroughtHome") })
        {
            var line = Bind(Text("caption"), TextBlock.TextProperty, path);
            line.TextWrapping = TextWrapping.Wrap;
            var row = Bind(new StackPanel { Spacing = 2 }, IsVisibleProperty, "Has" + path);
            row.Children.Add(Text("eyebrow", label.ToUpperInvariant()));
            row.Children.Add(line);
            body.Children.Add(row);
        }

        // Player kills the engine saw, with + and − for the ones it missed.
        var kills = Bind(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }, IsVisibleProperty, "Entered");
        kills.Children.Add(Bind(Text("caption"), TextBlock.TextProperty, "PlayerKillsLabel"));
        // The − and + buttons take their commands from the item, so whether they are enabled, and
        // what they change, is decided there.
        var minus = Bind(new Button { Content = "−", Padding = new Thickness(8, 0) }, Button.CommandProperty, "RemoveKillCommand");
        minus.Classes.Add("secondary");
        var plus = Bind(new Button { Content = "+", Padding = new Thickness(8, 0) }, Button.CommandProperty, "AddKillCommand");
        plus.Classes.Add("secondary");
        kills.Children.Add(minus);
        kills.Children.Add(Bind(Bind(Text("mono"), TextBlock.TextProperty, "PlayerKills"), ToolTip.TipProperty, "PlayerKillsTip"));
        kills.Children.Add(plus);
        // The clips button sits at the right of the footer and is shown only when HasClips is
        // true; its text is bound separately to ClipsLabel.
        var clips = Bind(Bind(new Button { HorizontalAlignment = HorizontalAlignment.Right }, Button.CommandProperty, "WatchClipsCommand"), IsVisibleProperty, "HasClips");
        clips.Bind(ContentControl.ContentProperty, new Binding("ClipsLabel"));
        clips.Classes.Add("secondary");
        var foot = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        foot.Children.Add(kills);
        Grid.SetColumn(clips, 1);
        foot.Children.Add(clips);
        body.Children.Add(foot);

        var card = Card(new Thickness(22, 18), body);
        card.Margin = new Thickness(0, 0, 0, 12);
        // A run with IsRecord gets the "lead" class, which lets styles single out the card.
        card.BindClass("lead", new Binding("IsRecord"), null!);
        return card;
    });

    /// <summary>
    /// Puts the children in a vertical panel, centred vertically, and assigns it to the given grid
    /// column; the caller still has to add it to the grid.
    /// </summary>
    private static StackPanel Stacked(int column, params Control[] children)
    {
        var panel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.AddRange(children);
        Grid.SetColumn(panel, column);
        return panel;
    }
}
