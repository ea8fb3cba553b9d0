using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using RenroLor.Desktop.Services.Editing;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

/// <summary>
/// The editor's timeline: its parts side by side in edited time, the cuts between them, the clip's
/// moments and the playhead. A click selects a part and seeks; dragging a part moves it; dragging a
/// part's edge trims it. <see cref="EditorViewModel.Zoom"/> widens the strip inside its scroller.
/// </summary>
internal sealed class Filmstrip : Control
{
    private const double Handle = 7, Snap = 8;
    private EditorViewModel? _editor;
    private int _dragIndex = -1;
    private SegmentEdge? _edge;
    private double _fromAtStart, _startAtStart, _pressX;
    private double _dragScale; // held while an edge is dragged: the drag changes the edit's length, and the edge follows the pointer

    public Filmstrip()
    {
        Height = 64;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_editor is not null) _editor.PropertyChanged -= OnEditorChanged;
        _editor = DataContext as EditorViewModel;
        if (_editor is not null) _editor.PropertyChanged += OnEditorChanged;
        InvalidateMeasure();
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditorViewModel.Zoom)) InvalidateMeasure();
        InvalidateVisual();
    }

    // As wide as the scroller shows, times the zoom.
    protected override Size MeasureOverride(Size available)
    {
        var view = this.FindAncestorOfType<ScrollViewer>()?.Viewport.Width is > 0 and var w ? w : available.Width;
        return new Size(double.IsFinite(view) ? view * (_editor?.Zoom ?? 1) : 0, Height);
    }

    private double PerSecond => _dragScale > 0 ? _dragScale : _editor is { Duration: > 0 } e ? Bounds.Width / e.Duration : 0;
    private double TimeAt(double x) => PerSecond > 0 ? Math.Clamp(x / PerSecond, 0, Bounds.Width / PerSecond) : 0;

    public override void Render(DrawingContext context)
    {
        if (_editor is null || PerSecond <= 0) return;
        var accent = Application.Current?.FindResource("AccentBrush") as IBrush ?? Brushes.Gold;
        var part = Application.Current?.FindResource("BorderStrongBrush") as IBrush ?? Brushes.DimGray;
        var text = Application.Current?.FindResource("TextSecondary") as IBrush ?? Brushes.Gray;
        foreach (var p in _editor.Parts)
        {
            var rect = new Rect(p.Start * PerSecond + 1, 14, Math.Max(2, p.Length * PerSecond - 2), Height - 20);
            context.FillRectangle(part, rect);
            if (p.IsSelected) context.DrawRectangle(new Pen(accent, 2), rect.Deflate(1));
            context.DrawText(new FormattedText(p.Name, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface.Default, 11, text), new Point(rect.X + 6, rect.Y + 4));
        }
        foreach (var cut in _editor.Cuts)
            context.DrawLine(new Pen(Brushes.Black, 2), new Point(cut * PerSecond, 14), new Point(cut * PerSecond, Height - 6));
        foreach (var marker in _editor.Markers)
            context.FillRectangle(marker.Brush, new Rect(marker.Seconds * PerSecond - 1.5, 2, 3, 10));
        var x = _editor.Position * PerSecond;
        context.DrawLine(new Pen(accent, 2), new Point(x, 0), new Point(x, Height));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_editor is null || PerSecond <= 0) return;
        _pressX = e.GetPosition(this).X;
        var t = TimeAt(_pressX);
        var hit = _editor.Parts.FirstOrDefault(p => t >= p.Start && t <= p.Start + p.Length) ?? _editor.Parts.LastOrDefault();
        if (hit is null) return;
        _dragIndex = hit.Index;
        _edge = Math.Abs(_pressX - hit.Start * PerSecond) <= Handle ? SegmentEdge.Start
            : Math.Abs(_pressX - (hit.Start + hit.Length) * PerSecond) <= Handle ? SegmentEdge.End : null;
        (_fromAtStart, _startAtStart) = (hit.Segment.From, hit.Start);
        if (_edge is not null)
        {
            _dragScale = PerSecond;
            _editor.BeginResize(_dragIndex);
        }
        else _editor.SelectPart(_dragIndex);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_editor is null || _dragIndex < 0 || _edge is not { } edge) return;
        var x = e.GetPosition(this).X;
        // A trimmed edge snaps to a cut close by.
        var snap = _editor.Cuts.Select(c => c * PerSecond).Where(c => Math.Abs(c - x) <= Snap).DefaultIfEmpty(x).First();
        _editor.ResizeTo(_dragIndex, edge, _fromAtStart + TimeAt(snap) - _startAtStart);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_editor is null || _dragIndex < 0) return;
        var x = e.GetPosition(this).X;
        if (_edge is not null) _editor.EndResize();
        else if (Math.Abs(x - _pressX) > Handle)
        {
            // Dropped over another part: this one takes its place.
            var t = TimeAt(x);
            var target = _editor.Parts.FirstOrDefault(p => t >= p.Start && t <= p.Start + p.Length)?.Index ?? _editor.Parts.Count - 1;
            if (target != _dragIndex) _editor.MovePart(_dragIndex, target);
        }
        else _editor.Position = TimeAt(x);
        _dragIndex = -1;
        _edge = null;
        _dragScale = 0;
        InvalidateVisual();
        e.Pointer.Capture(null);
    }
}
