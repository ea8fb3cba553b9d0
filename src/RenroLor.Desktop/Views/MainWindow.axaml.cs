using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.VisualTree;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class MainWindow : Window, IAppDialogs
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
