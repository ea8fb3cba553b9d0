using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

/// <summary>
/// The studio's drawing surface: a video still with the rules' regions laid
/// over it. Non-sound rules are outlines with a name tag, the selected one
/// full-strength with corner handles, the rest dashed in their colour;
/// everything outside the selected rule's box is shaded so its region reads
/// at a glance. Dragging a rule's box (or drawing one where no box is hit)
/// writes its region back as fractions of the still. Stateless: every frame
/// is painted from what's passed in.
/// </summary>
internal sealed class StudioCanvas : Control
{
    public static readonly StyledProperty<Bitmap?> FrameProperty =
        AvaloniaProperty.Register<StudioCanvas, Bitmap?>(nameof(Frame));

    public static readonly StyledProperty<IReadOnlyList<StudioRuleViewModel>?> RulesProperty =
        AvaloniaProperty.Register<StudioCanvas, IReadOnlyList<StudioRuleViewModel>?>(nameof(Rules));

    public static readonly StyledProperty<StudioRuleViewModel?> SelectedRuleProperty =
        AvaloniaProperty.Register<StudioCanvas, StudioRuleViewModel?>(
            nameof(SelectedRule), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>Bumped whenever a rule's region changes, so a binding can
    /// trigger a repaint.</summary>
    public static readonly StyledProperty<int> RegionsVersionProperty =
        AvaloniaProperty.Register<StudioCanvas, int>(nameof(RegionsVersion));

    static StudioCanvas()
    {
        // RegionsVersion is listed because region edits change rules in place and leave the Rules
        // reference unchanged.
        AffectsRender<StudioCanvas>(
            FrameProperty, RulesProperty, SelectedRuleProperty, RegionsVersionProperty);
        AffectsMeasure<StudioCanvas>(FrameProperty);
        CursorProperty.OverrideDefaultValue<StudioCanvas>(new Cursor(StandardCursorType.Cross));
    }

    /// <summary>
    /// Half-width of the grab square in pixels, so an 18 px area around each corner, larger than
    /// the drawn handle.
    /// </summary>
    private const double CornerGrab = 9;
    private const double CornerSize = 8;
    /// <summary>
    /// Smallest region side, as a fraction of the still, which is 1%.
    /// </summary>
    private const double MinBox = 0.01;

    private static readonly IBrush EmptyBrush = new SolidColorBrush(Color.Parse("#0B0C0E"));
    private static readonly IBrush ShadeBrush = new SolidColorBrush(Color.Parse("#66000000"));
    private static readonly IBrush LabelText = Brushes.White;
    private static readonly Typeface LabelFace = new("Inter", weight: FontWeight.SemiBold);

    private enum Drag { None, Draw, Move, Resize }

    private Drag _drag;
    private Point _anchor;
    private (double X, double Y, double W, double H) _startRegion;
    private int _corner;

    public Bitmap? Frame
    {
        get => GetValue(FrameProperty);
        set => SetValue(FrameProperty, value);
    }

    public IReadOnlyList<StudioRuleViewModel>? Rules
    {
        get => GetValue(RulesProperty);
        set => SetValue(RulesProperty, value);
    }

    public StudioRuleViewModel? SelectedRule
    {
        get => GetValue(SelectedRuleProperty);
        set => SetValue(SelectedRuleProperty, value);
    }

    public int RegionsVersion
    {
        get => GetValue(RegionsVersionProperty);
        set => SetValue(RegionsVersionProperty, value);
    }

    /// <summary>Where the still sits in the control: aspect-fit, centred.</summary>
    private Rect Picture
    {
        get
        {
            // Without a frame a 16:9 placeholder keeps the empty picture shaped.
            var size = Frame?.Size ?? new Size(16, 9);
            // A zero rect makes Render draw nothing and ToFraction return the origin.
            if (size.Width <= 0 || size.Height <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
                return default;
            var scale = Math.Min(Bounds.Width / size.Width, Bounds.Height / size.Height);
            var w = size.Width * scale;
            var h = size.Height * scale;
            return new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h);
        }
    }

    public override void Render(DrawingContext context)
    {
        var picture = Picture;
        if (picture.Width <= 0)
            return;

        // A transparent fill over the whole control; the letterbox bars
        // around the picture stay transparent.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (Frame is { } bitmap)
            context.DrawImage(bitmap, new Rect(bitmap.Size), picture);
        else
            context.FillRectangle(EmptyBrush, picture);

        var rules = Rules;
        if (rules is null)
            return;

        var selected = SelectedRule;
        // The shade is drawn only when there is a still to shade.
        if (selected is not null && Frame is not null)
        {
            var box = BoxRect(selected, picture);
            using (context.PushGeometryClip(new CombinedGeometry(
                       GeometryCombineMode.Exclude,
                       new RectangleGeometry(picture),
                       new RectangleGeometry(box))))
                context.FillRectangle(ShadeBrush, picture);
        }

        // Sound rules have no region on the still, so they are neither drawn nor hit-tested.
        var drawable = rules.Where(r => !r.IsSound).ToList();
        // False sorts before true, so the selected rule is painted last and sits over overlapping
        // boxes.
        foreach (var rule in drawable.OrderBy(r => r.IsSelected))
        {
            var box = BoxRect(rule, picture);
            var isSelected = ReferenceEquals(rule, SelectedRule);
            var pen = new Pen(
                rule.Brush,
                isSelected ? 2.5 : 1.5,
                isSelected ? null : new DashStyle(new[] { 4.0, 3.0 }, 0));
            context.DrawRectangle(
                isSelected ? null : new SolidColorBrush(Colors.Black, 0.12), pen, box, 3, 3);

            // The name tag takes the first spot around the box that stays on
            // the still and clears the other boxes.
            var text = new FormattedText(
                rule.Title, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                LabelFace, 11, LabelText);
            var tag = TagRect(
                box,
                new Size(text.Width + 12, text.Height + 4),
                picture,
                drawable.Where(r => !ReferenceEquals(r, rule)).Select(r => BoxRect(r, picture)).ToList());
            context.DrawRectangle(rule.Brush, null, tag, 4, 4);
            context.DrawText(text, new Point(tag.X + 6, tag.Y + 2));

            if (isSelected)
                foreach (var corner in Corners(box))
                    context.DrawRectangle(
                        Brushes.White,
                        new Pen(rule.Brush, 2),
                        new Rect(corner.X - CornerSize / 2, corner.Y - CornerSize / 2, CornerSize, CornerSize),
                        2, 2);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        // Only the left button starts a drag, and nothing happens without rules.
        if (!point.Properties.IsLeftButtonPressed || Rules is not { } rules)
            return;

        var picture = Picture;
        var position = e.GetPosition(this);
        // The anchor is stored as a fraction, so it stays valid if the control is resized.
        _anchor = ToFraction(position, picture);

        // A corner grab beats drawing a fresh box; a body hit selects the
        // topmost (selected-first) matching rule and moves it; otherwise the
        // drag draws a new box for the current rule, provided there is one.
        var selected = SelectedRule;
        if (selected is { IsSound: false }
            && CornerAt(BoxRect(selected, picture), position) is { } corner)
        {
            _drag = Drag.Resize;
            _corner = corner;
        }
        else if (rules.Where(r => !r.IsSound && BoxRect(r, picture).Contains(position))
                     .OrderByDescending(r => r.IsSelected)
                     .FirstOrDefault() is { } hit)
        {
            SelectedRule = hit;
            _drag = Drag.Move;
        }
        else if (SelectedRule is { IsSound: false } && picture.Contains(position))
        {
            _drag = Drag.Draw;
        }
        else
        {
            // Leaves _drag at None and takes no capture, so later moves only update the cursor.
            return;
        }

        // Every branch that gets here has a non-null SelectedRule: resize checked it, move just
        // set it, and draw checked it.
        _startRegion = SelectedRule!.Region;
        // Capture keeps move and release events coming once the pointer leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        var picture = Picture;

        if (_drag == Drag.None)
        {
            Cursor = SelectedRule is { IsSound: false } s && CornerAt(BoxRect(s, picture), position) is { } corner
                ? new Cursor(corner is 0 or 2 ? StandardCursorType.TopLeftCorner : StandardCursorType.TopRightCorner)
                : Rules?.Any(r => !r.IsSound && BoxRect(r, picture).Contains(position)) == true
                    ? new Cursor(StandardCursorType.SizeAll)
                    : null;
            return;
        }

        // If the selection is cleared mid-drag, moves are ignored until release.
        if (SelectedRule is not { } rule)
            return;
        var point = ToFraction(position, picture);
        var (x, y, w, h) = _startRegion;
        switch (_drag)
        {
            case Drag.Draw:
                var x1 = Math.Min(_anchor.X, point.X);
                var y1 = Math.Min(_anchor.Y, point.Y);
                var x2 = Math.Max(_anchor.X, point.X);
                var y2 = Math.Max(_anchor.Y, point.Y);
                // Both sides must stay under MinBox to count as a click. Once either side passes
                // it, the thin side is widened to MinBox, so dragging a straight line still makes
                // a box.
                if (x2 - x1 < MinBox && y2 - y1 < MinBox)
                    return; // no real drag yet — a click leaves the region alone
                rule.SetRegion(x1, y1, Math.Max(MinBox, x2 - x1), Math.Max(MinBox, y2 - y1));
                break;
            case Drag.Move:
                // The offset is measured from the anchor and applied to the region captured at
                // press, so moves don't add up across pointer events.
                rule.SetRegion(x + point.X - _anchor.X, y + point.Y - _anchor.Y, w, h);
                break;
            case Drag.Resize:
                // Corner indices follow Corners(): 0 top-left, 1 top-right, 2 bottom-right, 3
                // bottom-left. The grabbed corner's two edges follow the pointer and the opposite
                // edges stay at their position at press.
                var left = _corner is 0 or 3 ? point.X : x;
                var right = _corner is 1 or 2 ? point.X : x + w;
                var top = _corner is 0 or 1 ? point.Y : y;
                var bottom = _corner is 2 or 3 ? point.Y : y + h;
                // Min and Abs let a corner dragged past the opposite edge flip the box instead of
                // giving it a negative size. For example, with x 0.2 and w 0.3, dragging corner 0
                // to x 0.6 gives X 0.5 and width 0.1.
                rule.SetRegion(
                    Math.Min(left, right), Math.Min(top, bottom),
                    Math.Max(MinBox, Math.Abs(right - left)), Math.Max(MinBox, Math.Abs(bottom - top)));
                break;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag == Drag.None)
            return;
        _drag = Drag.None;
        e.Pointer.Capture(null);
    }

    /// <summary>A point in the control as a frame fraction, clamped to the
    /// still — a drag that slides off the picture pins to its edge.</summary>
    private static Point ToFraction(Point point, Rect picture) =>
        picture.Width <= 0 ? default : new Point(
            Math.Clamp((point.X - picture.X) / picture.Width, 0, 1),
            Math.Clamp((point.Y - picture.Y) / picture.Height, 0, 1));

    /// <summary>A rule's region projected onto the still.</summary>
    private static Rect BoxRect(StudioRuleViewModel rule, Rect picture)
    {
        var (x, y, w, h) = rule.Region;
        return new Rect(
            picture.X + x * picture.Width,
            picture.Y + y * picture.Height,
            w * picture.Width,
            h * picture.Height);
    }

    /// <summary>Where a name tag gets painted: preferred spots are above the
    /// box, below it, left of it, and right inside its top edge — the first
    /// one that stays on the still and off every other box. A tag that fits
    /// nowhere falls back inside the top edge.</summary>
    private static Rect TagRect(Rect box, Size size, Rect picture, IReadOnlyList<Rect> others)
    {
        Rect[] spots =
        {
            new(box.X, box.Y - size.Height - 2, size.Width, size.Height),
            new(box.X, box.Bottom + 2, size.Width, size.Height),
            new(box.X - size.Width - 2, box.Y, size.Width, size.Height),
            new(box.X + 2, box.Y + 2, size.Width, size.Height),
        };
        // The fallback is the spot inside the top edge, used even when it overlaps another box or
        // leaves the still.
        return spots.FirstOrDefault(
                   s => picture.Contains(s) && !others.Any(o => o.Intersects(s)),
                   spots[^1]);
    }

    private static Point[] Corners(Rect box) =>
        new[] { box.TopLeft, box.TopRight, box.BottomRight, box.BottomLeft };

    /// <summary>Index of the box corner the point grabs, or null.</summary>
    private static int? CornerAt(Rect box, Point point)
    {
        var corners = Corners(box);
        // The first match wins. On a box under twice CornerGrab across, the grab areas overlap and
        // the lower index takes the point.
        for (var i = 0; i < corners.Length; i++)
            if (Math.Abs(corners[i].X - point.X) <= CornerGrab && Math.Abs(corners[i].Y - point.Y) <= CornerGrab)
                return i;
        return null;
    }
}
