/*
 * Builds item templates for the studio view in code. Each static builder returns a new control
 * tree whose bindings resolve against whatever item becomes its DataContext. The feature row shows
 * either a status text or an "Off" marker, switched by one IsBlocked flag. The note line binds to
 * the item itself. The title row reads Name and Description, and the last builder returns an empty
 * wrapping panel. No builder reads the provider argument, and brushes come from resource keys so
 * they track resource changes.
 */
#pragma warning disable 1591

#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

partial class StudioView : global::Avalonia.Controls.UserControl
{
    partial class StudioTemplates
    {
        // Feature row: accent bar, title and caption, status or "Off" marker.
        public static object? Build_1(global::System.IServiceProvider? provider)
        {
            // With Auto,*,Auto columns, the bar and status panel keep their natural width and the
            // text stack gets the rest, so long titles are trimmed with an ellipsis instead of
            // pushing the status out of view.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };

            var accentBar = new Border();
            // The bar is never given a column, so it stays in the default column 0.
            grid.Children.Add(accentBar);
            accentBar.Width = 3.0;
            accentBar.Height = 30.0;
            accentBar.CornerRadius = new CornerRadius(0.0, 0.0, 0.0, 0.0);
            accentBar.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
            accentBar.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);

            var textStack = new StackPanel();
            grid.Children.Add(textStack);
            Grid.SetColumn(textStack, 1);
            textStack.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            textStack.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.FontSize = 13.0;
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var caption = new TextBlock();
            textStack.Children.Add(caption);
            caption.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            caption.Classes.Add("caption");
            caption.TextTrimming = TextTrimming.CharacterEllipsis;

            var statusPanel = new Panel();
            grid.Children.Add(statusPanel);
            Grid.SetColumn(statusPanel, 2);
            statusPanel.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
            statusPanel.VerticalAlignment = VerticalAlignment.Center;

            var status = new TextBlock();
            statusPanel.Children.Add(status);
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.FontSize = 11.0;
            // Foreground comes from a resource observable rather than a fixed brush, so it updates
            // if the TextTertiary resource changes.
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("TextTertiary"));
            status.FontWeight = FontWeight.Bold;
            // The status text and the "Off" label share one Panel cell and bind to opposite values
            // of IsBlocked, so only one shows. For example, IsBlocked true hides the status and
            // shows "Off".
            status.Bind(Visual.IsVisibleProperty, new Binding("!IsBlocked"));

            var offLabel = new TextBlock();
            statusPanel.Children.Add(offLabel);
            offLabel.Text = "Off";
            offLabel.FontSize = 11.0;
            offLabel.FontWeight = FontWeight.Bold;
            offLabel.Bind(TextBlock.ForegroundProperty, offLabel.GetResourceObservable("WarnBrush"));
            offLabel.Bind(Visual.IsVisibleProperty, new Binding("IsBlocked"));
            ToolTip.SetTip(offLabel, "It can't run yet: see How it works");

            return grid;
        }

        // Bulleted note line bound to the item itself.
        public static object? Build_2(global::System.IServiceProvider? provider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("12,*")
            };
            // The bottom margin spaces consecutive notes when several rows are stacked.
            grid.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);

            var bullet = new Ellipse();
            grid.Children.Add(bullet);
            bullet.Width = 4.0;
            bullet.Height = 4.0;
            bullet.Bind(Shape.FillProperty, bullet.GetResourceObservable("TextTertiary"));
            // Top alignment with a small top margin keeps the dot beside the first line when the
            // text wraps, instead of centring it over the whole block.
            bullet.VerticalAlignment = VerticalAlignment.Top;
            bullet.Margin = new Thickness(0.0, 7.0, 0.0, 0.0);

            var text = new TextBlock();
            grid.Children.Add(text);
            Grid.SetColumn(text, 1);
            // A path-less Binding targets the DataContext itself, so each note item is shown
            // directly, such as a plain string.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.TextWrapping = TextWrapping.Wrap;
            text.FontSize = 12.0;
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));

            return grid;
        }

        // Title with caption below.
        public static object? Build_3(global::System.IServiceProvider? provider)
        {
            var stack = new StackPanel();

            var title = new TextBlock();
            stack.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var caption = new TextBlock();
            stack.Children.Add(caption);
            caption.Classes.Add("caption");
            // A locally set FontSize takes precedence over any size the caption style class
            // applies.
            caption.FontSize = 11.0;
            caption.Bind(TextBlock.TextProperty, new Binding("Description"));
            caption.TextTrimming = TextTrimming.CharacterEllipsis;

            return stack;
        }

        /// <summary>
        /// Each call creates a new empty WrapPanel, so no panel instance is shared between hosts.
        /// </summary>
        public static object? Build_4(global::System.IServiceProvider? provider)
        {
            var panel = new WrapPanel();
            return panel;
        }
    }
}
