/*
 * Builds one squad row as a control tree: a three-column Grid with an avatar badge, a block
 * showing the group name and profile, and a strip of action buttons. Each visible piece reads a
 * SquadGroupVm through a compiled binding. Build_1 walks the tree depth-first. Each control is
 * opened with BeginInit, pushed onto the context's parent stack while its properties, bindings and
 * children are set, then popped and closed with EndInit before it is attached to its parent.
 * GroupProperty supplies the read-only property descriptor that every binding path uses. Most
 * visibility is driven by boolean view-model flags, so the row changes shape as those flags raise
 * change notifications.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Animation.Animators;
using CompiledAvaloniaXaml;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Metadata;
using System.Net.Http;
using RenroLor.Desktop.ViewModels;
using Avalonia.Controls.Shapes;
#pragma warning disable 1591, 414, 168, 219
using System.Diagnostics.CodeAnalysis;

namespace RenroLor.Desktop.Views
{
    public partial class SquadView : UserControl
    {
        private partial class XamlClosure_18
        {
            /// <summary>
            /// Wraps a typed getter in a ClrPropertyInfo so a binding path can read one
            /// SquadGroupVm member. The bound object is cast to SquadGroupVm, so any other data
            /// context type throws InvalidCastException when the value is read. The setter is null,
            /// which makes every binding built from this one-way. The name must equal the
            /// view-model property's name, because the INPC accessor matches PropertyChanged events
            /// against it; nameof keeps the two in step.
            /// </summary>
            private static IPropertyInfo GroupProperty<T>(string name, Func<SquadGroupVm, T> getter)
            {
                // typeof(T) reports the value type to the binding system; for IsTogether, T is
                // bool.
                return new ClrPropertyInfo(name, target => getter((SquadGroupVm)target), null, typeof(T));
            }

            /// <summary>
            /// Returns a newly built Grid on each call, so every row gets its own controls and
            /// bindings. Bindings are created with ProvideValue(context) while their control is on
            /// the parent stack, so the context sees the control being built.
            /// </summary>
            public static object Build_1(global::System.IServiceProvider serviceProvider)
            {
                // The context carries the parent stack and resource lookup used by every
                // PushParent, PopParent and ProvideValue call below.
                var context = CreateContext(serviceProvider);
                // The root is recorded on the context before any child exists, so lookups made
                // while children are built can reach it.
                context.IntermediateRoot = new Avalonia.Controls.Grid();
                var root = (Avalonia.Controls.Grid)(context.IntermediateRoot);
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                // Balanced by the PopParent just before the return; every push in this method is
                // paired with a pop in reverse order.
                context.PushParent(root);

                // Auto, Star, Auto: the avatar and actions take their natural width and the info
                // panel takes what is left. For example, a 400-wide row with a 52-wide avatar
                // (margin included) and 120-wide actions leaves 228 for the info panel.
                root.ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions
                {
                    new ColumnDefinition
                    {
                        // The 0 is ignored for Auto sizing; only the unit matters here.
                        Width = new GridLength(0d, GridUnitType.Auto),
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(1d, GridUnitType.Star),
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(0d, GridUnitType.Auto),
                    },
                };

                // The bottom margin spaces consecutive rows 14 apart.
                root.Margin = new Avalonia.Thickness(0d, 0d, 0d, 14d);

                // No column is set, so the avatar sits in column 0 by default.
                var avatar = new Border();
                {
                    ((global::System.ComponentModel.ISupportInitialize)avatar).BeginInit();
                    context.PushParent(avatar);

                    // The "avatar" class is always present. The "together" class below is added
                    // only while IsTogether is true, so styles can layer on top of the base look.
                    avatar.Classes.Add("avatar");

                    // The null third argument means no explicit source, so the class binding
                    // resolves against the row's data context like the others.
                    avatar.BindClass(
                        "together",
                        new CompiledBindingExtension
                        {
                            Path = new CompiledBindingPathBuilder()
                                .Property(GroupProperty(nameof(SquadGroupVm.IsTogether), static vm => vm.IsTogether), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build(),
                        }.ProvideValue(context),
                        null
                    );
                    // The 12 right margin counts toward the Auto width of column 0 and separates
                    // the badge from the text.
                    avatar.Margin = new Avalonia.Thickness(0d, 0d, 12d, 0d);
                    var glyphText = new TextBlock();
                    {
                        ((global::System.ComponentModel.ISupportInitialize)glyphText).BeginInit();
                        context.PushParent(glyphText);

                        // The glyph text follows GroupGlyph and updates whenever that property
                        // raises a change notification.
                        glyphText.Bind(
                            TextBlock.TextProperty,
                            new CompiledBindingExtension
                            {
                                Path = new CompiledBindingPathBuilder()
                                    .Property(GroupProperty(nameof(SquadGroupVm.GroupGlyph), static vm => vm.GroupGlyph), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build(),
                            }.ProvideValue(context)
                        );
                        // Popped before EndInit, mirroring the push order, so the stack is back at
                        // the avatar when its Child is assigned.
                        context.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)glyphText).EndInit();
                    }

                    // The child is attached only after it has finished its own EndInit.
                    avatar.Child = glyphText;
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)avatar).EndInit();
                }

                // The avatar is added to the root only once it is fully built. Children of the
                // root are added in column order, but the Grid places them by their column
                // setting.
                root.Children.Add(avatar);
                var infoPanel = new StackPanel();
                {
                    ((global::System.ComponentModel.ISupportInitialize)infoPanel).BeginInit();
                    context.PushParent(infoPanel);
                    // Column 1 is the Star column, so this panel stretches to fill the space
                    // between the avatar and the buttons.
                    Avalonia.Controls.Grid.SetColumn(infoPanel, 1);

                    infoPanel.VerticalAlignment = VerticalAlignment.Center;
                    // The spacing of 1 keeps the title row and the profile row close together
                    // vertically.
                    infoPanel.Spacing = 1d;

                    var titleRow = new StackPanel();
                    {
                        ((global::System.ComponentModel.ISupportInitialize)titleRow).BeginInit();
                        context.PushParent(titleRow);
                        titleRow.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                        titleRow.Spacing = 8d;

                        // The label shows GroupLabel in semibold and trims with an ellipsis when
                        // it has too little room.
                        var groupLabel = new TextBlock();
                        {
                            ((global::System.ComponentModel.ISupportInitialize)groupLabel).BeginInit();
                            context.PushParent(groupLabel);

                            groupLabel.Bind(
                                TextBlock.TextProperty,
                                new CompiledBindingExtension
                                {
                                    Path = new CompiledBindingPathBuilder()
                                        .Property(GroupProperty(nameof(SquadGroupVm.GroupLabel), static vm => vm.GroupLabel), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context)
                            );
                            groupLabel.FontWeight = FontWeight.SemiBold;
                            groupLabel.TextTrimming = TextTrimming.CharacterEllipsis;
                            context.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)groupLabel).EndInit();
                        }

                        titleRow.Children.Add(groupLabel);
                        // The pill is shown only while IsOnOwnerDevice is true; when it is hidden,
                        // the label stands alone in the title row.
                        var ownerPill = new Border();
                        {
                            ((global::System.ComponentModel.ISupportInitialize)ownerPill).BeginInit();
                            context.PushParent(ownerPill);

                            ownerPill.Classes.Add("pill");
                            ownerPill.Padding = new Avalonia.Thickness(6d, 1d, 6d, 1d);
                            ownerPill.VerticalAlignment = VerticalAlignment.Center;

                            ownerPill.Bind(
                                Border.IsVisibleProperty,
                                new CompiledBindingExtension
                                {
                                    Path = new CompiledBindingPathBuilder()
                                        .Property(GroupProperty(nameof(SquadGroupVm.IsOnOwnerDevice), static vm => vm.IsOnOwnerDevice), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context)
                            );
                            // This is the one control here with no PushParent or PopParent. It has
                            // no bindings or resource lookups, so it needs no context.
                            var ownerText = new TextBlock();
                            {
                                ((global::System.ComponentModel.ISupportInitialize)ownerText).BeginInit();
                                // The fixed text does not depend on the view model; only the
                                // visibility of its pill does.
                                ownerText.Text = "OWNER";
                                ownerText.FontSize = 9d;
                                ownerText.FontWeight = FontWeight.Bold;
                                ownerText.LetterSpacing = 1d;
                                ((global::System.ComponentModel.ISupportInitialize)ownerText).EndInit();
                            }

                            ownerPill.Child = ownerText;
                            context.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)ownerPill).EndInit();
                        }

                        titleRow.Children.Add(ownerPill);
                        context.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)titleRow).EndInit();
                    }

                    infoPanel.Children.Add(titleRow);
                    var profileRow = new StackPanel();
                    {
                        ((global::System.ComponentModel.ISupportInitialize)profileRow).BeginInit();
                        context.PushParent(profileRow);
                        profileRow.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                        profileRow.Spacing = 6d;

                        // The dot shares the IsOnOwnerDevice flag with the owner pill, so the two
                        // appear and disappear together.
                        var statusDot = new Ellipse();
                        {
                            ((global::System.ComponentModel.ISupportInitialize)statusDot).BeginInit();
                            context.PushParent(statusDot);
                            statusDot.Width = 6d;
                            statusDot.Height = 6d;
                            statusDot.VerticalAlignment = VerticalAlignment.Center;
                            // SuccessBrush is looked up once while the row is built, as a static
                            // resource. The cast fails if that key resolves to something that is
                            // not a brush.
                            statusDot.Fill = (global::Avalonia.Media.IBrush)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("SuccessBrush").ProvideValue(context);

                            statusDot.Bind(
                                Ellipse.IsVisibleProperty,
                                new CompiledBindingExtension
                                {
                                    Path = new CompiledBindingPathBuilder()
                                        .Property(GroupProperty(nameof(SquadGroupVm.IsOnOwnerDevice), static vm => vm.IsOnOwnerDevice), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context)
                            );
                            context.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)statusDot).EndInit();
                        }

                        profileRow.Children.Add(statusDot);
                        // Shows ProfileName in caption style next to the dot.
                        var profileText = new TextBlock();
                        {
                            ((global::System.ComponentModel.ISupportInitialize)profileText).BeginInit();
                            context.PushParent(profileText);
                            profileText.Classes.Add("caption");

                            profileText.Bind(
                                TextBlock.TextProperty,
                                new CompiledBindingExtension
                                {
                                    Path = new CompiledBindingPathBuilder()
                                        .Property(GroupProperty(nameof(SquadGroupVm.ProfileName), static vm => vm.ProfileName), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context)
                            );
                            context.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)profileText).EndInit();
                        }

                        profileRow.Children.Add(profileText);
                        // A fixed caption that marks a profile as not linked.
                        var unlinkedText = new TextBlock();
                        {
                            ((global::System.ComponentModel.ISupportInitialize)unlinkedText).BeginInit();
                            context.PushParent(unlinkedText);
                            unlinkedText.Classes.Add("caption");
                            unlinkedText.Text = "· unlinked";

                            // The getter is negated while the descriptor keeps the name
                            // IsProfileLinked. A change notification for IsProfileLinked therefore
                            // re-reads !IsProfileLinked: true hides this text, and false shows it.
                            unlinkedText.Bind(
                                TextBlock.IsVisibleProperty,
                                new CompiledBindingExtension
                                {
                                    Path = new CompiledBindingPathBuilder()
                                        .Property(GroupProperty(nameof(SquadGroupVm.IsProfileLinked), static vm => !vm.IsProfileLinked), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context)
                            );
                            context.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)unlinkedText).EndInit();
                        }

                        profileRow.Children.Add(unlinkedText);
                        context.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)profileRow).EndInit();
                    }

                    infoPanel.Children.Add(profileRow);
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)infoPanel).EndInit();
                }

                root.Children.Add(infoPanel);
                // Column 2 is Auto, so the panel is as wide as its visible buttons plus 8 between
                // each. Hidden buttons take no space.
                var actionsPanel = new StackPanel();
                {
                    ((global::System.ComponentModel.ISupportInitialize)actionsPanel).BeginInit();
                    context.PushParent(actionsPanel);
                    Avalonia.Controls.Grid.SetColumn(actionsPanel, 2);
                    actionsPanel.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                    actionsPanel.Spacing = 8d;
                    actionsPanel.VerticalAlignment = VerticalAlignment.Center;
                    // Each button has its own visibility flag, and visibility never depends on the
                    // command. A button's enabled state still follows its command's CanExecute, as
                    // Button does with any bound command.
                    var unlinkButton = new Button();
                    {
                        ((global::System.ComponentModel.ISupportInitialize)unlinkButton).BeginInit();
                        context.PushParent(unlinkButton);
                        unlinkButton.Classes.Add("secondary");
                        unlinkButton.Content = "Unlink";

                        unlinkButton.Bind(
                            Button.CommandProperty,
                            new CompiledBindingExtension
                            {
                                Path = new CompiledBindingPathBuilder()
                                    .Property(GroupProperty(nameof(SquadGroupVm.UnlinkCommand), static vm => vm.UnlinkCommand), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build(),
                            }.ProvideValue(context)
                        );

                        // The Unlink button is shown only while HasProfile is true.
                        unlinkButton.Bind(
                            Button.IsVisibleProperty,
                            new CompiledBindingExtension
                            {
                                Path = new CompiledBindingPathBuilder()
                                    .Property(GroupProperty(nameof(SquadGroupVm.HasProfile), static vm => vm.HasProfile), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build(),
                            }.ProvideValue(context)
                        );
                        // The tooltip explains what unlinking does, since the button label alone
                        // is short.
                        ToolTip.SetTip(unlinkButton, "Stop saving moments from each other's view, even in the same match");
                        context.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)unlinkButton).EndInit();
                    }

                    actionsPanel.Children.Add(unlinkButton);
                    // Link again is shown on CanLink, independently of HasProfile, so the shown
                    // code does not decide whether Unlink, Link again or both appear.
                    var linkButton = new Button();
                    {
                        ((global::System.ComponentModel.ISupportInitialize)linkButton).BeginInit();
                        context.PushParent(linkButton);
                        linkButton.Classes.Add("secondary");
                        linkButton.Content = "Link again";

                        linkButton.Bind(
                            Button.CommandProperty,
                            new CompiledBindingExtension
                            {
                                Path = new CompiledBindingPathBuilder()
                                    .Property(GroupProperty(nameof(SquadGroupVm.LinkCommand), static vm => vm.LinkCommand), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build(),
                            }.ProvideValue(context)
                        );

                        linkButton.Bind(
                            Button.IsVisibleProperty,
                            new CompiledBindingExtension
                            {
                                Path = new CompiledBindingPathBuilder()
                                    .Property(GroupProperty(nameof(SquadGroupVm.CanLink), static vm => vm.CanLink), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build(),
                            }.ProvideValue(context)
                        );
                        context.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)linkButton).EndInit();
                    }

                    actionsPanel.Children.Add(linkButton);
                    // An icon-only 32 by 32 button; the "danger" class lets styles mark it as
                    // destructive.
                    var removeButton = new Button();
                    {
                        ((global::System.ComponentModel.ISupportInitialize)removeButton).BeginInit();
                        context.PushParent(removeButton);
                        removeButton.Classes.Add("icon");
                        removeButton.Classes.Add("danger");
                        removeButton.Width = 32d;
                        removeButton.Height = 32d;

                        removeButton.Bind(
                            Button.CommandProperty,
                            new CompiledBindingExtension
                            {
                                Path = new CompiledBindingPathBuilder()
                                    .Property(GroupProperty(nameof(SquadGroupVm.RemoveCommand), static vm => vm.RemoveCommand), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build(),
                            }.ProvideValue(context)
                        );

                        // The remove button is shown only while CanRemove is true, so rows that
                        // cannot be removed have no close icon.
                        removeButton.Bind(
                            Button.IsVisibleProperty,
                            new CompiledBindingExtension
                            {
                                Path = new CompiledBindingPathBuilder()
                                    .Property(GroupProperty(nameof(SquadGroupVm.CanRemove), static vm => vm.CanRemove), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build(),
                            }.ProvideValue(context)
                        );
                        // The tooltip is the button's only text label, because its content is an
                        // icon.
                        ToolTip.SetTip(removeButton, "Remove from the squad");
                        var closeIcon = new PathIcon();
                        {
                            ((global::System.ComponentModel.ISupportInitialize)closeIcon).BeginInit();
                            context.PushParent(closeIcon);
                            // IconClose is resolved once as a static resource and must be a
                            // Geometry for the cast to succeed. The 13-wide icon sits inside the
                            // 32-wide button.
                            closeIcon.Data = (global::Avalonia.Media.Geometry)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconClose").ProvideValue(context);
                            closeIcon.Width = 13d;
                            closeIcon.Height = 13d;
                            context.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)closeIcon).EndInit();
                        }

                        // The icon becomes the button content after its own EndInit.
                        removeButton.Content = closeIcon;
                        context.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)removeButton).EndInit();
                    }

                    actionsPanel.Children.Add(removeButton);
                    context.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)actionsPanel).EndInit();
                }

                // Adding the actions last completes the three columns; the root is closed only
                // after all three are attached.
                root.Children.Add(actionsPanel);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                // By this point every pushed parent has been popped, and the returned Grid has no
                // data context set here; its bindings resolve once one is supplied.
                return root;
            }
        }
    }
}
