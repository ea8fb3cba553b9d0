/*
 * Avalonia user control code-behind; its layout comes from the paired AXAML markup.
 */
using Avalonia.Controls;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views
{
    public partial class ClipKeybindsEditor : UserControl
    {
        public ClipKeybindsEditor()
        {
            // Builds the control's children from the AXAML markup.
            InitializeComponent();
        }
    }
}
