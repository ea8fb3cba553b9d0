/*
 * Builds the two templates that show items as wrapping tags: a panel template that flows items
 * left to right onto new rows, and an item template that puts each item's text in a padded,
 * "pill"-classed border.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Views
{
    public partial class JournalView : UserControl
    {
        private static FuncTemplate<Panel?> CreatePillPanelTemplate()
        {
            return new FuncTemplate<Panel?>(() => new WrapPanel());
        }

        private static FuncDataTemplate<object> CreatePillTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                // Margin only on the right and bottom spaces neighbouring pills and wrapped rows
                // without indenting the first pill.
                var border = new Border
                {
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 0, 8, 8)
                };
                border.Classes.Add("pill");

                var text = new TextBlock
                {
                    FontSize = 12
                };
                // A path-less binding binds to the data context, which is the item itself, so the
                // item is shown as its string form.
                text.Bind(TextBlock.TextProperty, new Binding());

                border.Child = text;
                return border;
            });
        }
    }
}
