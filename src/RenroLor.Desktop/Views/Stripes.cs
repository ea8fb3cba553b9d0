/*
 * Fills its bounds with parallel diagonal stripes rising at 45° from bottom-left to top-right.
 * Each stripe is a parallelogram Spacing/2 wide horizontally and repeats every Spacing. Nothing is
 * drawn when Fill is null or Spacing is below 2. The geometry is rebuilt on every render and
 * clipped to the bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

internal sealed class Stripes : Control
{
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<Stripes, IBrush?>(nameof(Fill));

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<Stripes, double>(nameof(Spacing), 8.0);

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    static Stripes() =>
        AffectsRender<Stripes>(FillProperty, SpacingProperty);

    public override void Render(DrawingContext context)
    {
        if (Fill is null || Spacing < 2)
            return;

        var (width, height) = Bounds.Size;
        var shift = Spacing / 2;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Starting at -height lets stripes whose bottom lies left of the control still cover
            // its top-left area. For height 20, width 50 and spacing 8, x runs -20, -12, …, 44,
            // giving 9 stripes.
            for (double x = -height; x < width; x += Spacing)
            {
                ctx.BeginFigure(new Point(x, height), true);
                ctx.LineTo(new Point(x + height, 0));
                ctx.LineTo(new Point(x + height + shift, 0));
                ctx.LineTo(new Point(x + shift, height));
                ctx.EndFigure(true);
            }
        }

        // The last stripes reach past the right edge, up to x + height + shift, so the clip trims
        // them to the control.
        using var _ = context.PushClip(new Rect(Bounds.Size));
        context.DrawGeometry(Fill, null, geometry);
    }
}
