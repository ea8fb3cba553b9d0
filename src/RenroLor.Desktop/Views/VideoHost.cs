using Avalonia.Controls;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Views;

/// <summary>
/// Puts a video player in a page: on Windows a <see cref="VideoSurface"/> with its Media Foundation
/// player, elsewhere the clock-only stand-in, which shows no picture.
/// </summary>
internal static class VideoHost
{
    public static void Attach(ContentControl host, Action<IVideoPlayer?> attach, Action clicked)
    {
        if (OperatingSystem.IsWindows())
        {
            var surface = new VideoSurface();
            surface.PlayerChanged += player => attach(player);
            surface.Clicked += clicked;
            host.Content = surface;
            return;
        }

        var player = new ClockPlayer();
        host.Content = new TextBlock
        {
            Text = "Playback shows no picture on this system.",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Classes = { "caption" },
        };
        host.AttachedToVisualTree += (_, _) => attach(player);
        host.DetachedFromVisualTree += (_, _) =>
        {
            attach(null);
            player.Close();
        };
    }
}
