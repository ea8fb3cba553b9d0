/*
 * Builds Avalonia control trees in code for the settings view's templates, with every value coming
 * from bindings to the DataContext the template host assigns. BuildOfferCard makes a bordered card
 * for one offer: its Label, PriceText, a list of Perks, and a button bound to ButtonText and
 * SubscribeCommand. Each perk string in that list gets its own row from BuildPerkRow. Build_9
 * builds the same tree as BuildPerkRow, and Build_10 returns an empty WrapPanel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class SettingsView : UserControl
{
    private partial class SettingsTemplates
    {
        /// <summary>
        /// Each call returns a new, independent card, and the caller must supply the offer object
        /// as DataContext.
        /// </summary>
        public static object BuildOfferCard(System.IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("inset");
            card.Classes.Add("offer");
            // A null source makes the binding read IsCurrent from the DataContext and toggle the
            // "current" class whenever that value changes.
            card.BindClass("current", new Binding("IsCurrent"), null);
            card.Padding = new Thickness(14, 12, 14, 12);
            card.Margin = new Thickness(0, 0, 6, 0);
            card.CornerRadius = new CornerRadius(2, 2, 2, 2);

            var dock = new DockPanel();
            card.Child = dock;

            var actionButton = new Button();
            // The button is added first and docked to the bottom so it reserves a strip there. The
            // body, added last, fills the rest because a DockPanel lets its last child fill by
            // default.
            dock.Children.Add(actionButton);
            DockPanel.SetDock(actionButton, Dock.Bottom);
            actionButton.BindClass("accent", new Binding("IsUltra"), null);
            // The negated binding means exactly one of "accent" or "secondary" is applied at any
            // time.
            actionButton.BindClass("secondary", new Binding("!IsUltra"), null);
            actionButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            actionButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            actionButton.Bind(ContentControl.ContentProperty, new Binding("ButtonText"));
            actionButton.Bind(Button.CommandProperty, new Binding("SubscribeCommand"));
            actionButton.Margin = new Thickness(0, 12, 0, 0);

            var body = new StackPanel();
            dock.Children.Add(body);
            body.Spacing = 4;

            var header = new Grid();
            body.Children.Add(header);
            // The star column gives the label all the leftover width, and the auto column is sized
            // to the price text. This keeps the price at the right edge.
            header.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            };

            var label = new TextBlock();
            header.Children.Add(label);
            label.Classes.Add("markLabel");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.FontSize = 13;

            var value = new TextBlock();
            header.Children.Add(value);
            Grid.SetColumn(value, 1);
            value.Classes.Add("mono");
            value.Bind(TextBlock.TextProperty, new Binding("PriceText"));
            value.FontSize = 12;
            value.FontWeight = FontWeight.Bold;

            var details = new ItemsControl();
            body.Children.Add(details);
            details.Bind(ItemsControl.ItemsSourceProperty, new Binding("Perks"));
            details.Margin = new Thickness(0, 4, 0, 0);
            // Both template arguments are ignored, so each perk string gets a new row and its text
            // comes only from the row's own binding.
            details.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)BuildPerkRow(serviceProvider));

            return card;
        }

        public static object BuildPerkRow(System.IServiceProvider serviceProvider)
        {
            var row = new Grid();
            row.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };
            row.Margin = new Thickness(0, 2, 0, 2);

            var bullet = new Border();
            row.Children.Add(bullet);
            bullet.Width = 5;
            bullet.Height = 5;
            // A resource observable re-resolves AccentBrush from the control's position in the
            // tree and updates the dot whenever the resource changes.
            bullet.Bind(Border.BackgroundProperty, bullet.GetResourceObservable("AccentBrush"));
            // With top alignment and a top margin, the dot stays beside the first line even when
            // the text wraps.
            bullet.VerticalAlignment = VerticalAlignment.Top;
            bullet.Margin = new Thickness(0, 6, 8, 0);

            var text = new TextBlock();
            row.Children.Add(text);
            Grid.SetColumn(text, 1);
            text.Classes.Add("caption");
            // A path-less binding targets the DataContext itself, which here is the perk string.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.TextWrapping = TextWrapping.Wrap;

            return row;
        }

        /// <summary>
        /// Returns a tree identical to BuildPerkRow's, so a change made in one is not picked up by
        /// the other.
        /// </summary>
        public static object Build_9(System.IServiceProvider serviceProvider)
        {
            var row = new Grid();
            row.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };
            row.Margin = new Thickness(0, 2, 0, 2);

            var bullet = new Border();
            row.Children.Add(bullet);
            bullet.Width = 5;
            bullet.Height = 5;
            bullet.Bind(Border.BackgroundProperty, bullet.GetResourceObservable("AccentBrush"));
            bullet.VerticalAlignment = VerticalAlignment.Top;
            bullet.Margin = new Thickness(0, 6, 8, 0);

            var text = new TextBlock();
            row.Children.Add(text);
            Grid.SetColumn(text, 1);
            text.Classes.Add("caption");
            text.Bind(TextBlock.TextProperty, new Binding());
            text.TextWrapping = TextWrapping.Wrap;

            return row;
        }

        /// <summary>
        /// Returns a new, empty WrapPanel on each call, with no bindings or settings of its own.
        /// </summary>
        public static object Build_10(System.IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }
    }
}
