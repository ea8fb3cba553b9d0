/*
 * Builds in code the row shown for one part: a full-width button that selects the part, holding an
 * accent bar, a title with its time range, a length caption, and move and delete buttons. Every
 * binding is a path resolved against the row's data context, so the item must expose IsSelected,
 * SelectCommand, Name, RangeText, LengthText and the three edit commands. Brushes and icon
 * geometry come from resource lookups, which resolve through the control's position in the visual
 * tree. CreateIconButton is the shared factory for the three small buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class EditorView
{
    partial class EditorTemplates
    {
        /// <summary>
        /// Returns the outer button as the row root, so clicking the row's free area runs
        /// SelectCommand.
        /// </summary>
        public static object BuildPartRow(System.IServiceProvider serviceProvider)
        {
            var marker = new Button();
            marker.Classes.Add("marker");
            // The "active" class is added or removed as IsSelected changes, letting styles mark
            // the chosen row.
            marker.BindClass("active", new Binding("IsSelected"), null);
            marker.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            marker.HorizontalAlignment = HorizontalAlignment.Stretch;
            marker.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            ToolTip.SetTip(marker, "Jump to this part");

            // Columns are the accent bar, the text taking the remaining width, the move buttons
            // and the delete button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
            };
            marker.Content = grid;

            var accent = new Border
            {
                Width = 3d,
                Height = 26d,
                CornerRadius = new CornerRadius(0d, 0d, 0d, 0d),
                Margin = new Thickness(0d, 0d, 12d, 0d)
            };
            grid.Children.Add(accent);
            // The resource observable pushes a new brush whenever the AccentBrush lookup changes,
            // for example on a theme switch.
            accent.Bind(Border.BackgroundProperty, accent.GetResourceObservable("AccentBrush"));
            // The bar's opacity follows selection through the SelectedOpacity converter.
            accent.Bind(Visual.OpacityProperty, new Binding("IsSelected") { Converter = EditorView.SelectedOpacity });

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var heading = new TextBlock
            {
                FontSize = 13d
            };
            textPanel.Children.Add(heading);

            var titleRun = new Run
            {
                FontWeight = FontWeight.DemiBold
            };
            titleRun.Bind(Run.TextProperty, new Binding("Name"));
            heading.Inlines.Add(titleRun);
            // A literal space keeps the title and time range on one line, separated.
            heading.Inlines.Add(" ");

            var timeRun = new Run
            {
                FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") }
            };
            timeRun.Bind(Run.TextProperty, new Binding("RangeText"));
            timeRun.Bind(TextElement.ForegroundProperty, timeRun.GetResourceObservable("TextTertiary"));
            heading.Inlines.Add(timeRun);

            var caption = new TextBlock
            {
                FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") },
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textPanel.Children.Add(caption);
            caption.Bind(TextBlock.TextProperty, new Binding("LengthText"));
            caption.Classes.Add("caption");

            var movePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(movePanel, 2);
            grid.Children.Add(movePanel);
            // The move and delete controls appear only on the selected row; hidden controls take
            // no space, so the text column widens.
            movePanel.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

            movePanel.Children.Add(CreateIconButton("MoveEarlierCommand", "Play this part earlier", "IconPrevMarker"));
            movePanel.Children.Add(CreateIconButton("MoveLaterCommand", "Play this part later", "IconNextMarker"));

            var deleteButton = CreateIconButton("RemoveCommand", "Cut this part out (Delete)", "IconTrash");
            Grid.SetColumn(deleteButton, 3);
            deleteButton.Classes.Add("danger");
            deleteButton.Margin = new Thickness(2d, 0d, 0d, 0d);
            deleteButton.VerticalAlignment = VerticalAlignment.Center;
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            grid.Children.Add(deleteButton);

            return marker;
        }

        /// <summary>
        /// commandPath is a binding path into the data context, and iconKey is the resource key of
        /// the icon geometry.
        /// </summary>
        private static Button CreateIconButton(string commandPath, string tip, string iconKey)
        {
            var button = new Button
            {
                Width = 26d,
                Height = 26d,
                Padding = new Thickness(6d, 6d, 6d, 6d)
            };
            button.Classes.Add("icon");
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            ToolTip.SetTip(button, tip);

            var icon = new PathIcon
            {
                Width = 11d,
                Height = 11d
            };
            icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable(iconKey));
            button.Content = icon;

            return button;
        }
    }
}
