/*
 * Shows brief notices in a borderless, topmost window that takes no activation and has no taskbar
 * entry, sized to its text and hidden again by a timer. Each Show call sets the texts, shows the
 * window if it is hidden (on Windows then passing its native handle to the Win32 helpers), moves
 * it to the top centre of the chosen screen and restarts the four-second timer, so a burst of
 * notices stays up until four seconds after the last one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Views;

/// <summary>
/// A short notice over the game: a small topmost window at the top of the screen that never takes
/// focus and goes away by itself after a few seconds.
/// </summary>
internal sealed class GameNoticeWindow : Window
{
    private static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(4);

    private readonly TextBlock _title = new() { FontWeight = FontWeight.Bold, FontSize = 13 };
    private readonly TextBlock _text = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
    private readonly DispatcherTimer _hide;

    public GameNoticeWindow()
    {
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        var plate = new Plate { Padding = new Thickness(16, 10), Child = new StackPanel { Spacing = 2, Children = { _title, _text } } };
        plate.Classes.Add("toast");
        Content = plate;
        _hide = new DispatcherTimer { Interval = ShownFor };
        _hide.Tick += (_, _) =>
        {
            _hide.Stop();
            Hide();
        };
    }

    public void Show(string text) => Show("", text);

    public void Show(string title, string text)
    {
        _title.Text = title;
        // An empty title hides its line; this is how the one-argument Show gives a text-only
        // notice.
        _title.IsVisible = title.Length > 0;
        _text.Text = text;
        if (!IsVisible)
        {
            Show();
            if (OperatingSystem.IsWindows())
            {
                var handle = TryGetPlatformHandle()?.Handle ?? 0;
                Win32.MakeOverlay(handle);
                Win32.KeepOutOfCaptures(handle);
            }
        }
        Place();
        // Stopping first restarts the countdown, so an earlier notice's timer cannot hide this one
        // early.
        _hide.Stop();
        _hide.Start();
    }

    // Top centre of the screen the game is on.
    private void Place()
    {
        var screen = (OperatingSystem.IsWindows() && Win32.ForegroundCenter() is var (x, y)
            ? Screens.ScreenFromPoint(new PixelPoint(x, y)) : null) ?? Screens.Primary;
        if (screen == null) return;
        // Bounds are in device-independent units and the working area is in pixels, hence the
        // scaling; widths under 200 count as 200. For example, width 300 at scaling 1.5 on a
        // 1920-pixel area at X 0 gives 450 px, so X = 735 and Y = 36.
        var width = (int)(Math.Max(Bounds.Width, 200) * screen.Scaling);
        Position = new PixelPoint(screen.WorkingArea.X + (screen.WorkingArea.Width - width) / 2,
            screen.WorkingArea.Y + (int)(24 * screen.Scaling));
    }
}
