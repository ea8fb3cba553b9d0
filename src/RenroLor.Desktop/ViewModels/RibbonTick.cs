using Avalonia.Media;
using RenroLor.Desktop.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One mark on a clip's ribbon: Fraction is where along the clip it belongs, 0 at the start and 1 at the end.</summary>
public sealed record RibbonTick(double Fraction, IBrush Brush)
{
    /// <summary>The events of one clip, placed along its length (empty when the length is unknown).</summary>
    internal static IReadOnlyList<RibbonTick> For(IEnumerable<ClipEvent> events, double seconds) =>
        !(seconds > 0)
            ? new List<RibbonTick>()
            : events.Select(e => new RibbonTick(e.Time / seconds, EventKinds.Brush(e.Type))).ToList();
}
