/*
 * Avalonia user-control code-behind whose constructor only loads the markup layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace RenroLor.Desktop.Views;

public partial class ClipsView : UserControl
{
    public ClipsView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
