using Avalonia.Controls;

namespace RenroLor.Desktop.Views;

/// <summary>
/// View for the Friends tab.
/// </summary>
public partial class FriendsView : UserControl
{
    public FriendsView()
    {
        InitializeComponent();
    }
}
