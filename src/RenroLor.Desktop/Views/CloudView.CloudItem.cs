/*
 * Builds in code the visual tree for one item card: a title and caption on the left, a
 * three-choice segment in the middle and action buttons on the right. Every changing value is a
 * binding path resolved against the card's DataContext, so the card holds no state of its own and
 * shows whatever object it is given. AddSegment, CreateIconButton and CreateIcon share the wiring
 * of style classes, bindings and icon geometry. Removal takes two steps: the action row and the
 * confirm row sit in one panel and swap visibility through the NotConfirmingDelete and
 * ConfirmDelete paths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace RenroLor.Desktop.Views
{
    public partial class CloudView : UserControl
    {
        /// <summary>
        /// Returns the root card; its bindings stay unresolved until it gets a DataContext that has
        /// paths such as Title, IsPublic and the command properties.
        /// </summary>
        private Control BuildCloudItem()
        {
            var card = new Plate
            {
                Padding = new Thickness(22, 16, 22, 16),
                Margin = new Thickness(0, 0, 0, 12)
            };
            card.Classes.Add("card");

            // Column 0 gets whatever width is left after the two Auto columns are measured, so a
            // long title or caption is cut with an ellipsis instead of pushing the buttons off the
            // card.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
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

            var details = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            details.Classes.Add("caption");
            details.Bind(TextBlock.TextProperty, new Binding("Caption"));
            info.Children.Add(details);

            var segments = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            segments.Classes.Add("segments");
            Grid.SetColumn(segments, 1);
            grid.Children.Add(segments);

            var segmentRow = new StackPanel { Orientation = Orientation.Horizontal };
            segments.Child = segmentRow;
            // The three RadioButtons share this row as their parent and set no GroupName, so
            // Avalonia groups them by parent and checking one unchecks the others; each check
            // state follows its own bound path.
            AddSegment(segmentRow, "Unlisted", "IsUnlisted");
            AddSegment(segmentRow, "Public", "IsPublic");
            AddSegment(segmentRow, "Private", "IsPrivate");

            var right = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // This row shows while NotConfirmingDelete is true, and the confirm row below shows on
            // ConfirmDelete; a hidden child of the horizontal panel takes no space, so the visible
            // row takes its place.
            actions.Bind(Visual.IsVisibleProperty, new Binding("NotConfirmingDelete"));
            right.Children.Add(actions);

            var starButton = CreateIconButton("FeatureCommand");
            starButton.Bind(ToolTip.TipProperty, new Binding("FeatureTip"));
            var starPanel = new Panel();
            var starOutline = CreateIcon("IconStarOutline", 14);
            // The "!" prefix negates the bound value, so of the two stars stacked in one Panel,
            // the outline shows when IsFeatured is false and the filled one when it is true.
            starOutline.Bind(Visual.IsVisibleProperty, new Binding("!IsFeatured"));
            starPanel.Children.Add(starOutline);
            var star = CreateIcon("IconStar", 14);
            // A dynamic resource reference makes the filled star follow AccentBrush whenever that
            // resource changes.
            star.Bind(PathIcon.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
            star.Bind(Visual.IsVisibleProperty, new Binding("IsFeatured"));
            starPanel.Children.Add(star);
            starButton.Content = starPanel;
            actions.Children.Add(starButton);

            var openButton = CreateIconButton("OpenCommand");
            ToolTip.SetTip(openButton, "Open in your browser");
            openButton.Content = CreateIcon("IconExternal", 14);
            actions.Children.Add(openButton);

            var copyButton = new Button();
            copyButton.Classes.Add("secondary");
            copyButton.Bind(Button.CommandProperty, new Binding("CopyLinkCommand"));
            var copyContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            copyContent.Children.Add(CreateIcon("IconLink", 13));
            copyContent.Children.Add(new TextBlock { Text = "Copy link" });
            copyButton.Content = copyContent;
            actions.Children.Add(copyButton);

            // This button binds DeleteCommand, while the confirm row binds the final Remove button
            // to ConfirmDeleteCommand and Keep to CancelDeleteCommand.
            var removeButton = CreateIconButton("DeleteCommand");
            removeButton.Classes.Add("danger");
            ToolTip.SetTip(removeButton, "Remove from the cloud");
            removeButton.Content = CreateIcon("IconTrash", 14);
            actions.Children.Add(removeButton);

            var confirm = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            confirm.Bind(Visual.IsVisibleProperty, new Binding("ConfirmDelete"));
            right.Children.Add(confirm);

            var warning = new TextBlock
            {
                Text = "Its link stops working.",
                VerticalAlignment = VerticalAlignment.Center
            };
            warning.Classes.Add("caption");
            confirm.Children.Add(warning);

            var confirmButton = new Button { Content = "Remove" };
            confirmButton.Classes.Add("record");
            confirmButton.Bind(Button.CommandProperty, new Binding("ConfirmDeleteCommand"));
            confirm.Children.Add(confirmButton);

            var keepButton = new Button { Content = "Keep" };
            keepButton.Classes.Add("secondary");
            keepButton.Bind(Button.CommandProperty, new Binding("CancelDeleteCommand"));
            confirm.Children.Add(keepButton);

            return card;
        }

        /// <summary>
        /// Adds one segment that shows the given label and binds its IsChecked to checkedPath.
        /// </summary>
        private static void AddSegment(StackPanel row, string content, string checkedPath)
        {
            var segment = new RadioButton { Content = content };
            segment.Classes.Add("segment");
            segment.Bind(RadioButton.IsCheckedProperty, new Binding(checkedPath));
            row.Children.Add(segment);
        }

        /// <summary>
        /// Makes a 34 by 34 button with the "icon" class whose Command is bound to commandPath; the
        /// caller sets the content.
        /// </summary>
        private static Button CreateIconButton(string commandPath)
        {
            var button = new Button { Width = 34, Height = 34 };
            button.Classes.Add("icon");
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        /// <summary>
        /// This is an instance method because FindResource searches from this control up through
        /// its resources and tree; if the key is missing or the resource is not a Geometry, the
        /// "as" cast leaves Data null.
        /// </summary>
        private PathIcon CreateIcon(string resourceKey, double size)
        {
            return new PathIcon
            {
                Data = this.FindResource(resourceKey) as Geometry,
                Width = size,
                Height = size
            };
        }
    }
}
