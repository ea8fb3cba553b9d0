/*
 * Avalonia user control whose constructor only loads its markup-defined content through
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
