/*
 * Builds the journal page in code and sets it as this view's content. BuildLayout calls AddStyles
 * first, then stacks a heading, game tabs, an empty-state card, totals, personal bests, two rows
 * of paired list cards and the run list inside a scroll viewer. Text, visibility and item lists
 * come from bindings to property paths on the DataContext, so the view model decides which
 * sections show. Small static helpers create a control, configure it and return it, which lets the
 * layout nest calls inline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace RenroLor.Desktop.Views;

public partial class JournalView : UserControl
{
    private void BuildLayout()
    {
        // Registers the win/loss caption colours and the outcome pill colours on this view before
        // any content is built.
        AddStyles();

        var heading = new StackPanel { Spacing = 4 };
        heading.Children.Add(new SectionMark { Index = "06", Label = "Field journal" });
        heading.Children.Add(Text("h1", "Journal"));
        // Text is left unset here because the summary comes from the binding; wrapping lets long
        // summaries break across lines.
        var summary = Bind(Text("caption"), TextBlock.TextProperty, "Summary");
        summary.TextWrapping = TextWrapping.Wrap;
        heading.Children.Add(summary);

        // Bind returns the same ItemsControl, so ItemsPanel can still be set on it afterwards. The
        // tabs show only while HasSeveralGames is true.
        var gameTabs = Bind(List("GameTabs", GameChipTemplate), IsVisibleProperty, "HasSeveralGames");
        gameTabs.ItemsPanel = GameChipsPanelTemplate;

        var emptyContent = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        emptyContent.Children.Add(new PathIcon
        {
            Data = Resource("IconJournal") as Geometry,
            Width = 34,
            Height = 34,
            Foreground = Resource("TextTertiary") as IBrush
        });
        var noRuns = Text("h2", "No runs yet");
        noRuns.HorizontalAlignment = HorizontalAlignment.Center;
        emptyContent.Children.Add(noRuns);
        var explanation = Text("caption", "In games built around runs, the journal keeps the story of each one: the map you picked, whether you went in, every enemy you destroyed, what you picked up and carried, and whether you made it out or what you lost. Your shortest and longest runs and extraction rate build up as you play.");
        explanation.TextWrapping = TextWrapping.Wrap;
        explanation.TextAlignment = TextAlignment.Center;
        explanation.MaxWidth = 520;
        emptyContent.Children.Add(explanation);
        // Shown only while HasNoJournal is true, and the sections below use HasJournal, so the
        // view model must keep those two flags opposite or both states appear at once.
        var empty = Bind(Card(new Thickness(28), emptyContent), IsVisibleProperty, "HasNoJournal");

        var totals = Bind(List("Totals", StatCardTemplate), IsVisibleProperty, "HasJournal");
        totals.Margin = new Thickness(0, 0, -16, 0);
        totals.ItemsPanel = StatGridPanelTemplate;

        // The template ignores its arguments and builds a fresh summary card for each item; the
        // ItemsControl gives each card its item as DataContext, so bindings inside the card read
        // that item.
        var bestsList = List("Bests", new FuncDataTemplate<object>((_, _) => BuildSummaryCard()));
        bestsList.Margin = new Thickness(0, 0, -18, -18);
        bestsList.ItemsPanel = SummaryGridPanelTemplate;
        var bests = Bind(new StackPanel { Spacing = 14 }, IsVisibleProperty, "HasJournal");
        bests.Children.Add(Text("eyebrow", "PERSONAL BESTS"));
        bests.Children.Add(bestsList);

        // The whole row hides unless HasJournal is true, and each card also shows its own empty
        // caption when its Has path is false.
        var placesAndEnemies = CardPair("HasJournal",
            ListCard(Text("eyebrow", "BY MAP"),
                "No maps seen yet. They're read as you pick them.",
                "HasMaps",
                List("Maps", CreatePlaceTemplate())),
            ListCard(Bind(Text("eyebrow"), TextBlock.TextProperty, "EnemiesTitle"),
                "Nothing destroyed yet.",
                "HasEnemies",
                List("Enemies", CreateEnemyTemplate())));

        // This row depends on HasItems rather than HasJournal, so a journal with no items hides
        // it.
        var foundAndLost = CardPair("HasItems",
            ListCard(Text("eyebrow", "FOUND MOST"),
                "Nothing picked up yet.",
                "HasMostFound",
                List("MostFound", CreateFoundItemTemplate())),
            ListCard(Text("eyebrow", "LOST MOST"),
                "Nothing lost yet. Keep it that way.",
                "HasMostLost",
                List("MostLost", CreateLostItemTemplate())));

        var runs = Bind(new StackPanel { Spacing = 14 }, IsVisibleProperty, "HasJournal");
        runs.Children.Add(Bind(Text("eyebrow"), TextBlock.TextProperty, "RunsTitle"));
        runs.Children.Add(List("Runs", CreateRunTemplate()));

        // Children are added in the order they appear on screen, from top to bottom.
        var page = new StackPanel { Margin = new Thickness(0, 0, 40, 40), Spacing = 22 };
        page.Children.Add(heading);
        page.Children.Add(gameTabs);
        page.Children.Add(empty);
        page.Children.Add(totals);
        page.Children.Add(bests);
        page.Children.Add(placesAndEnemies);
        page.Children.Add(foundAndLost);
        page.Children.Add(runs);

        Content = new ScrollViewer { Content = page };
    }

    private void AddStyles()
    {
        // The selector needs both classes, so a caption with only "win" keeps its normal colour.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption").Class("win"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("SuccessBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption").Class("loss"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("RecordBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("outcome").Class("good"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, Resource("SuccessBrush")) }
        });
        // A setter on the Border cannot recolour the TextBlocks inside it, so a separate
        // descendant selector targets the pill's text.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("outcome").Class("good").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("SuccessBrush")) }
        });
        // The "bad" pill also fills its background, and its border uses a fixed semi-transparent
        // colour instead of a resource.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("outcome").Class("bad"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("RecordSoftBrush")),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x80FF3D52))
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("outcome").Class("bad").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("RecordBrush")) }
        });
    }

    /// <summary>
    /// Returns null when there is no current Application or the key is not found; callers cast with
    /// "as", so a missing resource becomes a null value rather than an exception.
    /// </summary>
    private static object? Resource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// The binding path is resolved against the control's DataContext. The control comes back typed
    /// as T, so the call can wrap a constructor inline.
    /// </summary>
    private static T Bind<T>(T control, AvaloniaProperty property, string path) where T : AvaloniaObject
    {
        control.Bind(property, new Binding(path));
        return control;
    }

    /// <summary>
    /// A null text leaves Text unset, which is how callers that bind Text afterwards use it.
    /// </summary>
    private static TextBlock Text(string className, string? text = null)
    {
        var block = new TextBlock();
        block.Classes.Add(className);
        if (text != null)
            block.Text = text;
        return block;
    }

    private static ItemsControl List(string itemsPath, IDataTemplate template)
    {
        var list = new ItemsControl { ItemTemplate = template };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        return list;
    }

    private static Plate Card(Thickness padding, Control child)
    {
        var plate = new Plate { Padding = padding, Child = child };
        plate.Classes.Add("card");
        return plate;
    }

    /// <summary>
    /// The "!" prefix is Avalonia's binding negation, so "HasMaps" becomes "!HasMaps" and the
    /// caption shows exactly when the list is empty.
    /// </summary>
    private static Plate ListCard(TextBlock title, string emptyText, string hasItemsPath, ItemsControl list)
    {
        var content = new StackPanel { Spacing = 18 };
        content.Children.Add(title);
        content.Children.Add(Bind(Text("caption", emptyText), IsVisibleProperty, "!" + hasItemsPath));
        content.Children.Add(list);
        return Card(new Thickness(24, 22, 24, 22), content);
    }

    private static Grid CardPair(string visiblePath, Control left, Control right)
    {
        // Three columns: two equal star columns with a fixed 22-unit gap between them.
        var grid = Bind(new Grid { ColumnDefinitions = new ColumnDefinitions("*,22,*") }, IsVisibleProperty, visiblePath);
        grid.Children.Add(left);
        // The left card stays in the default column 0, and only the right one needs moving to
        // column 2.
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return grid;
    }
}
