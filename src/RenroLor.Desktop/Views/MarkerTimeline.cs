using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

/// <summary>
/// The player's scrub row: a play-head on a thin grey track, with chapter markers drawn as
/// small ticks behind the thumb. Draws itself rather than sitting on a Slider so the
/// track can carry markers without fighting the control's own rendering or mouse handling.
///
/// Trim mode adds a scrub band between two draggable handles. Edits go through
/// <see cref="TrimStart"/> and <see cref="TrimEnd"/>.
/// </summary>
internal sealed class MarkerTimeline : Control
{
    /// <summary>
    /// TwoWay so values written by drags reach the bound source without an explicit binding mode.
    /// </summary>
    public static readonly StyledProperty<double> PositionProperty =
        AvaloniaProperty.Register<MarkerTimeline, double>(nameof(Position), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> DurationProperty =
        AvaloniaProperty.Register<MarkerTimeline, double>(nameof(Duration));

    public static readonly StyledProperty<IReadOnlyList<MarkerViewModel>?> MarkersProperty =
        AvaloniaProperty.Register<MarkerTimeline, IReadOnlyList<MarkerViewModel>?>(nameof(Markers));

    public static readonly StyledProperty<bool> IsTrimmingProperty =
        AvaloniaProperty.Register<MarkerTimeline, bool>(nameof(IsTrimming));

    /// <summary>
    /// Also TwoWay: handle drags write here.
    /// </summary>
    public static readonly StyledProperty<double> TrimStartProperty =
        AvaloniaProperty.Register<MarkerTimeline, double>(nameof(TrimStart), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> TrimEndProperty =
        AvaloniaProperty.Register<MarkerTimeline, double>(nameof(TrimEnd), defaultBindingMode: BindingMode.TwoWay);

    private const double TrackHeight = 6;
    private const double HandleWidth = 6;   // Width of the trim handles
    private const double HandleHeight = 26; // Height of the trim handles
    private const double HandleGrab = 10;   // Extra mouse area for easier grab
    private const double MarkerWidth = 4;   // Width of the marker ticks
    private const double MarkerHeight = 18; // Height of the marker ticks
    private const double ThumbRadius = 8;   // Play-head thumb radius

    // Hard-coded because they are static drawing assets used from static initialisers; the
    // themed accents (AccentBrush, markers) are read live in Render instead.
    private static readonly IBrush TrackBrush = new SolidColorBrush(Color.Parse("#2C2E35"));
    private static readonly IBrush ThumbBrush = Brushes.White;
    private static readonly IPen ThumbOutline = new Pen(new SolidColorBrush(Color.Parse("#0B0C0E")), 2);
    private static readonly IPen MarkerOutline = new Pen(new SolidColorBrush(Color.Parse("#CC0C0D10")), 1.5);

    private static readonly IBrush FallbackPlayedBrush = new SolidColorBrush(Color.Parse("#FFC21A"));

    // Trim overlay colours: areas outside the band are darkened; the band is highlighted.
    private static readonly IBrush TrimOutsideBrush = new SolidColorBrush(Color.Parse("#B30C0D10"));
    private static readonly IBrush TrimRangeBrush = new SolidColorBrush(Color.Parse("#1FFFC21A"));
    private static readonly IBrush HandleBrush = new SolidColorBrush(Color.Parse("#FFC21A"));

    static MarkerTimeline()
    {
        // Any change to these properties triggers a redraw; Markers only redraws when the list
        // instance is replaced.
        AffectsRender<MarkerTimeline>(PositionProperty, DurationProperty, MarkersProperty,
            IsTrimmingProperty, TrimStartProperty, TrimEndProperty);
        // Only the default, so styles or local values can still set a different cursor.
        CursorProperty.OverrideDefaultValue<MarkerTimeline>(new Cursor(StandardCursorType.Hand));
    }

    public MarkerTimeline()
    { }

    /// <summary>Current play-head position in seconds.</summary>
    public double Position
    {
        get => GetValue(PositionProperty);
        set => SetValue(PositionProperty, value);
    }

    /// <summary>Total length in seconds; zero disables seeking.</summary>
    public double Duration
    {
        get => GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    /// <summary>The timeline's markers, in any order; they are drawn as given.</summary>
    public IReadOnlyList<MarkerViewModel>? Markers
    {
        get => GetValue(MarkersProperty);
        set => SetValue(MarkersProperty, value);
    }

    /// <summary>Enables trim handles and the keep-band overlay when true.</summary>
    public bool IsTrimming
    {
        get => GetValue(IsTrimmingProperty);
        set => SetValue(IsTrimmingProperty, value);
    }

    /// <summary>Draggable trim start, in seconds; only meaningful when <see cref="IsTrimming"/> is true.</summary>
    public double TrimStart
    {
        get => GetValue(TrimStartProperty);
        set => SetValue(TrimStartProperty, value);
    }

    /// <summary>Draggable trim end, in seconds; only meaningful when <see cref="IsTrimming"/> is true.</summary>
    public double TrimEnd
    {
        get => GetValue(TrimEndProperty);
        set => SetValue(TrimEndProperty, value);
    }

    /// <summary>
    /// Width falls back to 200 when the parent offers unbounded space; height is always 32.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width, 32);

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        var width = bounds.Width - ThumbRadius * 2;
        // Controls narrower than two thumb radii (16 px) draw nothing at all.
        if (width <= 0)
            return;

        var center = bounds.Height / 2;
        var left = ThumbRadius; // Track runs between the thumb's own radii at the extremes.
        // Zero Duration pins the play-head at the left; positions outside 0..Duration clamp to the
        // ends. With Position 30, Duration 120 and width 184, the thumb sits at 8 + 46 = 54.
        var fraction = Duration > 0 ? Math.Clamp(Position / Duration, 0, 1) : 0;

        // Background: a full-width track with marker ticks sitting above it, then the played
        // portion in the accent.
        context.FillRectangle(Brushes.Transparent, new Rect(bounds.Size));
        var track = new Rect(left, center - TrackHeight / 2, width, TrackHeight);
        context.DrawRectangle(TrackBrush, null, track);

        if (fraction > 0)
        {
            // The played bar is never narrower than HandleWidth, so a tiny nonzero position still
            // shows.
            var played = track.WithWidth(Math.Max(HandleWidth, width * fraction));
            var accentBrush = this.TryFindResource("AccentBrush", out var value) && value is IBrush brush
                ? brush
                : FallbackPlayedBrush;
            context.DrawRectangle(accentBrush, null, played);
        }

        // Marker ticks sit proud of the track so they read as a separate layer and the
        // track-versus-played contrast stays clean.
        if (Markers is { } markers && Duration > 0)
        {
            foreach (var marker in markers)
            {
                // Markers outside 0..Duration are pinned to the nearest end of the track rather
                // than drawn off it.
                var x = left + width * Math.Clamp(marker.Seconds / Duration, 0, 1);
                var tick = new Rect(x - MarkerWidth / 2, center - MarkerHeight / 2, MarkerWidth, MarkerHeight);
                context.DrawRectangle(marker.Brush, MarkerOutline, tick);
            }
        }

        // Trim state. Outside the keep-band gets a dark wash so the handles stand out
        // clearly against any background. The handles are drawn whenever trimming is
        // active, not just fleetingly while being dragged.
        if (IsTrimming && Duration > 0)
        {
            var trimStart = left + width * Math.Clamp(TrimStart / Duration, 0, 1);
            var trimEnd = left + width * Math.Clamp(TrimEnd / Duration, 0, 1);

            // The band spans the full bounds width, starting at 0, so the wash also covers the
            // ThumbRadius margins at each end.
            var band = new Rect(0, center - HandleHeight / 2, bounds.Width, HandleHeight);

            // Dark wash over the part of the timeline that will be discarded.
            context.FillRectangle(TrimOutsideBrush, band.WithWidth(trimStart));
            context.FillRectangle(TrimOutsideBrush, new Rect(trimEnd, band.Y, bounds.Width - trimEnd, band.Height));

            // The keep band itself gets an amber wash and a stronger outline.
            context.DrawRectangle(
                TrimRangeBrush,
                new Pen(HandleBrush, 1.5),
                new Rect(trimStart, band.Y, trimEnd - trimStart, band.Height),
                4, 4
            );

            // Handles are a solid accent bar standing above the band, always drawn while
            // trimming: the play-head thumb sits on top of them.
            foreach (var handle in new[] { trimStart, trimEnd })
                context.DrawRectangle(HandleBrush, null, new Rect(
                    handle - HandleWidth / 2, band.Y - 2, HandleWidth, band.Height + 4), 3, 3);
        }

        // Play-head: outlined so it survives any track or accent colour behind it.
        var thumb = new Point(left + width * fraction, center);
        // A 5 by 22 bar whose top is ThumbRadius + 3 above center, which centres it vertically on
        // the track.
        context.DrawRectangle(ThumbBrush, ThumbOutline, new Rect(
            thumb.X - 2.5, center - ThumbRadius - 3,
            5, 22));
    }

    private enum Drag { None, Seek, TrimStart, TrimEnd }

    /// <summary>Which handle a drag is currently moving, or <see cref="Drag.Seek"/> for a plain scrub.</summary>
    private Drag _drag;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        var x = e.GetPosition(this).X;
        _drag = HandleAt(x);
        // Capture keeps move and release events arriving when the pointer leaves the bounds
        // mid-drag.
        e.Pointer.Capture(this);

        // Snapping happens only on the initial press; the moves that follow in a drag pass snap:
        // false so scrubbing stays continuous.
        if (_drag is Drag.Seek)
            SeekTo(x, snap: true);

        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        var x = e.GetPosition(this).X;
        // With no press in progress (_drag is None), hover moves fall through and change nothing.
        switch (_drag)
        {
            case Drag.Seek:
                SeekTo(x, snap: false);
                break;

            case Drag.TrimStart:
                // Position follows whichever trim handle is being dragged, so the play-head sits
                // on that handle.
                TrimStart = SecondsAt(x);
                Position = TrimStart;
                break;

            case Drag.TrimEnd:
                TrimEnd = SecondsAt(x);
                Position = TrimEnd;
                break;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Capture is released only when a press set a drag, so releases that follow a
        // non-left-button press are ignored.
        if (_drag is Drag.None)
            return;

        _drag = Drag.None;
        e.Pointer.Capture(null);
    }

    /// <summary>The timeline position, in seconds, under a given pointer x.</summary>
    private double SecondsAt(double x)
    {
        var width = Bounds.Width - ThumbRadius * 2;
        if (width <= 0 || Duration <= 0)
            return 0;

        // The track starts ThumbRadius in, so with Bounds.Width 216 (width 200), x = 8 maps to 0
        // and x = 208 to Duration; anything outside clamps.
        return Math.Clamp((x - ThumbRadius) / width, 0, 1) * Duration;
    }

    /// <summary>The trim handle under <paramref name="x"/>, or <see cref="Drag.Seek"/> when none is grabbed.</summary>
    private Drag HandleAt(double x)
    {
        if (!IsTrimming || Duration <= 0)
            return Drag.Seek;

        var width = Bounds.Width - ThumbRadius * 2;
        var trimStart = ThumbRadius + width * Math.Clamp(TrimStart / Duration, 0, 1);
        var trimEnd = ThumbRadius + width * Math.Clamp(TrimEnd / Duration, 0, 1);

        // More than HandleGrab (10 px) from both handles counts as a plain scrub, even while
        // trimming.
        if (Math.Min(Math.Abs(x - trimStart), Math.Abs(x - trimEnd)) > HandleGrab)
            return Drag.Seek;

        // The nearer handle wins; on a tie the start is taken when the pointer is left of it.
        return Math.Abs(x - trimStart) < Math.Abs(x - trimEnd)
               || (Math.Abs(x - trimStart) == Math.Abs(x - trimEnd) && x < trimStart)
            ? Drag.TrimStart
            : Drag.TrimEnd;
    }

    /// <summary>Sets <see cref="Position"/>, optionally snapping to the nearest marker.</summary>
    private void SeekTo(double x, bool snap)
    {
        var width = Bounds.Width - ThumbRadius * 2;
        if (width <= 0 || Duration <= 0)
            return;

        var seconds = SecondsAt(x);
        if (snap && Markers is { } markers)
        {
            var nearest = markers.MinBy(m => Math.Abs(m.Seconds - seconds));
            // Converts the seconds gap to pixels so snapping has the same reach at any zoom. With
            // Duration 100 and width 200, a marker 2 s away is 4 px off and is taken; one 4 s away
            // is 8 px off and is not.
            if (nearest != null && Math.Abs(nearest.Seconds - seconds) / Duration * width <= 6)
                seconds = nearest.SeekSeconds;
        }

        Position = seconds;
    }
}
