using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class FriendsView : UserControl
{
}
