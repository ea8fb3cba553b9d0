/*
 * A card control that adds a styleable ThumbnailHeight value and loads its markup when
 * constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views
{
    public partial class ClipCard : UserControl
    {
        /// <summary>
        /// Registered as a styled property so styles and bindings can set it; unset instances read
        /// 140.
        /// </summary>
        public static readonly StyledProperty<double> ThumbnailHeightProperty =
            AvaloniaProperty.Register<ClipCard, double>(nameof(ThumbnailHeight), 140);

        public double ThumbnailHeight { get => GetValue(ThumbnailHeightProperty); set => SetValue(ThumbnailHeightProperty, value); }

        public ClipCard()
        {
            InitializeComponent();
        }
    }
}
