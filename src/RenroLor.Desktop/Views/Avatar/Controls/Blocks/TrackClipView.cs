using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using RenroLor.Desktop.ViewModels;
using RenroLor.Services.Color;
using Vector = Avalonia.Vector;
using static System.Math;

namespace RenroLor.Desktop.Views.Avatar.Controls.Blocks;

/// <summary>
/// One detected moment, drawn as a coloured box on its row: the span of the witness's labels that all
/// agreed.  Clicking it jumps the video there; on the boundary frames it shows the style's editable
/// opening and closing objects, which we never re-detect anyway.
/// </summary>
public partial class TrackClipView : Control
{
    public MatchClip? Clip { get; set; }
    public TimeRuler? Ruler { get; set; }
    public double RowH { get; set; } = 30;

    /// <summary>
    /// Set by the player view: where a clip "lands" when you move it, chosen the moment you grab it,
    /// from the shape of the convergence around the spot - end on the closing photo, begin on the
    /// opening, the claim boundary on a claim, the rise on a rising streak, the middle otherwise.
    /// Signature: (style, timeSec, roundToPhoto) -> snapped time.
    /// </summary>
    public Func<string?, double, bool, double>? SnapClip { get; set; }

    /// <summary>The chip this is selected for, shown boxed like a clip.</summary>
    public Chip? SelectedChip { get; set; }

    public override void Render(DrawingContext ctx)
    {
        // Nothing is drawn until both a clip and a ruler are set, because every x position comes
        // from the ruler.
        if (Clip is not { } clip || Ruler is null) return;

        double x0 = Ruler.SecToX(clip.TimeSec), x1 = Ruler.SecToX(clip.TimeSec + clip.Extent);

        if (SelectedChip is not null)
        {
            // Header-meta chips carry no Style; they're middle marks.
            int idx = clip.Items.IndexOf(SelectedChip);
            // The chip box starts at the first item's time and ends at the last item's SecAt(idx).
            // IndexOf gives -1 for a chip not in the list, so idx is clamped to 0.
            double x = Ruler.SecToX(clip.Items[0].TimeSec);
            double right = Ruler.SecToX(clip.Items[^1].SecAt(Math.Max(0, idx)));
            DrawChip(ctx, x, right - x, clip.Top, clip.Bottom - clip.Top,
                SelectedChip.Style is { Length: > 0 } s ? ClipColors.For(s) : null,
                SelectedChip.Detail is "closing" or "opening" ? SelectedChip.Detail : null);
            DrawFaces(ctx, x, right, clip.Top, clip.Bottom);
            return;
        }

        // The width is held to at least 1 pixel, so a zero-extent clip still shows as a sliver.
        DrawClip(ctx, x0, Math.Max(1, x1 - x0), clip.Top, clip.Bottom - clip.Top, clip.Style, clip.Known,
            clip.ShowClosing, clip.ShowOpening);
        if (clip.ShowClosing && clip.Items.Count > 0)
            ctx.DrawImage(RenroLor.Desktop.Services.OsIcons.AppFavicon(clip.Camera ?? ""),
                new Rect(x0 - 10 - CELL, clip.Top + (clip.Bottom - clip.Top - CELL) / 2, CELL, CELL));
    }

    #region "Interaction"

    bool _dragging, _maybeClick, _pressed;
    double _pressX, _pressY;
    double? _pressedSec;
    public PointerPressedEventArgs? LastDown;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var p = e.GetPosition(this);

        // Once a drag has started, only the drop time is tracked. Returning here skips the
        // threshold test below.
        if (_dragging && Clip is { Chip: null } clip)
        {
            DragSec = Ruler!.XToSec(p.X);
            return;
        }

        // Only horizontal travel past DragPx turns a press into a drag. Vertical movement never
        // does.
        if (_maybeClick && Abs(p.X - _pressX) > DragPx)
        {
            _dragging = true;
            _maybeClick = false;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (Clip is not { } clip) return;
        if (_dragging)
        {
            // The project is updated only if a drop time was recorded. All drag state is cleared
            // either way.
            if (DragSec is { } sec) SetProject?.Invoke(clip.Data);
            DragSec = null;
            _dragging = false;
            _pressed = false;
            return;
        }

        var p = e.GetPosition(this);
        if (Abs(p.X - _pressX) > DragPx) { _maybeClick = false; }   // moved: a drag or Select-mode image drag owns it
        else if (_maybeClick)
        {
            // The jump uses the time captured at press, so small jitter before release doesn't
            // shift it. If no ruler existed at press, it falls back to the press x.
            SelectSeconds?.Invoke(_pressedSec ?? Ruler!.XToSec(_pressX));
            NotifySeel?.Invoke(SeelSource.JumpHere);
        }
        _maybeClick = false;
        _pressed = false;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        _pressed = true;
        LastDown = e;
        var p = e.GetPosition(this);
        _pressX = p.X;
        _pressY = p.Y;
        // Only a left press can become a click.
        _maybeClick = Mouse.LeftButton(e);
        _pressedSec = Ruler?.XToSec(_pressX);

        if (Clip is { Data: not null } clip)
        {
            if (Mouse.LeftButton(e))
                SelectSeconds?.Invoke(Ruler!.XToSec(p.X));

            if (Mouse.RightButton(e))
                RightPressSec?.Invoke(Ruler!.XToSec(p.X));
        }
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // PointerOn is set only when the pointer enters at exactly y = 0.
        if (e.GetPosition(this) is { Y: 0 })
            PointerOn = this;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Leaving the control cancels a pending click, so releasing elsewhere never triggers a
        // jump.
        _maybeClick = false;
        _pressed = false;
    }

    internal bool Empty => Clip is null;

    #endregion
}
