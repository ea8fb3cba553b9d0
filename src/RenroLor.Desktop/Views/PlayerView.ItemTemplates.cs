/*
 * Builds PlayerView's list item controls in code: an alert row, a fact chip, and two empty wrap
 * panels used as item hosts. Each call returns a fresh control tree whose parts bind by name to
 * properties of the DataContext it receives, so that context must expose Brush, RuleName,
 * SinceText and ReadSummary for alert rows, or Brush, TimeText, Label, SeekCommand and
 * RemoveCommand for chips. Colours, fonts and the close icon come from resource lookups that
 * resolve once the control joins a tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenroLor.Desktop.Views {
    public partial class PlayerView : UserControl {
        private static class ItemTemplates {
            /// <summary>
            /// An Auto column sized to the dot and a Star column taking the remaining width let the
            /// text wrap without pushing the dot away.
            /// </summary>
            public static Control BuildAlertRow() {
                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions {
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    },
                    Margin = new Thickness(0, 0, 0, 6)
                };

                var dot = new Ellipse {
                    Width = 7,
                    Height = 7
                };
                dot.Bind(Shape.FillProperty, new Binding("Brush"));
                dot.VerticalAlignment = VerticalAlignment.Top;
                // Top alignment with a 5-pixel top margin keeps the dot beside the header's first
                // line instead of centring it on a tall, wrapped row.
                dot.Margin = new Thickness(0, 5, 8, 0);
                grid.Children.Add(dot);

                var details = new StackPanel();
                Grid.SetColumn(details, 1);
                details.Spacing = 1;
                grid.Children.Add(details);

                var header = new TextBlock {
                    FontSize = 12
                };
                details.Children.Add(header);

                var ruleName = new Run();
                ruleName.Bind(Run.TextProperty, new Binding("RuleName"));
                ruleName.FontWeight = FontWeight.SemiBold;
                // The null-forgiving operator assumes a new TextBlock already has an inline
                // collection; the following lines reuse that collection without it.
                header.Inlines!.Add(ruleName);
                // The plain string becomes its own run, spacing the rule name from the since text
                // inside one TextBlock.
                header.Inlines.Add(" ");

                var since = new Run();
                since.Bind(Run.TextProperty, new Binding("SinceText"));
                // A resource observable, unlike a one-time lookup, keeps the brush current when
                // the resource changes, for example on a theme switch.
                since.Bind(TextElement.ForegroundProperty, since.GetResourceObservable("TextTertiary"));
                header.Inlines.Add(since);

                var summary = new TextBlock();
                details.Children.Add(summary);
                summary.Classes.Add("caption");
                summary.Bind(TextBlock.TextProperty, new Binding("ReadSummary"));
                summary.TextWrapping = TextWrapping.Wrap;
                // The monospaced font comes from the MonoFont resource and follows it the same
                // way.
                summary.Bind(TextBlock.FontFamilyProperty, summary.GetResourceObservable("MonoFont"));
                ToolTip.SetTip(summary, "What this rule read off the screen");

                return grid;
            }

            public static Control BuildFactsPanel() {
                return new WrapPanel();
            }

            /// <summary>
            /// The whole chip runs SeekCommand, while the nested button runs RemoveCommand.
            /// </summary>
            public static Control BuildFactChip() {
                var chip = new Button();
                chip.Classes.Add("secondary");
                chip.Bind(Button.CommandProperty, new Binding("SeekCommand"));
                // A right and bottom margin of 6 spaces chips apart both along a line and between
                // lines once the wrap panel breaks them.
                chip.Margin = new Thickness(0, 0, 6, 6);
                chip.Padding = new Thickness(8, 3, 4, 3);

                var content = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                chip.Content = content;

                var dot = new Ellipse {
                    Width = 8,
                    Height = 8
                };
                content.Children.Add(dot);
                dot.Bind(Shape.FillProperty, new Binding("Brush"));
                dot.VerticalAlignment = VerticalAlignment.Center;

                var label = new TextBlock {
                    FontSize = 12,
                    FontFeatures = new FontFeatureCollection {
                        FontFeature.Parse("tnum")
                    },
                    VerticalAlignment = VerticalAlignment.Center
                };
                content.Children.Add(label);

                var value = new Run();
                value.Bind(Run.TextProperty, new Binding("TimeText"));
                label.Inlines!.Add(value);
                label.Inlines.Add(" ");

                var ruleName = new Run();
                ruleName.Bind(Run.TextProperty, new Binding("Label"));
                ruleName.Bind(TextElement.ForegroundProperty, ruleName.GetResourceObservable("TextTertiary"));
                label.Inlines.Add(ruleName);

                var remove = new Button();
                content.Children.Add(remove);
                remove.Classes.Add("icon");
                remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
                remove.Width = 20;
                remove.Height = 20;
                remove.Padding = new Thickness(4, 4, 4, 4);
                ToolTip.SetTip(remove, "Take this mark off");

                var icon = new PathIcon();
                remove.Content = icon;
                icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("IconClose"));
                icon.Width = 9;
                icon.Height = 9;

                return chip;
            }

            /// <summary>
            /// Items flow left to right and start a new line when the width runs out.
            /// </summary>
            public static Control BuildWrapPanel() {
                return new WrapPanel();
            }
        }
    }
}
