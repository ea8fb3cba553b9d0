using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using RenroLor.Desktop.Services;
using System;

namespace RenroLor.Desktop.Views;

// Floating stats panel placed in a corner of the focused monitor, as a separate
// borderless window.
public partial class StatsOverlayWindow : Window
{
    private const int Inset = 16; // gap from the screen edge, in logical pixels

    // Whether this window was excluded from screen captures when it was first shown.
    // If not, ShowIn() hides the window and reports failure.
    private bool _keptOutOfCaptures;

    public StatsOverlayWindow()
    {
        InitializeComponent();

        // Size isn't settled until after layout — re-anchor whenever the window's own
        // size changes, so the corner is exact for the panel as it renders.
        SizeChanged += (_, _) => Place();
    }

    // Creates the HWND on first use, then re-anchors it every time it's shown — the
    // corner or the focused monitor may have changed since last time.
    // Returns false when it can't show at all (not Windows, or excluding this HWND
    // from captures failed) — the window is then hidden.
    internal bool ShowIn(string corner)
    {
        // Only Windows is handled, so other platforms never get a window.
        if (!OperatingSystem.IsWindows()) return false;
        // Set before Show() so the Place() run by the first SizeChanged already uses the requested
        // corner.
        _corner = corner;
        if (!IsVisible)
        {
            Opacity = 0; // hidden until we've placed it — avoids a visible jump on the first show
            Show();
            // Falls back to 0 when no platform handle is available; that value is still passed to
            // both Win32 calls.
            var handle = TryGetPlatformHandle()?.Handle ?? 0;
            Win32.MakeOverlay(handle);
            // Checked only on the first show; later calls reuse this result until the window is
            // hidden.
            _keptOutOfCaptures = Win32.KeepOutOfCaptures(handle);
        }
        // Runs on every call, so a failed exclusion hides the window again on each ShowIn.
        if (!_keptOutOfCaptures) { Hide(); return false; }
        Place();
        Opacity = 1;
        return true;
    }

    private string _corner = "top-left";

    private void Place()
    {
        // SizeChanged can fire before the window is shown; positioning is skipped until it is
        // visible.
        if (!IsVisible || !OperatingSystem.IsWindows()) return;

        // Anchor to the monitor the user is looking at (the foreground window's),
        // falling back to the primary screen.
        Screen? screen = null;
        if (Win32.ForegroundCenter() is var (fx, fy))
            screen = Screens.ScreenFromPoint(new PixelPoint(fx, fy));
        screen ??= Screens.Primary;
        if (screen == null) return;

        var wa = screen.Bounds; // physical pixels
        double scale = screen.Scaling;
        // Logical size becomes physical pixels, e.g. 300×120 at 1.5 scaling is 450×180 and the
        // inset 16 becomes 24. Ceiling rounds up so a fractional width is never cut short.
        int w = (int)Math.Ceiling(Bounds.Width * scale);
        int h = (int)Math.Ceiling(Bounds.Height * scale);
        int inset = (int)(Inset * scale);

        // Ordinal and case-sensitive: a value not ending in "right" anchors left, and one not
        // starting with "bottom" anchors top.
        bool right = _corner.EndsWith("right", StringComparison.Ordinal);
        bool bottom = _corner.StartsWith("bottom", StringComparison.Ordinal);
        int x = right ? wa.Right - w - inset : wa.X + inset;
        int y = bottom ? wa.Bottom - h - inset : wa.Y + inset;
        Position = new PixelPoint(x, y);
    }
}
