using System.Runtime.Versioning;
using Avalonia.Controls;

namespace RenroLor.Desktop.Services;

/// <summary>A system-wide hotkey, registered through Windows for as long as its window lives.</summary>
[SupportedOSPlatform("windows")]
internal sealed class GlobalHotkey : IDisposable
{
    private readonly TopLevel _window;
    private readonly int _id;
    private readonly Win32Properties.CustomWndProcHookCallback _hook;
    private bool _registered;

    public event Action? Pressed;

    public GlobalHotkey(TopLevel window, int id)
    {
        _window = window;
        _id = id;
        // The callback must be kept alive.
        _hook = Hook;
        Win32Properties.AddWndProcHookCallback(window, _hook);
    }

    /// <summary>Register "Ctrl+Shift+F8" style text. Replaces any earlier registration.</summary>
    public bool Register(string? text)
    {
        // Clear the old registration first, so a failed parse or a missing handle leaves no
        // earlier hotkey active.
        Unregister();
        if (!HotkeyText.TryParse(text, out var modifiers, out var key))
        {
            return false;
        }
        var platform = _window.TryGetPlatformHandle();
        // A window with no native handle yet gets a zero here, and registration then reports false
        // rather than throwing.
        var hwnd = platform?.Handle ?? 0;
        // MOD_NOREPEAT — holding the key sends one event, not a stream
        return (_registered = hwnd != 0 && Win32.RegisterHotKey(hwnd, _id, modifiers | 0x4000, key));
    }

    private void Unregister()
    {
        if (!_registered)
        {
            return;
        }
        var platform = _window.TryGetPlatformHandle();
        if (platform is not null)
        {
            Win32.UnregisterHotKey(platform.Handle, _id);
        }
        _registered = false;
    }

    private nint Hook(nint hwnd, uint msg, nint wParam, nint lParam, ref bool handled)
    {
        // wParam carries the id given to RegisterHotKey, so several hotkeys hooked into one window
        // each answer only their own.
        if (msg != 0x0312 || wParam != _id) // WM_HOTKEY
        {
            return 0;
        }
        handled = true;
        Pressed?.Invoke();
        return 0;
    }

    public void Dispose()
    {
        Unregister();
        // Unregister first, while the hook can still see the window's handle.
        Win32Properties.RemoveWndProcHookCallback(_window, _hook);
    }
}
