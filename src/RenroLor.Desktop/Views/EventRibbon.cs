using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

/// <summary>
/// Horizontal strip with one tick per event, each drawn in its own brush at its
/// relative position, over a thin dark track.
/// </summary>
internal sealed class EventRibbon : Control
{
    public static readonly StyledProperty<IReadOnlyList<RibbonTick>?> TicksProperty =
        AvaloniaProperty.Register<EventRibbon, IReadOnlyList<RibbonTick>?>(nameof(Ticks));

    /// <summary>
    /// The events to show, each with its position as a fraction of the
    /// strip and its colour.
    /// </summary>
    public IReadOnlyList<RibbonTick>? Ticks
    {
        get => GetValue(TicksProperty);
        set => SetValue(TicksProperty, value);
    }

    static EventRibbon()
    {
        // Only assigning a new list redraws the strip; changing the same list in place does not.
        AffectsRender<EventRibbon>(TicksProperty);
    }

    /// <summary>
    /// Under unbounded width it asks for 120, and with no Height set it asks for 10.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 120 : availableSize.Width,
            double.IsNaN(Height) ? 10 : Height);

    static readonly IBrush TrackBrush = new SolidColorBrush(Color.Parse("#2C2E35"));

    /// <summary>One tick's width.</summary>
    private const double TickWidth = 3;

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width;
        double height = Bounds.Height;
        if (width <= TickWidth || height <= 0)
            return;

        // A rounded track a quarter of the height across the full width,
        // behind the ticks.
        double fibre = Math.Max(2, height / 4);
        context.DrawRectangle(TrackBrush, null,
            new Rect(0, (height - fibre) / 2, width, fibre),
            fibre / 2, fibre / 2);

        if (Ticks is null) return;
        foreach (var tick in Ticks)
        {
            // Scaling by width minus TickWidth keeps each tick fully inside the strip, and
            // out-of-range fractions are pinned to the ends. With a width of 103, a fraction of 1
            // puts the tick at 100–103.
            double x = (width - TickWidth) * Math.Clamp(tick.Fraction, 0, 1);
            context.DrawRectangle(tick.Brush, null, new Rect(x, 0, TickWidth, height));
        }
    }
}
