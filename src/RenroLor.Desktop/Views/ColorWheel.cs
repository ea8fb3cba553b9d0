/*
 * Renders an HSV picker where pointer drags and arrow keys set Hue in degrees (0 at the top,
 * increasing clockwise) and Saturation as a fraction of the disc radius, while Brightness only
 * changes the disc colours. Render draws a cached disc bitmap, optional hue ticks, a corner-tick
 * marker placed by PointFor and a hue spoke in the outer band. A left press captures the pointer
 * and starts a drag that Pick updates on each move; release or capture loss ends it and raises
 * Committed once. Each handled key raises Committed at once. The control owns the disc bitmap,
 * replaces it when size or brightness changes and disposes it on detach.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Views;

/// <summary>
/// HSV colour wheel: hue by angle, saturation by distance from the centre, value held at
/// <see cref="Brightness"/>.
/// </summary>
internal sealed class ColorWheel : Control
{
    public static readonly StyledProperty<double> HueProperty =
        AvaloniaProperty.Register<ColorWheel, double>(nameof(Hue), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> SaturationProperty =
        AvaloniaProperty.Register<ColorWheel, double>(nameof(Saturation), 1, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> BrightnessProperty =
        AvaloniaProperty.Register<ColorWheel, double>(nameof(Brightness), 1, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>Colour for the hue ticks; none are drawn when it is null.</summary>
    public static readonly StyledProperty<IBrush?> TickBrushProperty =
        AvaloniaProperty.Register<ColorWheel, IBrush?>(nameof(TickBrush));

    private WriteableBitmap? _disc;
    /// <summary>
    /// Pixel size and brightness the cached disc was built for; Render compares against it to
    /// decide whether to rebuild.
    /// </summary>
    private (int Size, double Brightness) _discKey;
    /// <summary>
    /// Set only by a left-button press; it gates Pick on moves and makes sure a drag raises
    /// Committed only once.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// Width in DIPs of the band kept outside the disc for ticks and the hue spoke.
    /// </summary>
    private const double Ring = 12;

    static ColorWheel()
    {
        // A change to any of these four properties triggers a redraw.
        AffectsRender<ColorWheel>(HueProperty, SaturationProperty, BrightnessProperty, TickBrushProperty);
        FocusableProperty.OverrideDefaultValue<ColorWheel>(true);
    }

    public ColorWheel() => Cursor = new Cursor(StandardCursorType.Cross);

    public double Hue { get => GetValue(HueProperty); set => SetValue(HueProperty, value); }
    public double Saturation { get => GetValue(SaturationProperty); set => SetValue(SaturationProperty, value); }
    public double Brightness { get => GetValue(BrightnessProperty); set => SetValue(BrightnessProperty, value); }
    public IBrush? TickBrush { get => GetValue(TickBrushProperty); set => SetValue(TickBrushProperty, value); }

    /// <summary>
    /// Raised when a drag ends, and after every handled key press.
    /// </summary>
    public event EventHandler? Committed;

    /// <summary>
    /// Example: 200×150 bounds give 75 − 12 = 63; bounds too small for the ring give 0.
    /// </summary>
    private double Radius => Math.Max(0, Math.Min(Bounds.Width, Bounds.Height) / 2 - Ring);
    private Point Centre => new(Bounds.Width / 2, Bounds.Height / 2);

    public override void Render(DrawingContext context)
    {
        double r = Radius;
        // Pick uses the same 4 DIP cutoff, so a wheel too small to draw takes no input either.
        if (r < 4) return;
        var centre = Centre;

        // Drawn at device resolution and cached against size and brightness, so the disc is
        // rebuilt only when one of them changes.
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Example: r = 63 at scaling 1.5 gives 189 pixels, which DrawImage then fits into 126
        // DIPs.
        int size = (int)Math.Ceiling(r * 2 * scale);
        if (_disc is null || _discKey != (size, Brightness))
        {
            _disc?.Dispose();
            _disc = DrawDisc(size, Brightness);
            _discKey = (size, Brightness);
        }
        context.DrawImage(_disc, new Rect(centre.X - r, centre.Y - r, r * 2, r * 2));

        var tick = TickBrush;
        if (tick is not null)
        {
            var hueTicks = new Pen(tick);
            // 72 ticks, 5° apart; every sixth tick (every 30°) is major and reaches 11 DIPs past
            // the radius instead of 7.
            for (int step = 0; step < 72; step++)
            {
                // Anchored at 12 o'clock (hue 0).
                double a = (step * 5 - 90) * Math.PI / 180;
                bool major = step % 6 == 0;
                double inner = r + 3;
                double outer = r + (major ? Ring - 1 : 7);
                var dir = new Vector(Math.Cos(a), Math.Sin(a));
                context.DrawLine(hueTicks, centre + dir * inner, centre + dir * outer);
            }
        }

        var p = PointFor(Hue, Saturation);
        // The wider dark pen goes first, so the white pen drawn over it keeps a dark edge.
        var halo = new Pen(new SolidColorBrush(Color.Parse("#0B0C0E")), 3);
        var mark = new Pen(Brushes.White, 1.5);
        foreach (var pen in new[] { halo, mark })
        {
            // Corner ticks rather than a ring, which keeps it readable on any hue underneath.
            context.DrawLine(pen, p + new Vector(-7, -7), p + new Vector(-3, -7));
            context.DrawLine(pen, p + new Vector(-7, -7), p + new Vector(-7, -3));
            context.DrawLine(pen, p + new Vector(7, -7), p + new Vector(3, -7));
            context.DrawLine(pen, p + new Vector(7, -7), p + new Vector(7, -3));
            context.DrawLine(pen, p + new Vector(-7, 7), p + new Vector(-3, 7));
            context.DrawLine(pen, p + new Vector(-7, 7), p + new Vector(-7, 3));
            context.DrawLine(pen, p + new Vector(7, 7), p + new Vector(3, 7));
            context.DrawLine(pen, p + new Vector(7, 7), p + new Vector(7, 3));
        }

        // A spoke to the edge shows hue even when saturation is near zero, where the point
        // itself sits on top of the centre and says very little.
        double a2 = (Hue - 90) * Math.PI / 180;
        var dir2 = new Vector(Math.Cos(a2), Math.Sin(a2));
        // The spoke lies in the ring band, from r + 2 to r + Ring.
        context.DrawLine(new Pen(Brushes.White, 2), centre + dir2 * (r + 2), centre + dir2 * (r + Ring));
    }

    private Point PointFor(double hue, double saturation)
    {
        double a = (hue - 90) * Math.PI / 180;
        // Saturation is clamped so an out-of-range bound value still puts the marker inside the
        // disc. Example: hue 90, saturation 0.5 gives a point half a radius right of centre.
        return Centre + new Vector(Math.Cos(a), Math.Sin(a)) * (Math.Clamp(saturation, 0, 1) * Radius);
    }

    private void Pick(Point p)
    {
        double r = Radius;
        if (r < 4) return;
        var d = p - Centre;
        // Adding 90° puts hue 0 at the top. Example: straight up, Atan2 gives −90, so the hue is
        // 0; straight down gives 180. Only the upper-left quadrant comes out negative, for example
        // −135 + 90 = −45, which becomes 315.
        double angle = Math.Atan2(d.Y, d.X) * 180 / Math.PI + 90;
        if (angle < 0) angle += 360;
        // Rounding to 0.1° can yield 360.0 near the top, and the modulo folds that to 0.
        Hue = Math.Round(angle, 1) % 360;
        // Points in the ring or outside the disc clamp to full saturation.
        Saturation = Math.Round(Math.Clamp(Math.Sqrt(d.X * d.X + d.Y * d.Y) / r, 0, 1), 3);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Other buttons leave the event unhandled and start no drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragging = true;
        // Capture keeps moves arriving after the pointer leaves the bounds.
        e.Pointer.Capture(this);
        Pick(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) Pick(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_dragging) return;
        _dragging = false;
        // _dragging is already false, so if releasing capture raises capture lost, that handler
        // returns early and Committed is not raised twice.
        e.Pointer.Capture(null);
        Committed?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // If capture is lost mid-drag, the drag still ends and commits the last picked value.
        if (!_dragging) return;
        _dragging = false;
        Committed?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Hue moves in degrees and saturation in hundredths, so step 2 changes saturation by 0.02.
        int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 2;
        switch (e.Key)
        {
            // Adding 360 keeps the result non-negative: hue 1 minus 2 gives 359.
            case Key.Left: Hue = (Hue - step + 360) % 360; break;
            case Key.Right: Hue = (Hue + step) % 360; break;
            case Key.Up: Saturation = Math.Min(1, Saturation + step / 100.0); break;
            case Key.Down: Saturation = Math.Max(0, Saturation - step / 100.0); break;
            // Unhandled keys return before Committed is raised.
            default: return;
        }
        e.Handled = true;
        Committed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The hue/saturation disc at <paramref name="brightness"/>, over transparency.</summary>
    private static WriteableBitmap DrawDisc(int size, double brightness)
    {
        // Premultiplied alpha, so below each colour channel is scaled by edge coverage as well as
        // alpha.
        var bitmap = new WriteableBitmap(new PixelSize(size, size), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
        using var fb = bitmap.Lock();
        double centre = size / 2.0;
        for (int y = 0; y < size; y++)
        {
            unsafe
            {
                // Rows are addressed through RowBytes because the stride may exceed size × 4.
                uint* row = (uint*)((byte*)fb.Address + (y * fb.RowBytes));
                for (int x = 0; x < size; x++)
                {
                    // Samples at the pixel centre, hence the 0.5 offsets.
                    double dx = x + 0.5 - centre, dy = y + 0.5 - centre;
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    // Anti-alias the edge instead of leaving a jagged rim.
                    double cover = Math.Clamp(centre - dist, 0, 1);
                    if (cover <= 0) { row[x] = 0; continue; }
                    // Uses the same angle mapping as Pick and PointFor, so the colour under the
                    // marker matches the picked hue. Dist/centre stays below 1 here because cover
                    // > 0.
                    var c = AccentThemes.Legible(AdaptiveLook.FromHsv(Math.Atan2(dy, dx) * 180 / Math.PI + 90, dist / centre, brightness));
                    uint a = (uint)Math.Round(cover * 255);
                    // In little-endian memory, this value stores bytes in B, G, R, A order,
                    // matching Bgra8888.
                    row[x] = (a << 24)
                        | ((uint)(c.R * cover) << 16) | ((uint)(c.G * cover) << 8) | (uint)(c.B * cover);
                }
            }
        }
        return bitmap;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Clearing _disc makes Render rebuild the disc if the control is attached again.
        _disc?.Dispose();
        _disc = null;
    }
}
