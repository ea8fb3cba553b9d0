using Avalonia.Controls;

namespace RenroLor.Desktop.Views;

/// <summary>Editor for one brand profile: name, logo, text, captions, intro and outro.</summary>
public partial class BrandEditor : UserControl
{
    /// <summary>
    /// Loads the paired XAML layout; named controls stay unset until it runs.
    /// </summary>
    public BrandEditor() => InitializeComponent();
}
