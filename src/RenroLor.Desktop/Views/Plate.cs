/*
 * Draws a panel whose top-left and bottom-right corners are cut off diagonally. It can also draw
 * an optional triangle marker in the top-left cut and small L-shaped brackets at the two square
 * corners. Both arrange and render clamp Cut to half the smaller side. The outline geometry is
 * cached and rebuilt only when the size, cut or stroke inset changes. With ClipContent set,
 * ArrangeOverride clips the child to the same cut outline, shifted into the child's own
 * coordinates. Hit testing ignores the cut corners and accepts the whole bounds rectangle whenever
 * Background is set.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;

namespace RenroLor.Desktop.Views;

internal sealed class Plate : Decorator, ICustomHitTest
{
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<Plate, IBrush?>(nameof(Background));

    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        AvaloniaProperty.Register<Plate, IBrush?>(nameof(BorderBrush));

    public static readonly StyledProperty<double> BorderThicknessProperty =
        AvaloniaProperty.Register<Plate, double>(nameof(BorderThickness), 1.0);

    public static readonly StyledProperty<double> CutProperty =
        AvaloniaProperty.Register<Plate, double>(nameof(Cut), 10.0);

    public static readonly StyledProperty<IBrush?> MarkerProperty =
        AvaloniaProperty.Register<Plate, IBrush?>(nameof(Marker));

    public static readonly StyledProperty<IBrush?> BracketsProperty =
        AvaloniaProperty.Register<Plate, IBrush?>(nameof(Brackets));

    public static readonly StyledProperty<bool> ClipContentProperty =
        AvaloniaProperty.Register<Plate, bool>(nameof(ClipContent));

    /// <summary>
    /// Single-entry cache for Shape; while _shape is null the first call always builds a geometry.
    /// </summary>
    private StreamGeometry? _shape;
    private Size _shapeSize;
    private double _shapeCut = -1;
    private double _shapeInset = -1;

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public IBrush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public double BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    public double Cut
    {
        get => GetValue(CutProperty);
        set => SetValue(CutProperty, value);
    }

    public IBrush? Marker
    {
        get => GetValue(MarkerProperty);
        set => SetValue(MarkerProperty, value);
    }

    public IBrush? Brackets
    {
        get => GetValue(BracketsProperty);
        set => SetValue(BracketsProperty, value);
    }

    public bool ClipContent
    {
        get => GetValue(ClipContentProperty);
        set => SetValue(ClipContentProperty, value);
    }

    static Plate()
    {
        // Changes to these properties trigger a redraw. ClipContent is not among them; it is only
        // read during arrange.
        AffectsRender<Plate>(BackgroundProperty, BorderBrushProperty, BorderThicknessProperty,
            CutProperty, MarkerProperty, BracketsProperty);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);
        if (ClipContent && Child is { } child)
        {
            // The clamp keeps the two diagonals from crossing; for Cut 10 on a 16×30 plate, cut =
            // min(10, 8) = 8.
            var cut = Math.Min(Cut, Math.Min(size.Width, size.Height) / 2);
            // Clip is applied in the child's coordinate space, so every plate point is shifted by
            // the child's offset; with the child at (4,4), the corner (cut,0) becomes (cut-4,-4).
            var offset = new Vector(child.Bounds.X, child.Bounds.Y);

            var clip = new StreamGeometry();
            using (var ctx = clip.Open())
            {
                ctx.BeginFigure(new Point(cut, 0) - offset, true);
                ctx.LineTo(new Point(size.Width, 0) - offset);
                ctx.LineTo(new Point(size.Width, size.Height - cut) - offset);
                ctx.LineTo(new Point(size.Width - cut, size.Height) - offset);
                ctx.LineTo(new Point(0, size.Height) - offset);
                ctx.LineTo(new Point(0, cut) - offset);
                ctx.EndFigure(true);
            }
            child.Clip = clip;
        }
        return size;
    }

    /// <summary>
    /// Accepts any point inside the full rectangle, including the cut corners, but only when
    /// Background is non-null; a transparent brush still counts.
    /// </summary>
    public bool HitTest(Point point)
        => Background is not null && new Rect(Bounds.Size).Contains(point);

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
            return;

        var cut = Math.Min(Cut, Math.Min(size.Width, size.Height) / 2);
        // A stroke is drawn only when a brush is set and the thickness is positive; otherwise
        // border is 0 and the fill has no pen.
        var border = BorderBrush is not null && BorderThickness > 0 ? BorderThickness : 0;

        // A pen stroke is centred on the path, so the outline is inset by half the thickness to
        // keep the stroke inside the bounds.
        context.DrawGeometry(Background,
            border > 0 ? new Pen(BorderBrush, border) : null,
            Shape(size, cut, border / 2));

        var marker = Marker;
        // The marker sits in the area removed by the top-left cut. Its legs are cut-3, leaving a
        // gap to the diagonal; with cut 10 the triangle spans (0,0)-(7,0)-(0,7).
        if (marker is not null && cut >= 6)
        {
            var size3 = cut - 3;
            var triangle = new StreamGeometry();
            using (var ctx = triangle.Open())
            {
                ctx.BeginFigure(new Point(0, 0), true);
                ctx.LineTo(new Point(size3, 0));
                ctx.LineTo(new Point(0, size3));
                ctx.EndFigure(true);
            }
            context.DrawGeometry(marker, null, triangle);
        }

        var brackets = Brackets;
        // Brackets appear only when both sides exceed 40. Each bracket is a 9×1 bar plus a 1×9 bar
        // forming an L in the top-right and bottom-left corners, the two that are not cut.
        if (brackets is not null && size.Width > 40 && size.Height > 40)
        {
            var (w, h) = (size.Width, size.Height);
            context.FillRectangle(brackets, new Rect(w - 9, 0, 9, 1));
            context.FillRectangle(brackets, new Rect(w - 1, 0, 1, 9));
            context.FillRectangle(brackets, new Rect(0, h - 1, 9, 1));
            context.FillRectangle(brackets, new Rect(0, h - 9, 1, 9));
        }
    }

    private StreamGeometry Shape(Size size, double cut, double inset)
    {
        // A cached geometry is reused only when size, cut and inset all match exactly.
        if (_shape is not null && size == _shapeSize && cut == _shapeCut && inset == _shapeInset)
            return _shape;

        var (left, top, right, bottom) = (inset, inset, size.Width - inset, size.Height - inset);
        // The notch shrinks by 0.4 of the inset and never goes below 0; for cut 10 and thickness
        // 2, inset is 1 and notch is 9.6.
        var notch = Math.Max(0, cut - inset * 0.4);

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(left + notch, top), true);
            ctx.LineTo(new Point(right, top));
            ctx.LineTo(new Point(right, bottom - notch));
            ctx.LineTo(new Point(right - notch, bottom));
            ctx.LineTo(new Point(left, bottom));
            ctx.LineTo(new Point(left, top + notch));
            ctx.EndFigure(true);
        }

        _shape = geometry;
        _shapeSize = size;
        _shapeCut = cut;
        _shapeInset = inset;
        return geometry;
    }
}
