/*
 * Builds two templates for showing items as chips: a panel template that lays them out in a
 * WrapPanel, and a data template that turns each item into a ToggleButton with the "chip" style
 * class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace RenroLor.Desktop.Views
{
    public partial class SquadView : UserControl
    {
        private static FuncTemplate<Panel?> CreateChipPanelTemplate()
        {
            return new FuncTemplate<Panel?>(() => new WrapPanel());
        }

        private static FuncDataTemplate<object> CreateChipTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var chip = new ToggleButton
                {
                    Margin = new Thickness(0, 0, 8, 8)
                };
                chip.Classes.Add("chip");
                // These paths resolve against the chip's data context, so the item argument passed
                // to the lambda is not used.
                chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
                chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn"));
                return chip;
            });
        }
    }
}
