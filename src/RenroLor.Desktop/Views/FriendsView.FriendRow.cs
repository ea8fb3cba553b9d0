/*
 * Builds the visual tree for one friend entry in code. The entry is a four-column grid: an avatar,
 * a stack with the name and status lines, a join button and a remove icon button, with a
 * right-click context menu on the whole row. Every binding is a bare property path on FriendRow
 * with no source, so each control reads from the data context it inherits from the row. The menu
 * and the buttons share the same join and remove commands. CreateIcon supplies the icons for both
 * through resource lookup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class FriendsView : UserControl
{
    private partial class FriendTemplates
    {
        /// <summary>
        /// Each call returns a fresh, unshared tree, so it can back a data template that builds one
        /// row per item.
        /// </summary>
        public static Control BuildFriendRow()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                Margin = new Thickness(0d, 0d, 0d, 14d),
                Background = new ImmutableSolidColorBrush(16777215u),
            };
            ToolTip.SetTip(row, "Right-click for more");

            var contextMenu = new ContextMenu();
            // The menu is attached to the row, so its items bind against the same FriendRow as the
            // rest of the row.
            row.ContextMenu = contextMenu;

            var joinItem = new MenuItem { Header = "Join their squad" };
            joinItem.Bind(MenuItem.CommandProperty, new Binding(nameof(FriendRow.JoinCommand)));
            joinItem.Bind(InputElement.IsEnabledProperty, new Binding(nameof(FriendRow.CanJoin)));
            joinItem.Icon = CreateIcon("IconFriends", 13d);
            contextMenu.Items.Add(joinItem);

            var copyItem = new MenuItem { Header = "Copy username" };
            copyItem.Bind(MenuItem.CommandProperty, new Binding(nameof(FriendRow.CopyUsernameCommand)));
            copyItem.Icon = CreateIcon("IconCopy", 13d);
            contextMenu.Items.Add(copyItem);

            contextMenu.Items.Add(new Separator());

            var removeItem = new MenuItem { Header = "Remove friend" };
            removeItem.Bind(MenuItem.CommandProperty, new Binding(nameof(FriendRow.RemoveCommand)));
            removeItem.Icon = CreateIcon("IconClose", 13d);
            contextMenu.Items.Add(removeItem);

            var avatar = new Border();
            // The avatar gets no Grid.SetColumn call, so it sits in column 0 by default, the first
            // Auto column.
            row.Children.Add(avatar);
            avatar.Classes.Add("avatar");
            avatar.BindClass("online", new Binding(nameof(FriendRow.Online)), null);
            avatar.Margin = new Thickness(0d, 0d, 12d, 0d);
            var initial = new TextBlock();
            avatar.Child = initial;
            initial.Bind(TextBlock.TextProperty, new Binding(nameof(FriendRow.Initial)));

            var info = new StackPanel();
            row.Children.Add(info);
            Grid.SetColumn(info, 1);
            info.VerticalAlignment = VerticalAlignment.Center;
            info.Spacing = 1d;

            var nameLine = new StackPanel();
            info.Children.Add(nameLine);
            nameLine.Orientation = Orientation.Horizontal;
            nameLine.Spacing = 8d;

            var displayLabel = new TextBlock();
            nameLine.Children.Add(displayLabel);
            displayLabel.Bind(TextBlock.TextProperty, new Binding(nameof(FriendRow.DisplayName)));
            displayLabel.FontWeight = FontWeight.SemiBold;
            displayLabel.TextTrimming = TextTrimming.CharacterEllipsis;

            var username = new TextBlock();
            nameLine.Children.Add(username);
            username.Classes.Add("caption");
            username.Bind(TextBlock.TextProperty, new Binding(nameof(FriendRow.SecondaryName)));
            username.VerticalAlignment = VerticalAlignment.Center;
            username.TextTrimming = TextTrimming.CharacterEllipsis;

            var statusLine = new StackPanel();
            info.Children.Add(statusLine);
            statusLine.Orientation = Orientation.Horizontal;
            statusLine.Spacing = 6d;

            var dot = new Ellipse();
            statusLine.Children.Add(dot);
            dot.Classes.Add("dot");
            dot.BindClass("online", new Binding(nameof(FriendRow.Online)), null);

            var subtitle = new TextBlock();
            statusLine.Children.Add(subtitle);
            subtitle.Classes.Add("caption");
            subtitle.Bind(TextBlock.TextProperty, new Binding(nameof(FriendRow.StatusText)));
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;

            var joinButton = new Button();
            row.Children.Add(joinButton);
            Grid.SetColumn(joinButton, 2);
            joinButton.Classes.Add("accent");
            joinButton.Content = "Join squad";
            joinButton.Bind(Button.CommandProperty, new Binding(nameof(FriendRow.JoinCommand)));
            // A hidden control takes no layout space, margin included, so the Auto column
            // collapses to zero width and the remove button moves up next to the info column.
            joinButton.Bind(Visual.IsVisibleProperty, new Binding(nameof(FriendRow.CanJoin)));
            joinButton.VerticalAlignment = VerticalAlignment.Center;
            joinButton.Margin = new Thickness(0d, 0d, 8d, 0d);

            var removeButton = new Button();
            row.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 3);
            removeButton.Classes.Add("icon");
            removeButton.Bind(Button.CommandProperty, new Binding(nameof(FriendRow.RemoveCommand)));
            ToolTip.SetTip(removeButton, "Remove friend");
            removeButton.VerticalAlignment = VerticalAlignment.Center;
            // Passing null keeps the icon's styled or default size, whereas the context-menu icons
            // are fixed at 13 by 13.
            removeButton.Content = CreateIcon("IconClose", null);

            return row;
        }

        /// <summary>
        /// Creates a PathIcon whose geometry comes from the resource named by resourceKey,
        /// optionally forcing a square size.
        /// </summary>
        private static PathIcon CreateIcon(string resourceKey, double? size)
        {
            var icon = new PathIcon();
            // The observable resolves the key from the icon's place in the visual tree, so the
            // geometry is filled in once the icon is attached and follows later changes to that
            // resource.
            icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable(resourceKey));
            // With no size given, the width and height are left unset so styles can decide them.
            if (size.HasValue)
            {
                icon.Width = size.Value;
                icon.Height = size.Value;
            }
            return icon;
        }
    }
}
