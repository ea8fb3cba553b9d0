/*
 * Builds the team page in Avalonia by loading its XAML markup and exposing two code-built item
 * templates through static fields, which markup or code can reference. Each template builds a
 * fresh control tree whenever it is applied. Each shown value is bound by property name to the
 * item's data context, so the row controls keep no state of their own. A tunnelling key handler on
 * the page closes the member-select dropdown on Escape before child controls see the key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

/// <summary>
/// The team workflow page. A member roster row shows the member's badge, name and caption,
/// and, for those who may manage the team, a role picker and a remove button. Selectable
/// entries show a name and caption and mark the active one.
/// </summary>
public partial class TeamView : UserControl
{
    /// <summary>
    /// A member roster row: initials badge, name and caption, role picker and remove button.
    /// </summary>
    public static readonly FuncDataTemplate<object> MemberRowTemplate = new((_, _) => BuildMemberRow());

    /// <summary>
    /// A selectable entry: a marker button whose <c>active</c> class follows the item.
    /// </summary>
    public static readonly FuncDataTemplate<object> EntryTemplate = new((_, _) => BuildEntry());

    public TeamView()
    {
        InitializeComponent();
        // Tunnel routing lets the page see KeyDown on the way down, before the focused control,
        // possibly the open combo itself, can handle Escape and stop a bubbling handler from ever
        // running.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Escape closes the member-select dropdown, mirroring the ComboBoxes' own behaviour
    /// elsewhere in the app — marked handled so nothing else reacts to the key.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // The combo is looked up by name on each Escape press; if no control with that name
            // exists, the lookup yields null and the key passes through untouched.
            var combo = this.FindControl<ComboBox>("MemberSelectCombo");
            if (combo is not null && combo.IsDropDownOpen)
            {
                combo.IsDropDownOpen = false;
                // Handled is set only when a dropdown was actually closed, so Escape with the
                // dropdown already shut still reaches other handlers.
                e.Handled = true;
            }
        }
    }

    private static Control BuildMemberRow()
    {
        // The badge, role and remove columns size to their content, while the text column takes
        // the remaining width, so long names are trimmed with an ellipsis rather than pushing the
        // buttons out.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 10),
        };

        // The badge sets no column, so it stays in column 0.
        var badge = new Border
        {
            Classes = { "tile", "small" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Initials"),
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        row.Children.Add(badge);

        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    [!TextBlock.TextProperty] = new Binding("Detail"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            },
        };
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // The picker offers TeamViewModel.InviteRoles and has its selection bound to the item's
        // Role. When CanChange is false, both this picker and the remove button are hidden, their
        // Auto columns collapse, and the text column gains their width.
        var role = new ComboBox
        {
            Width = 110,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("CanChange"),
            ItemsSource = TeamViewModel.InviteRoles,
            [!ComboBox.SelectedItemProperty] = new Binding("Role"),
        };
        Grid.SetColumn(role, 2);
        row.Children.Add(role);

        var remove = new Button
        {
            Classes = { "icon", "danger" },
            Width = 30,
            Height = 30,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("RemoveCommand"),
            [!Visual.IsVisibleProperty] = new Binding("CanChange"),
        };
        Grid.SetColumn(remove, 3);
        ToolTip.SetTip(remove, "Take them out of the team");
        var icon = new PathIcon();
        // Binding to the resource observable fills in the IconClose geometry once the icon can
        // resolve resources, and keeps it in step if that resource changes later.
        icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("IconClose"));
        icon.Width = 10;
        icon.Height = 10;
        remove.Content = icon;
        row.Children.Add(remove);

        return row;
    }

    private static Control BuildEntry()
    {
        var entry = new Button
        {
            Classes = { "marker" },
            [!Button.CommandProperty] = new Binding("SelectCommand"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Name"),
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 13,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("Detail"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                },
            },
        };
        // The active class is present while IsSelected is true and removed otherwise, so styles
        // can highlight the selected entry.
        entry.BindClass("active", new Binding("IsSelected"), null!);
        return entry;
    }

    /// <summary>
    /// This must run before any named control from the markup, such as MemberSelectCombo, can be
    /// found.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

}
