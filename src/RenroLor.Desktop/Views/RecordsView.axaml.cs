#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Metadata;
using RenroLor.Desktop.ViewModels;
using Avalonia.Media;
#pragma warning restore CS0105
#pragma warning disable 1591
namespace RenroLor.Desktop.Views
{
    public partial class RecordsView : global::Avalonia.Controls.UserControl
    {
        public RecordsView()
        {
            // Uses the default loadXaml of true, so the markup's content exists before
            // construction finishes.
            InitializeComponent();
        }
    }
}
