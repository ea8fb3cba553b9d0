using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace RenroLor.Desktop.Views
{
    public partial class CloudView : UserControl
    {
        public CloudView()
        {
            InitializeComponent();
        }
    }
}
