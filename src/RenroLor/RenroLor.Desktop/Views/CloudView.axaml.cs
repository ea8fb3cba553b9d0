using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views
{
    public partial class CloudView : UserControl
    {
        public CloudView()
        {
            InitializeComponent();
            ClipList.ItemTemplate = new FuncDataTemplate<CloudClipRow>((_, _) => BuildCloudItem());
        }
    }
}
