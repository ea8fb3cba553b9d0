/*
 * Builds, entirely in code, the card that the view's data template shows for each shared link. The
 * template ignores its item and scope arguments, so every text, command and visibility reaches the
 * card through bindings to the link's view model, which becomes the card's DataContext. A left
 * column holds the title and detail text, and a right column holds the action buttons. Some of
 * those buttons are shown or hidden by flags on the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RenroLor.Desktop;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views
{
    public partial class TeamView : UserControl
    {

        // Card shown for each shared link.
        public IDataTemplate LinkCardTemplate => new FuncDataTemplate<object>((item, scope) => BuildLinkCard());

        /// <summary>
        /// Each call creates a new, unshared control tree, so every link gets its own card and
        /// nothing here keeps state between links.
        /// </summary>
        private Control BuildLinkCard()
        {
            var card = new Plate
            {
                Padding = new Thickness(22, 14, 22, 14),
                Margin = new Thickness(0, 0, 0, 10)
            };
            card.Classes.Add("card");

            // The star column takes whatever width the Auto action column leaves over, so long
            // titles are trimmed with an ellipsis instead of pushing the buttons out of view.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            card.Child = grid;

            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 3,
                Margin = new Thickness(0, 0, 16, 0)
            };
            grid.Children.Add(info);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            info.Children.Add(title);

            var details = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            details.Classes.Add("caption");
            details.Bind(TextBlock.TextProperty, new Binding("Detail"));
            info.Children.Add(details);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the Auto column declared above, so the buttons keep their natural width.
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);

            var feedback = new Button { Content = "Feedback" };
            feedback.Classes.Add("secondary");
            feedback.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            actions.Children.Add(feedback);

            var copyLink = new Button();
            copyLink.Classes.Add("secondary");
            copyLink.Bind(Button.CommandProperty, new Binding("CopyCommand"));
            // Copy link is bound to IsOpen alone, so it can be shown or hidden independently of
            // the buttons bound to CanChange.
            copyLink.Bind(Visual.IsVisibleProperty, new Binding("IsOpen"));
            var copyContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            copyContent.Children.Add(new PathIcon
            {
                Data = this.FindResource("IconLink") as Geometry,
                Width = 13,
                Height = 13
            });
            copyContent.Children.Add(new TextBlock { Text = "Copy link" });
            copyLink.Content = copyContent;
            actions.Children.Add(copyLink);

            var extend = new Button { Content = "A week more" };
            extend.Classes.Add("secondary");
            extend.Bind(Button.CommandProperty, new Binding("ExtendCommand"));
            // Extend, End now and delete all bind to CanChange, so these three appear and
            // disappear together.
            extend.Bind(Visual.IsVisibleProperty, new Binding("CanChange"));
            actions.Children.Add(extend);

            var endNow = new Button { Content = "End now" };
            endNow.Classes.Add("secondary");
            endNow.Bind(Button.CommandProperty, new Binding("EndCommand"));
            endNow.Bind(Visual.IsVisibleProperty, new Binding("CanChange"));
            actions.Children.Add(endNow);

            // A fixed 34 by 34 size keeps this icon-only button square, and the tooltip below is
            // its only text label.
            var delete = new Button
            {
                Width = 34,
                Height = 34
            };
            delete.Classes.Add("icon");
            delete.Classes.Add("danger");
            delete.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
            delete.Bind(Visual.IsVisibleProperty, new Binding("CanChange"));
            ToolTip.SetTip(delete, "Delete the link and its feedback");
            delete.Content = new PathIcon
            {
                Data = this.FindResource("IconTrash") as Geometry,
                Width = 14,
                Height = 14
            };
            actions.Children.Add(delete);

            return card;
        }
    }
}
