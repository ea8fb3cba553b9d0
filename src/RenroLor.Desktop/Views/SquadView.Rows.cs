using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class SquadView
{
    // A squadmate: avatar (lit while playing with you), name, owner pill, status, and what can be done.
    private Control CreateMemberRow()
    {
        // Avatar and actions size to their content, and the name and status column takes the width
        // left over. The 14 bottom margin spaces the rows, because the hosting ItemsControl adds
        // none.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 14) };

        var avatar = new Border { Margin = new Thickness(0, 0, 12, 0) };
        avatar.Classes.Add("avatar");
        // Adds the "together" class while PlayingWithYou is true. The avatar styles in BuildLayout
        // change the background and letter colour on that class.
        avatar.BindClass("together", new Binding("PlayingWithYou"), null!);
        avatar.Child = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            [!TextBlock.TextProperty] = new Binding("Initial"),
        };
        root.Children.Add(avatar);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 1);
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Name") });
        var ownerPill = new Border { Padding = new Thickness(6, 1), [!IsVisibleProperty] = new Binding("IsOwner") };
        ownerPill.Classes.Add("pill");
        ownerPill.Child = new TextBlock { Text = "OWNER", FontSize = 9, FontWeight = FontWeight.Bold };
        titleRow.Children.Add(ownerPill);
        info.Children.Add(titleRow);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center, [!IsVisibleProperty] = new Binding("IsOnline") };
        // Fill tracks the SuccessBrush resource through an observable. It resolves once the dot is
        // in the tree and follows later resource changes.
        dot[!Shape.FillProperty] = dot.GetResourceObservable("SuccessBrush").ToBinding();
        statusRow.Children.Add(dot);
        var status = new TextBlock { [!TextBlock.TextProperty] = new Binding("Status") };
        status.Classes.Add("caption");
        statusRow.Children.Add(status);
        var unlinked = new TextBlock { Text = "· unlinked", [!IsVisibleProperty] = new Binding("IsUnlinked") };
        unlinked.Classes.Add("caption");
        statusRow.Children.Add(unlinked);
        info.Children.Add(statusRow);
        root.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 2);
        // CanUnlink and CanLink are bound separately. The view does nothing to keep only one of
        // these two buttons showing.
        var unlink = new Button { Content = "Unlink", [!Button.CommandProperty] = new Binding("UnlinkCommand"), [!IsVisibleProperty] = new Binding("CanUnlink") };
        unlink.Classes.Add("secondary");
        ToolTip.SetTip(unlink, "Stop saving moments from each other's view, even in the same match");
        actions.Children.Add(unlink);
        var link = new Button { Content = "Link again", [!Button.CommandProperty] = new Binding("LinkCommand"), [!IsVisibleProperty] = new Binding("CanLink") };
        link.Classes.Add("secondary");
        actions.Children.Add(link);
        var remove = new Button { [!Button.CommandProperty] = new Binding("RemoveCommand"), [!IsVisibleProperty] = new Binding("CanRemove") };
        remove.Classes.Add("icon");
        remove.Classes.Add("danger");
        ToolTip.SetTip(remove, "Remove from the squad");
        // The geometry comes from the button's own resource lookup, so it resolves once the row is
        // attached.
        remove.Content = new PathIcon { Width = 10, Height = 10, [!PathIcon.DataProperty] = remove.GetResourceObservable("IconClose").ToBinding() };
        actions.Children.Add(remove);
        root.Children.Add(actions);
        return root;
    }

    // One view of a moment: whose it is and where it is; dim until it can be played.
    private static Control BuildChip()
    {
        var chip = new Border { Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 6, 6) };
        chip.Classes.Add("tag");
        // Ready true gives full opacity and false gives 0.5.
        chip.Bind(OpacityProperty, new Binding("Ready") { Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, double>(r => r ? 1 : 0.5) });
        var text = new TextBlock { FontSize = 11 };
        // A Name of "P2" with a State of "saved" renders as "P2 · saved".
        text.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Bindings = { new Binding("Name"), new Binding("State") },
            StringFormat = "{0} · {1}",
        });
        chip.Child = text;
        return chip;
    }
}
