/*
 * Declares the RecordsView control twice as partial: once with a constructor, and once with the
 * InitializeComponent method it calls. That method hands the control to Avalonia's XAML loader,
 * which builds the control's content from its markup.
 */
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
            // Runs with loadXaml left at true, so construction always loads the markup.
            InitializeComponent();
        }
    }
}
namespace RenroLor.Desktop.Views
{
    partial class RecordsView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// When loadXaml is false, AvaloniaXamlLoader.Load is skipped and the control keeps none of
        /// the content its markup declares.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
