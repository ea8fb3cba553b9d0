using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Views;

/// <summary>A native window the video plays in.</summary>
/// <remarks>
/// Wrapped in an HWND so the video is a window of its own, the way any player shows it, rather
/// than an overlay wedged into the app.
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class VideoSurface : NativeControlHost
{
    /// <summary>The window class the surface is made of.</summary>
    private const string ClassName = "RenroLorVideoSurface";

    /// <summary>WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS.</summary>
    private const uint WindowStyle = 0x54000000;

    /// <summary>CS_DBLCLKS.</summary>
    private const uint ClassStyle = 0x0008;

    /// <summary>IDC_ARROW.</summary>
    private const int IdcArrow = 32512;

    /// <summary>BLACK_BRUSH.</summary>
    private const int BlackBrush = 4;

    private const uint WmSize = 0x0005;
    private const uint WmPaint = 0x000F;
    private const uint WmLButtonUp = 0x0202;

    /// <summary>Every surface by its window, for the shared procedure to route to.</summary>
    private static readonly Dictionary<nint, VideoSurface> Surfaces = new();

    /// <summary>The shared window procedure, kept alive for the unmanaged side that calls it.</summary>
    private static Win32WndProc? _wndProc;

    /// <summary>Whether the window class has been registered already.</summary>
    private static bool _registered;

    /// <summary>The window the player shows the video in, zero while it has none.</summary>
    private nint _hwnd;

    /// <summary>The player for the video shown here, <see langword="null"/> while there is none.</summary>
    public MfPlayer? Player { get; private set; }

    /// <summary>Fires when the player here changes, with the new one or <see langword="null"/>.</summary>
    public event Action<MfPlayer?>? PlayerChanged;

    /// <summary>Fires when the mouse is clicked over the video.</summary>
    public event Action? Clicked;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // The class must be registered before CreateWindowEx can name it.
        Register();

        // Created at 1×1. The host sets the real size afterwards.
        _hwnd = Win32.CreateWindowEx(
            0,
            ClassName,
            null,
            WindowStyle,
            0, 0, 1, 1,
            parent.Handle,
            0,
            Win32.GetModuleHandle(0),
            0);
        // If creation fails, the default handle is used and Player stays null.
        if (_hwnd == 0)
        {
            return base.CreateNativeControlCore(parent);
        }

        // Registered only after CreateWindowEx returns, so messages sent during creation find no
        // surface.
        Surfaces[_hwnd] = this;
        Player = new MfPlayer(_hwnd);
        PlayerChanged?.Invoke(Player);
        return new PlatformHandle(_hwnd, "HWND");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // A handle that isn't this surface's window came from the fallback above and goes back to
        // base.
        if (control.Handle != _hwnd)
        {
            base.DestroyNativeControlCore(control);
            return;
        }

        // The player first, while its window is still there to be shown in.
        var player = Player;
        // Subscribers drop the player before it is disposed, so none of them uses a disposed
        // player.
        Player = null;
        PlayerChanged?.Invoke(null);
        player?.Dispose();

        // Removed before DestroyWindow, so messages sent while destroying go straight to
        // DefWindowProc.
        Surfaces.Remove(_hwnd);
        Win32.DestroyWindow(_hwnd);
        _hwnd = 0;
    }

    /// <summary>Registers the window class once, the first time a surface is made.</summary>
    private static void Register()
    {
        if (_registered)
        {
            return;
        }

        // Kept in a field so it is not collected while the unmanaged side still calls it.
        _wndProc = WndProc;
        var className = Marshal.StringToHGlobalUni(ClassName);
        var cls = new Win32.WndClassEx
        {
            Size = (uint)Marshal.SizeOf<Win32.WndClassEx>(),
            Style = ClassStyle,
            WndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            Instance = Win32.GetModuleHandle(0),
            Cursor = Win32.LoadCursor(0, IdcArrow),
            Background = Win32.GetStockObject(BlackBrush),
            ClassName = className,
        };
        // If registration fails, _registered stays false and the next surface tries again.
        _registered = Win32.RegisterClassEx(cls) != 0;
    }

    /// <summary>Handles the messages a video window has to answer.</summary>
    private static nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // The surface may be missing, during creation or destruction, so every use below is
        // null-conditional.
        Surfaces.TryGetValue(hwnd, out var surface);
        switch (msg)
        {
            case WmPaint:
            {
                // Painted here for mid-drag moves, when the video has to be redrawn.
                var player = surface?.Player;
                if (player is not null)
                {
                    // BeginPaint and EndPaint validate the region. Without them Windows keeps
                    // sending WM_PAINT.
                    Win32.BeginPaint(hwnd, out var paint);
                    player.UpdateVideo();
                    Win32.EndPaint(hwnd, paint);
                    return 0;
                }

                // With no player, default handling fills the window with the class's black brush.
                break;
            }

            case WmSize:
                // The player fits its surface rather than trusting the window manager with it.
                surface?.Player?.UpdateVideo();
                break;

            case WmLButtonUp:
                surface?.Clicked?.Invoke();
                // The click is handled here and not passed to DefWindowProc.
                return 0;
        }

        return Win32.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// StdCall matches the calling convention Windows uses for window procedures.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint Win32WndProc(nint hwnd, uint msg, nint wParam, nint lParam);
}
