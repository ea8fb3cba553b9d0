/*
 * Sets up the Friends tab so each FriendRow in its list is drawn by
 * FriendTemplates.BuildFriendRow.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

/// <summary>
/// View for the Friends tab.
/// </summary>
public partial class FriendsView : UserControl
{
    public FriendsView()
    {
        // Must run before the template assignment, which uses FriendList.
        InitializeComponent();
        // Both lambda arguments are ignored, so every row gets a new control of the same shape.
        FriendList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ViewModels.FriendRow>((_, _) => FriendTemplates.BuildFriendRow());
    }
}
