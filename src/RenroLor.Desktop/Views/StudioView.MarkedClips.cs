/*
 * Builds in code the visual for one marked clip. It is a full-width button that runs the row's
 * OpenCommand, with a header showing a status dot, the title and a summary, and below it an
 * indented list of moments. Every value is bound by name to the DataContext, so that object must
 * expose OpenCommand, IsPerfect, Title, Summary, Moments and HasMoments.
 */
using System;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class StudioView : UserControl
{
    private partial class StudioTemplates
    {
        public static object BuildMarkedClipRow(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();

            var markerButton = new Button();
            panel.Children.Add(markerButton);
            markerButton.Classes.Add("marker");
            markerButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            markerButton.Padding = new Thickness(6, 3, 6, 3);
            markerButton.Margin = new Thickness(0);
            markerButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Stretching both the button and its content makes the header grid span the whole row,
            // which the star column needs in order to push the summary to the right edge.
            markerButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            ToolTip.SetTip(markerButton, "Take frames from this clip");

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            markerButton.Content = header;

            // Both dots sit in column 0 with visibility bound to IsPerfect and its negation, so
            // one or the other takes the same spot.
            var readyDot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(readyDot);
            // A dynamic resource is re-resolved when theme resources change, so the fill follows
            // the theme without rebuilding the row.
            readyDot.Bind(Shape.FillProperty, new DynamicResourceExtension("SuccessBrush"));
            readyDot.Bind(Visual.IsVisibleProperty, new Binding("IsPerfect"));

            var pendingDot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(pendingDot);
            pendingDot.Bind(Shape.FillProperty, new DynamicResourceExtension("WarnBrush"));
            pendingDot.Bind(Visual.IsVisibleProperty, new Binding("!IsPerfect"));

            var titleText = new TextBlock();
            header.Children.Add(titleText);
            // The star column gives the title all leftover width, and ellipsis trimming keeps the
            // Auto summary column whole.
            Grid.SetColumn(titleText, 1);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontSize = 12;
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            titleText.VerticalAlignment = VerticalAlignment.Center;

            var detailText = new TextBlock();
            header.Children.Add(detailText);
            Grid.SetColumn(detailText, 2);
            detailText.Bind(TextBlock.TextProperty, new Binding("Summary"));
            detailText.FontSize = 12;
            detailText.Margin = new Thickness(10, 0, 0, 0);
            detailText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            detailText.VerticalAlignment = VerticalAlignment.Center;

            var moments = new ItemsControl();
            panel.Children.Add(moments);
            moments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Moments"));
            moments.Margin = new Thickness(15, 0, 0, 2);
            // Hidden when HasMoments is false, so the 15-unit indent and 2-unit bottom margin take
            // no space.
            moments.Bind(Visual.IsVisibleProperty, new Binding("HasMoments"));
            // The template ignores both arguments, so each button reaches its MarkedMomentRow
            // through the inherited DataContext.
            moments.ItemTemplate = new FuncDataTemplate<MarkedMomentRow>(
                (_, _) => BuildMarkerButton());

            return panel;
        }
    }
}
