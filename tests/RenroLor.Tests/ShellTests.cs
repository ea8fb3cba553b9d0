/*
 * Drives the real main window on the headless platform with the real view models. One test selects
 * every rail entry and each page opened from a clip, pumping until the expected view appears in
 * the logical tree. The other test simulates the engine saving a clip and follows the notice
 * through several stages. It checks the pop-up that a hovering pointer keeps open, the drawer row
 * that opens it, and the notice history file. It then confirms that a new main view model loads
 * that history again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using RenroLor.Desktop.Views;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The start chain: the main window with the real view models, its pages, and its notices.</summary>
public class ShellTests
{
    [AvaloniaFact]
    public void Every_page_of_the_rail_opens_in_the_main_window()
    {
        TestSetup.FreshHome();
        using var main = new MainViewModel(false);
        var window = new MainWindow { DataContext = main };
        // The window is handed to the view model as its dialog host before it is shown.
        main.Dialogs = window;
        window.Show();

        var expected = new Dictionary<Page, Type>
        {
            [Page.Home] = typeof(HomeView), [Page.Clips] = typeof(ClipsView), [Page.Squad] = typeof(SquadView),
            [Page.Friends] = typeof(FriendsView), [Page.Records] = typeof(RecordsView), [Page.Journal] = typeof(JournalView),
            [Page.Games] = typeof(GamesView), [Page.Cloud] = typeof(CloudView), [Page.Team] = typeof(TeamView),
            [Page.Settings] = typeof(SettingsView),
        };
        // The rail must hold exactly the pages in the map, no more and no fewer.
        Assert.Equal(expected.Keys.Order(), main.Nav.Select(n => n.Page).Order());
        foreach (var nav in main.Nav.Reverse())
        {
            main.SelectedNav = nav;
            // Pages are built after selection, so the test pumps until a control of the expected
            // view type is in the tree.
            TestSetup.Pump(() => window.GetLogicalDescendants().Any(c => c.GetType() == expected[nav.Page]));
            Assert.Contains(window.GetLogicalDescendants(), c => c.GetType() == expected[nav.Page]);
        }

        // The pages opened from a clip.
        var path = TestSetup.MakeClip(Path.Combine(Path.GetTempPath(), "renrolor-tests", Guid.NewGuid().ToString("N"), "a.mp4"));
        // A clip item is built straight from a small file with no sidecar, so the player, editor
        // and studio can be opened without a library scan.
        var clip = new ClipItemViewModel(new ClipFile(path, "Overwatch", DateTime.Now, 1000, TimeSpan.FromSeconds(2), null), 0, main);
        foreach (var (open, view) in new (Action, Type)[]
                 {
                     (() => main.OpenPlayer(clip), typeof(PlayerView)), (() => main.OpenEditor(clip, main.Home), typeof(EditorView)),
                     (() => main.OpenStudio("The Finals", clip), typeof(StudioView)),
                 })
        {
            open();
            TestSetup.Pump(() => window.GetLogicalDescendants().Any(c => c.GetType() == view));
            Assert.Contains(window.GetLogicalDescendants(), c => c.GetType() == view);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void A_saved_clip_reaches_the_pop_up_the_drawer_and_the_notice_history()
    {
        TestSetup.FreshHome();
        var history = Path.Combine(AppPaths.DataDir, "notices.json");
        using (var main = new MainViewModel(true))
        {
            var window = new MainWindow { DataContext = main };
            window.Show();
            // A simulated ClipSaved event produces one unread notice in the history.
            main.SimulateEngine(EngineState.Running, new ClipSaved("/nowhere/Valorant_1.mp4", 30, 12.5));
            var notice = Assert.Single(main.Notifications.History);
            Assert.Equal("Clip saved", notice.Title);
            Assert.True(main.Notifications.HasUnread);
            // The pointer moving on the card keeps it past its own time.
            var stack = window.GetLogicalDescendants().OfType<ItemsControl>().Single(c => c.Name == "PopUpStack");
            TestSetup.Pump(() => stack.ContainerFromIndex(0) is { Bounds.Height: > 0 });
            var card = stack.ContainerFromIndex(0)!;
            // The card's own time is set to run out after 200 ms. The pointer then moves onto the
            // card's centre, and 1200 ms of pumping checks that the card is still shown.
            notice.Until = DateTime.UtcNow.AddMilliseconds(200);
            window.MouseMove(card.TranslatePoint(new Point(card.Bounds.Width / 2, card.Bounds.Height / 2), window)!.Value);
            TestSetup.Pump(() => false, 1200);
            Assert.Contains(notice, main.Notifications.PopUps);
            // The pop-up card says what was saved; the drawer's row opens it.
            main.Notifications.IsOpen = true;
            TestSetup.Pump(() => window.GetLogicalDescendants().OfType<NoticeRow>().Any());
            // The notice text must be visible in a TextBlock outside any NoticeRow, which is the
            // pop-up card, and the drawer's single row must use the notice's own open command.
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), b => b.Text == notice.Text && b.IsVisible && b.FindLogicalAncestorOfType<NoticeRow>() == null);
            Assert.Same(notice.OpenCommand, window.GetLogicalDescendants().OfType<NoticeRow>().Single().Command);
            // The history file is written asynchronously, so the test waits for it before the
            // window closes.
            TestSetup.Pump(() => File.Exists(history));
            window.Close();
        }
        Assert.True(File.Exists(history));

        using var again = new MainViewModel(true);
        // A new main view model reads the saved history back and gets the same single notice.
        Assert.Equal("Clip saved", Assert.Single(again.Notifications.History).Title);
    }
}
