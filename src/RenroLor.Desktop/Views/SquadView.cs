/*
 * Builds the squad screen entirely in code and ties every control to a view model by property
 * name. The view model is reached through the inherited DataContext and is never named here.
 * BuildLayout registers the view-local styles, then stacks a status line and two alternative
 * panels. BuildSetup holds the make and join forms and shows while NotInSquad. BuildSquad shows
 * while InSquad and combines the header, members, sharing settings and the moment library. Flag
 * properties such as InSquad/NotInSquad, ConfirmLeave/NotConfirmingLeave and the three upload
 * options are bound separately, so the view model has to keep each set consistent. Theme values
 * come either from the static Resource helper, which reads once at build time, or from
 * DynamicResourceExtension, which keeps tracking the resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

/// <summary>
/// A squad: make one and share the code, or paste a friend's in (an
/// invite link also opens here). Once in a squad it shows the invite,
/// the members, what you share, and below them the squad's shared
/// library of moments.
/// </summary>
public partial class SquadView : UserControl
{
    /// <summary>
    /// Has no XAML step: the control tree exists as soon as the constructor returns, and the
    /// bindings stay inert until a DataContext arrives.
    /// </summary>
    public SquadView() => BuildLayout();

    /// <summary>
    /// Styles added to this control's Styles collection apply to every matching descendant. The
    /// selectors below therefore reach controls built later by the member and card factories, as
    /// long as those controls end up inside this view.
    /// </summary>
    private void BuildLayout()
    {
        // Matches only TextBlocks carrying both "caption" and "error". The status line gets
        // "error" through a class binding, while the library message has it fixed. RecordBrush is
        // read once here, so a later theme switch does not change it.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption").Class("error"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("RecordBrush")) },
        });
        // Sets the base look of any Border marked "avatar": 38 by 38, nearly square corners and
        // the Divider fill. Divider is read once through Resource, unlike the accent brushes
        // below.
        Styles.Add(new Style(x => x.OfType<Border>().Class("avatar"))
        {
            Setters =
            {
                new Setter(WidthProperty, 38d),
                new Setter(HeightProperty, 38d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                new Setter(Border.BackgroundProperty, Resource("Divider")),
            },
        });
        // Added after the plain avatar style, so where a Border has both "avatar" and "together",
        // this background takes effect. It uses DynamicResourceExtension so the accent colour
        // follows resource changes.
        Styles.Add(new Style(x => x.OfType<Border>().Class("avatar").Class("together"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush")) },
        });
        // Reaches TextBlocks at any depth inside an avatar Border, not just direct children, and
        // centres them in the 38 px box.
        Styles.Add(new Style(x => x.OfType<Border>().Class("avatar").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Pairs with the "together" background so that text inside a highlighted avatar uses the
        // matching accent foreground.
        Styles.Add(new Style(x => x.OfType<Border>().Class("avatar").Class("together").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentForegroundBrush")) },
        });

        // Shows the view model's general message and hides itself when HasMessage is false.
        // Wrapping lets long errors flow over several lines instead of widening the page.
        var status = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Message"),
            [!IsVisibleProperty] = new Binding("HasMessage"),
            TextWrapping = TextWrapping.Wrap,
            Classes = { "caption" },
        };
        // Adds or removes the "error" class as MessageIsError changes. Because the element already
        // has "caption", the caption+error style above recolours it. The third argument, null, is
        // the optional anchor.
        status.BindClass("error", new Binding("MessageIsError"), null);

        // The whole page scrolls as one unit. The right and bottom margin of 40 keeps content
        // clear of the scrollbar and the window edge.
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(0, 0, 40, 40),
                Spacing = 22,
                Children =
                {
                    new StackPanel
                    {
                        // The section mark's index and label are fixed text. The paragraph below
                        // is plain copy with no bindings.
                        Spacing = 4,
                        Children =
                        {
                            new SectionMark { Index = "03", Label = "Squad link" },
                            new TextBlock { Classes = { "h1" }, Text = "Squad" },
                            new TextBlock
                            {
                                Classes = { "caption" },
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Play with friends who run RenroLor. When you play together, every moment is saved from each teammate's view, and lands in a library you all share.",
                            },
                        },
                    },
                    status,
                    BuildSetup(),
                    BuildSquad(),
                },
            },
        };
    }

    /// <summary>
    /// The pre-squad panel. It is visible only through NotInSquad, and BuildSquad uses a separate
    /// InSquad binding, so both panels show or hide together if the two flags ever disagree.
    /// </summary>
    private Control BuildSetup() => new StackPanel
    {
        Spacing = 22,
        [!IsVisibleProperty] = new Binding("NotInSquad"),
        Children =
        {
            new Grid
            {
                // Makes two equal-width cards with a fixed 22 px gutter. The make card sits in the
                // default column 0 and the join card in column 2. For example, 622 px of width
                // gives 300 + 22 + 300.
                ColumnDefinitions = new ColumnDefinitions("*,22,*"),
                Children =
                {
                    new Plate
                    {
                        // Both cards bind their name box to the same PlayerName property, so
                        // typing in one updates the other. Each box is capped at 32 characters,
                        // matching the rename box in the members card.
                        Classes = { "card", "lead" },
                        Padding = new Thickness(28, 26),
                        Child = new StackPanel
                        {
                            Spacing = 14,
                            Children =
                            {
                                new TextBlock { Classes = { "eyebrow" }, Text = "MAKE A SQUAD" },
                                new TextBlock
                                {
                                    Classes = { "body" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Start one and send the invite to your friends. Up to 8 can be in a squad.",
                                },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        FieldLabel("Your name"),
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("PlayerName"),
                                            MaxLength = 32,
                                            Watermark = "What your squad calls you",
                                        },
                                    },
                                },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        FieldLabel("Squad name"),
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("SquadNameInput"),
                                            MaxLength = 40,
                                            Watermark = "Optional",
                                        },
                                    },
                                },
                                new Button
                                {
                                    Classes = { "accent" },
                                    Content = "Make squad",
                                    [!Button.CommandProperty] = new Binding("CreateCommand"),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                },
                            },
                        },
                    },
                    new Plate
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "card" },
                        Padding = new Thickness(28, 26),
                        Child = new StackPanel
                        {
                            Spacing = 14,
                            Children =
                            {
                                new TextBlock { Classes = { "eyebrow" }, Text = "JOIN A SQUAD" },
                                new TextBlock
                                {
                                    Classes = { "body" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Paste the invite code or link a squadmate sent you. Opening an invite link fills it in here.",
                                },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        FieldLabel("Your name"),
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("PlayerName"),
                                            MaxLength = 32,
                                            Watermark = "What your squad calls you",
                                        },
                                    },
                                },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        FieldLabel("Invite"),
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("InviteInput"),
                                            [TemplatedControl.FontFamilyProperty] = Resource("MonoFont"),
                                            Watermark = "Invite code or link",
                                        },
                                    },
                                },
                                new Button
                                {
                                    Classes = { "accent" },
                                    Content = "Join",
                                    [!Button.CommandProperty] = new Binding("JoinCommand"),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                },
                            },
                        },
                    },
                },
            },
            new Plate
            {
                Classes = { "card" },
                Padding = new Thickness(26, 22),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new Border
                        {
                            // Holds the server-address row. The icon tile and caption take Auto
                            // and star widths, and the text box keeps a fixed 320 px width in the
                            // last column. The box's watermark is bound to ServerHint, so the hint
                            // text comes from the view model rather than from this view.
                            Classes = { "tile" },
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 16, 0),
                            Child = new PathIcon { [PathIcon.DataProperty] = Resource("IconCloud") },
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            VerticalAlignment = VerticalAlignment.Center,
                            Spacing = 2,
                            Margin = new Thickness(0, 0, 16, 0),
                            Children =
                            {
                                FieldLabel("Online service"),
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Squads, the shared library and share links go through RenroLor's online service. Leave this empty to use the built-in one, or point it at your own.",
                                },
                            },
                        },
                        new TextBox
                        {
                            [Grid.ColumnProperty] = 2,
                            Width = 320,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TextBox.TextProperty] = new Binding("ServerAddress"),
                            [!TextBox.WatermarkProperty] = new Binding("ServerHint"),
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// The in-squad panel: the header, then members and sharing side by side, then the library. The
    /// library panel has no visibility binding of its own and is hidden together with this whole
    /// stack.
    /// </summary>
    private Control BuildSquad() => new StackPanel
    {
        Spacing = 22,
        [!IsVisibleProperty] = new Binding("InSquad"),
        Children =
        {
            BuildSquadHeader(),
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.25*,22,*"),
                Children =
                {
                    BuildMembers(),
                    BuildSharing(),
                },
            },
            BuildLibrary(),
        },
    };

    /// <summary>
    /// onlineDot is held in a local because BindClass needs the element instance before it is
    /// placed in the tree.
    /// </summary>
    private Control BuildSquadHeader()
    {
        // The green dot appears only while IsConnected. The warning dot further down binds to
        // "!IsConnected", which uses the binding path's negation operator, so exactly one of the
        // two shows at a time.
        var onlineDot = new Ellipse
        {
            Classes = { "liveDot" },
            VerticalAlignment = VerticalAlignment.Center,
            [Shape.FillProperty] = Resource("SuccessBrush"),
            [!IsVisibleProperty] = new Binding("IsConnected"),
        };
        // Adds the "pulsing" class while IsTogether is true, on top of the connected state.
        onlineDot.BindClass("pulsing", new Binding("IsTogether"), null);

        // The squad header card: a decorative stripe strip layered over a two-column grid, with
        // squad details on the left and the invite block on the right.
        return new Plate
        {
            Classes = { "card", "lead" },
            Padding = new Thickness(32, 28, 30, 28),
            Child = new Panel
            {
                Children =
                {
                    new Stripes
                    {
                        // The negative top and right margins pull the stripes into the card's
                        // padding. Padding top 28 with margin -27 leaves 1 px from the top edge,
                        // and padding right 30 with margin -29 leaves 1 px from the right edge.
                        Width = 150,
                        Height = 9,
                        Spacing = 9,
                        [!Stripes.FillProperty] = new DynamicResourceExtension("AccentStripeBrush"),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, -27, -29, 0),
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                // Stacks the connection pill, the squad name and the two
                                // "together" lines, all bound to view-model text.
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new Border
                                    {
                                        // The pill shows whichever dot is visible, followed by
                                        // ConnectionText in small bold spaced letters.
                                        Classes = { "pill" },
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                        Padding = new Thickness(9, 3),
                                        Child = new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 8,
                                            Children =
                                            {
                                                onlineDot,
                                                new Ellipse
                                                {
                                                    Classes = { "liveDot" },
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    [Shape.FillProperty] = Resource("WarnBrush"),
                                                    [!IsVisibleProperty] = new Binding("!IsConnected"),
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("ConnectionText"),
                                                    FontSize = 11,
                                                    FontWeight = FontWeight.Bold,
                                                    LetterSpacing = 1.1,
                                                },
                                            },
                                        },
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "h2" },
                                        [!TextBlock.TextProperty] = new Binding("SquadName"),
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("TogetherTitle"),
                                        FontWeight = FontWeight.SemiBold,
                                        FontSize = 15,
                                        TextWrapping = TextWrapping.Wrap,
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        [!TextBlock.TextProperty] = new Binding("TogetherDetail"),
                                        TextWrapping = TextWrapping.Wrap,
                                    },
                                },
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 8,
                                Margin = new Thickness(24, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!IsVisibleProperty] = new Binding("HasInvite"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The invite column disappears entirely when HasInvite is
                                        // false, and the left column then takes the full width
                                        // through its star column.
                                        Classes = { "eyebrow" },
                                        Text = "INVITE",
                                        HorizontalAlignment = HorizontalAlignment.Right,
                                    },
                                    new Border
                                    {
                                        Classes = { "inset" },
                                        Padding = new Thickness(14, 8),
                                        CornerRadius = new CornerRadius(2),
                                        Child = new SelectableTextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("InviteCode"),
                                            [TextBlock.FontFamilyProperty] = Resource("MonoFont"),
                                            FontSize = 14,
                                            FontWeight = FontWeight.Bold,
                                            LetterSpacing = 1.2,
                                        },
                                    },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        HorizontalAlignment = HorizontalAlignment.Right,
                                        Children =
                                        {
                                            new Button
                                            {
                                                // The copy buttons are visible to every member. The
                                                // regenerate button below also binds visibility to
                                                // IsOwner, so only the owner sees it. Its tooltip
                                                // says it replaces the current code.
                                                Classes = { "secondary" },
                                                Content = "Copy code",
                                                [!Button.CommandProperty] = new Binding("CopyInviteCommand"),
                                            },
                                            new Button
                                            {
                                                Classes = { "secondary" },
                                                Content = "Copy link",
                                                [!Button.CommandProperty] = new Binding("CopyInviteLinkCommand"),
                                            },
                                            new Button
                                            {
                                                Classes = { "icon" },
                                                Width = 36,
                                                Height = 36,
                                                [!Button.CommandProperty] = new Binding("NewInviteCommand"),
                                                [!IsVisibleProperty] = new Binding("IsOwner"),
                                                [ToolTip.TipProperty] = "Make a new code. The old one stops working.",
                                                Content = new PathIcon
                                                {
                                                    [PathIcon.DataProperty] = Resource("IconRefresh"),
                                                    Width = 15,
                                                    Height = 15,
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Members card. Each item of Members is rendered by CreateMemberRow. The
    /// FuncDataTemplate&lt;SquadMemberRow&gt; only matches items of that type, and its lambda
    /// ignores both the item and the name scope, so each row must get its values from bindings
    /// against the item set as its DataContext.
    /// </summary>
    private Control BuildMembers() => new Plate
    {
        Classes = { "card" },
        Padding = new Thickness(26, 24),
        Child = new StackPanel
        {
            Children =
            {
                new Grid
                {
                    // Header row: the label takes the star column, and MembersCaption sits at the
                    // right in the Auto column.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 0, 0, 18),
                    Children =
                    {
                        new TextBlock { Classes = { "eyebrow" }, Text = "MEMBERS" },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "caption" },
                            [!TextBlock.TextProperty] = new Binding("MembersCaption"),
                        },
                    },
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Members"),
                    ItemTemplate = new FuncDataTemplate<SquadMemberRow>((_, _) => CreateMemberRow()),
                },
                DividerLine(new Thickness(0, 4, 0, 16)),
                new TextBlock
                {
                    Text = "Your name in the squad",
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 14,
                    Margin = new Thickness(0, 0, 0, 8),
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBox
                        {
                            // The rename box edits the same PlayerName used on the setup forms.
                            // The Save button runs RenameCommand, which is what carries the change
                            // beyond the view model.
                            [!TextBox.TextProperty] = new Binding("PlayerName"),
                            MaxLength = 32,
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "secondary" },
                            Content = "Save",
                            [!Button.CommandProperty] = new Binding("RenameCommand"),
                            Margin = new Thickness(10, 0, 0, 0),
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Sharing card, placed in column 2 of the 1.25*,22,* grid. With 922 px available, 900 px is
    /// split 1.25:1, giving members 500 px and this card 400 px.
    /// </summary>
    private Control BuildSharing() => new Plate
    {
        [Grid.ColumnProperty] = 2,
        Classes = { "card" },
        Padding = new Thickness(26, 24),
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    // The card's sections are separated by DividerLine calls, and each call makes
                    // a new Border with its own spacing.
                    Classes = { "eyebrow" },
                    Margin = new Thickness(0, 0, 0, 18),
                    Text = "WHAT YOU SHARE",
                },
                FieldLabel("Send your views to the library"),
                new TextBlock
                {
                    Classes = { "caption" },
                    [!TextBlock.TextProperty] = new Binding("UploadsCaption"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 10),
                },
                new Border
                {
                    Classes = { "segments" },
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new RadioButton
                            {
                                // The three options share the "uploads" group, so checking one
                                // unchecks the others. Each is bound to its own boolean
                                // (UploadsHighlights, UploadsAll, UploadsOff), and ToggleButton's
                                // IsChecked binds two-way by default, so both the newly set true
                                // and the cleared false values are written back.
                                Classes = { "segment" },
                                GroupName = "uploads",
                                Content = "Highlights",
                                [!ToggleButton.IsCheckedProperty] = new Binding("UploadsHighlights"),
                            },
                            new RadioButton
                            {
                                Classes = { "segment" },
                                GroupName = "uploads",
                                Content = "Everything",
                                [!ToggleButton.IsCheckedProperty] = new Binding("UploadsAll"),
                            },
                            new RadioButton
                            {
                                Classes = { "segment" },
                                GroupName = "uploads",
                                Content = "Never",
                                [!ToggleButton.IsCheckedProperty] = new Binding("UploadsOff"),
                            },
                        },
                    },
                },
                DividerLine(new Thickness(0, 16, 0, 16)),
                FieldLabel("Tell the squad about these moments"),
                new TextBlock
                {
                    Classes = { "caption" },
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 10),
                    Text = "Squadmates playing with you save their view of each one.",
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("ShareMoments"),
                    ItemsPanel = CreateChipPanelTemplate(),
                    ItemTemplate = CreateChipTemplate(),
                },
                DividerLine(new Thickness(0, 8, 0, 16)),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // Explanation text for the Discord toggle. The ToggleSwitch after it
                            // binds JoinOnDiscord, and its OnContent and OffContent are set to
                            // null so no on/off label appears beside the switch.
                            Spacing = 2,
                            Margin = new Thickness(0, 0, 16, 0),
                            Children =
                            {
                                FieldLabel("Join button on Discord"),
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Your Discord status gets a Join my squad button with your invite. Anyone who sees your profile can use it.",
                                },
                            },
                        },
                        new ToggleSwitch
                        {
                            [Grid.ColumnProperty] = 1,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!ToggleButton.IsCheckedProperty] = new Binding("JoinOnDiscord"),
                            OnContent = null,
                            OffContent = null,
                        },
                    },
                },
                DividerLine(new Thickness(0, 16, 0, 16)),
                new Button
                {
                    Classes = { "secondary" },
                    Content = "Leave squad",
                    [!Button.CommandProperty] = new Binding("LeaveCommand"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    [!IsVisibleProperty] = new Binding("NotConfirmingLeave"),
                },
                new StackPanel
                {
                    Spacing = 10,
                    [!IsVisibleProperty] = new Binding("ConfirmLeave"),
                    Children =
                    {
                        new TextBlock
                        {
                            // StringFormat wraps the squad name, so a squad named "Night Owls"
                            // reads "Leave Night Owls?".
                            [!TextBlock.TextProperty] = new Binding("SquadName") { StringFormat = "Leave {0}?" },
                            FontWeight = FontWeight.SemiBold,
                            FontSize = 14,
                        },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            [!TextBlock.TextProperty] = new Binding("LeaveWarning"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new Button
                                {
                                    // Leaving is two-step: "Leave squad" shows while
                                    // NotConfirmingLeave, and this panel shows while ConfirmLeave.
                                    // The view model has to flip both flags for the swap to look
                                    // right. The "record" button runs ConfirmLeaveCommand, and
                                    // "Stay" runs CancelLeaveCommand.
                                    Classes = { "record" },
                                    Content = "Leave",
                                    [!Button.CommandProperty] = new Binding("ConfirmLeaveCommand"),
                                },
                                new Button
                                {
                                    Classes = { "secondary" },
                                    Content = "Stay",
                                    [!Button.CommandProperty] = new Binding("CancelLeaveCommand"),
                                },
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// The shared library: a header row, an error line, an empty-state card, the moment list and a
    /// paging button, each shown or hidden by its own view-model flag.
    /// </summary>
    private Control BuildLibrary() => new StackPanel
    {
        Spacing = 14,
        Children =
        {
            new Grid
            {
                // The count text fills the star column between the label and the right-hand status
                // and refresh controls, so the refresh button stays pinned to the right edge.
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "eyebrow" },
                        Text = "SHARED LIBRARY",
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("MomentCountText"),
                        Margin = new Thickness(14, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                // Upload progress text appears only while IsUploading. The refresh
                                // button beside it binds RefreshLibraryCommand, and its enabled
                                // state follows that command.
                                Classes = { "caption" },
                                [!TextBlock.TextProperty] = new Binding("UploadStatus"),
                                [!IsVisibleProperty] = new Binding("IsUploading"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new Button
                            {
                                Classes = { "icon" },
                                Width = 34,
                                Height = 34,
                                [!Button.CommandProperty] = new Binding("RefreshLibraryCommand"),
                                [ToolTip.TipProperty] = "Refresh",
                                Content = new PathIcon
                                {
                                    [PathIcon.DataProperty] = Resource("IconRefresh"),
                                    Width = 14,
                                    Height = 14,
                                },
                            },
                        },
                    },
                },
            },
            new TextBlock
            {
                Classes = { "caption", "error" },
                [!TextBlock.TextProperty] = new Binding("LibraryMessage"),
                [!IsVisibleProperty] = new Binding("HasLibraryMessage"),
                TextWrapping = TextWrapping.Wrap,
            },
            new Plate
            {
                Classes = { "card" },
                Padding = new Thickness(28),
                [!IsVisibleProperty] = new Binding("HasNoMoments"),
                Child = new StackPanel
                {
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new PathIcon
                        {
                            // The empty-state card shows while HasNoMoments. Its icon colour comes
                            // from TextTertiary, read once through Resource. The text is capped at
                            // 480 px wide and centred.
                            [PathIcon.DataProperty] = Resource("IconSquad"),
                            Width = 34,
                            Height = 34,
                            [TemplatedControl.ForegroundProperty] = Resource("TextTertiary"),
                        },
                        new TextBlock
                        {
                            Classes = { "h2" },
                            Text = "No squad moments yet",
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            MaxWidth = 480,
                            Text = "Play a match with a squadmate. Each kill, revive and highlight either of you gets shows up here, with a view from each of you.",
                        },
                    },
                },
            },
            new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Moments"),
                ItemTemplate = new FuncDataTemplate<SquadMomentRow>((_, _) => BuildSquadCard()),
            },
            new Button
            {
                Classes = { "secondary" },
                Content = "Show older moments",
                [!Button.CommandProperty] = new Binding("LoadMoreCommand"),
                [!IsVisibleProperty] = new Binding("HasMore"),
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        },
    };

    /// <summary>
    /// Returns a new TextBlock on every call, because one control instance can have only one parent
    /// and each label is placed in a different spot.
    /// </summary>
    private static TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        FontSize = 14,
    };

    /// <summary>
    /// A 1 px horizontal rule, created new on each call for the same reason. Only its margin varies
    /// between uses.
    /// </summary>
    private static Border DividerLine(Thickness margin) => new()
    {
        Height = 1,
        [Border.BackgroundProperty] = Resource("Divider"),
        Margin = margin,
    };

    /// <summary>
    /// Looks up a key in the application's resources for the current theme variant. It returns null
    /// when there is no running Application or the key is not found, and the property being set
    /// then receives null. The value is captured once, so unlike the DynamicResourceExtension uses
    /// it does not follow later theme changes.
    /// </summary>
    private static object? Resource(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            ? value
            : null;
}
