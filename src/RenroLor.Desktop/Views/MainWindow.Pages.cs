/*
 * Builds the main window's page views and the visual for one navigation entry. Each page factory
 * returns a new view instance, so repeated calls never share a view. CreateNavItem assembles a
 * two-column grid in code: a thin bar, then an index, icon and title. These are bound to the data
 * context's Index, Icon and Title properties, and the title's colour is taken from the enclosing
 * ListBoxItem.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class MainWindow : Window, IAppDialogs
{
    private Control CreateHomeView() => new HomeView();

    private Control CreateClipsView() => new ClipsView();

    private Control CreateGamesView() => new GamesView();

    private Control CreateRecordsView() => new RecordsView();

    private Control CreateJournalView() => new JournalView();

    private Control CreateSettingsView() => new SettingsView();

    private Control CreatePlayerView() => new PlayerView();

    private Control CreateEditorView() => new EditorView();

    private Control CreateStudioView() => new StudioView();

    private Control CreateSquadView() => new SquadView();

    private Control CreateSquadPlayerView() => new SquadPlayerView();

    private Control CreateCloudView() => new CloudView();

    private Control CreateTeamView() => new TeamView();

    private Control CreateFriendsView() => new FriendsView();

    private Control CreateNavItem()
    {
        // "3,*" gives a fixed 3-pixel first column and gives the rest of the width to the second
        // column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3,*"),
            Height = 62
        };

        // No column is set, so the bar stays in column 0, the 3-pixel strip.
        var bar = new Border();
        bar.Classes.Add("navBar");
        grid.Children.Add(bar);

        var index = new TextBlock
        {
            Margin = new Thickness(6, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The index and the stack share column 1 and overlap. The index is pinned top-left while
        // the stack is centred.
        Grid.SetColumn(index, 1);
        index.Classes.Add("navIndex");
        // These bindings have no explicit source, so they resolve against the DataContext of each
        // item.
        index.Bind(TextBlock.TextProperty, new Binding("Index"));
        grid.Children.Add(index);

        var stack = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0)
        };
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var icon = new PathIcon
        {
            Width = 21,
            Height = 21
        };
        icon.Classes.Add("navIcon");
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        stack.Children.Add(icon);

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        // If the resource is missing or is not a FontFamily, the label keeps its inherited font.
        if (this.TryFindResource("DisplayFont", out var font) && font is FontFamily family)
            label.FontFamily = family;
        label.FontSize = 11;
        label.FontWeight = FontWeight.SemiBold;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // The colour comes from the nearest ListBoxItem ancestor, so the title matches the item
        // hosting it. Without such an ancestor, the binding finds no source.
        label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBoxItem)
            }
        });
        stack.Children.Add(label);

        return grid;
    }
}
