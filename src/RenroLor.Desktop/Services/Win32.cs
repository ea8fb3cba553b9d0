/*
 * Declares the user32, kernel32 and gdi32 calls the app needs and wraps a few of them in small
 * helpers. Constants and structs mirror the Windows layouts those calls read and write. The
 * helpers return false, null or 0 when Windows gives no window or refuses the call. The clipboard
 * helper builds a DROPFILES block in movable global memory before it opens the clipboard, and
 * frees the block itself whenever the clipboard doesn't take it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RenroLor.Desktop.Services;

/// <summary>
/// The Windows calls the app makes itself: hotkeys, overlay and capture styles, the clipboard's file
/// list, and the video surface's window. Every caller checks <see cref="OperatingSystem.IsWindows"/> first.
/// </summary>
internal static partial class Win32
{
    /// <summary>
    /// Index of the extended-style slot, read and written with Get/SetWindowLongPtr.
    /// </summary>
    private const int GwlExStyle = -20;
    /// <summary>
    /// Extended window styles: click-through (needs layered), never activated, and kept off the
    /// taskbar as a tool window.
    /// </summary>
    private const long WsExTransparent = 0x20, WsExLayered = 0x80000, WsExNoActivate = 0x08000000, WsExToolWindow = 0x80;
    /// <summary>
    /// Display-affinity value that leaves the window out of screen captures.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x11;
    /// <summary>
    /// SystemParametersInfo action that reads whether animations run inside windows.
    /// </summary>
    private const uint SpiGetClientAreaAnimation = 0x1042;
    private const uint CfHdrop = 15;
    /// <summary>
    /// SetClipboardData needs a movable global block.
    /// </summary>
    private const uint GmemMoveable = 0x0002;

    /// <summary>
    /// Field order and sizes follow WNDCLASSEXW, because the layout is sequential. Size must hold
    /// the struct's byte size, and ClassName and MenuName are raw pointers, not strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WndClassEx
    {
        public uint Size;
        public uint Style;
        public nint WndProc;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public nint MenuName;
        public nint ClassName;
        public nint SmallIcon;
    }

    /// <summary>
    /// Follows PAINTSTRUCT: device context, erase flag, the update rectangle as four ints, and 32
    /// reserved bytes inlined by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PaintStruct
    {
        public nint Hdc;
        public int Erase;
        public int Left, Top, Right, Bottom;
        public int Restore;
        public int IncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// SetLastError keeps the Win32 error readable when a hotkey can't be registered, for example
    /// when another program already holds it.
    /// </summary>
    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool UnregisterHotKey(nint hwnd, int id);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    /// <summary>
    /// The pointer-sized W variant, so the style value is read whole on 64-bit.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static partial nint GetWindowLongPtr(nint hwnd, int index);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static partial nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetWindowRect(nint hwnd, out Rect rect);

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenClipboard(nint owner);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EmptyClipboard();

    [LibraryImport("user32.dll")]
    private static partial nint SetClipboardData(uint format, nint memory);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseClipboard();

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalAlloc(uint flags, nuint bytes);

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalLock(nint memory);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalUnlock(nint memory);

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalFree(nint memory);

    /// <summary>
    /// UTF-16 strings match the W entry point. SetLastError keeps the reason when the call returns
    /// 0.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "CreateWindowExW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    internal static partial nint CreateWindowEx(uint exStyle, string className, string? windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    /// <summary>
    /// A module name of 0 returns the handle of the running executable.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleHandleW")]
    internal static partial nint GetModuleHandle(nint moduleName);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool DestroyWindow(nint hwnd);

    /// <summary>
    /// Returns the class atom, or 0 when registration fails.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterClassExW")]
    internal static extern ushort RegisterClassEx(in WndClassEx cls);

    [LibraryImport("user32.dll", EntryPoint = "LoadCursorW")]
    internal static partial nint LoadCursor(nint instance, nint cursor);

    [LibraryImport("gdi32.dll")]
    internal static partial nint GetStockObject(int index);

    /// <summary>
    /// Must be paired with EndPaint on the same window and struct.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern nint BeginPaint(nint hwnd, out PaintStruct paint);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EndPaint(nint hwnd, in PaintStruct paint);

    [LibraryImport("user32.dll", EntryPoint = "DefWindowProcW")]
    internal static partial nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>Keeps a window out of screenshots and recordings (the engine's too); false where Windows can't.</summary>
    internal static bool KeepOutOfCaptures(nint hwnd) => hwnd != 0 && SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture);

    /// <summary>Makes a window click-through, never activated and kept off the taskbar.</summary>
    internal static void MakeOverlay(nint hwnd)
    {
        // With no window, nothing is changed.
        if (hwnd == 0) return;
        // The current extended styles are read and ORed with the overlay flags, so styles already
        // set are kept.
        var style = (long)GetWindowLongPtr(hwnd, GwlExStyle);
        SetWindowLongPtr(hwnd, GwlExStyle, (nint)(style | WsExTransparent | WsExLayered | WsExNoActivate | WsExToolWindow));
    }

    /// <summary>The centre of the window in front, in screen pixels; null when there is none.</summary>
    internal static (int X, int Y)? ForegroundCenter()
    {
        var hwnd = GetForegroundWindow();
        // Integer division truncates: Left 0 and Right 1919 give X 959.
        return hwnd != 0 && GetWindowRect(hwnd, out var r) ? ((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2) : null;
    }

    /// <summary>The process of the window in front; 0 when there is none.</summary>
    internal static int ForegroundProcessId() => GetWindowThreadProcessId(GetForegroundWindow(), out var id) != 0 ? (int)id : 0;

    /// <summary>Whether Windows animates inside windows (Settings › Accessibility › Animation effects).</summary>
    internal static bool ClientAreaAnimation() =>
        !SystemParametersInfo(SpiGetClientAreaAnimation, 0, out var on, 0) || on != 0;

    /// <summary>Puts files on the clipboard the way Explorer's Copy does (CF_HDROP), so they paste into chats.</summary>
    internal static bool CopyFilesToClipboard(nint owner, string[] paths)
    {
        // DROPFILES: offset to the list, a point, fNC, fWide; then the paths, each ended by a NUL, and one more NUL.
        var list = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + '\0')) + '\0');
        // DROPFILES is 20 bytes: a 4-byte offset, an 8-byte point and two 4-byte flags. One path
        // "a.mp4" adds (5 + 2) × 2 = 14 bytes, 34 in all.
        const int header = 20;
        var memory = GlobalAlloc(GmemMoveable, (nuint)(header + list.Length));
        if (memory == 0) return false;
        var data = GlobalLock(memory);
        // The offset says the list starts right after the header.
        Marshal.WriteInt32(data, 0, header);
        // The drop point, zeroed.
        Marshal.WriteInt64(data, 4, 0);
        Marshal.WriteInt32(data, 12, 0);
        // fWide set to 1 marks the list as UTF-16, matching Encoding.Unicode.
        Marshal.WriteInt32(data, 16, 1);
        Marshal.Copy(list, 0, data + header, list.Length);
        GlobalUnlock(memory);

        // If the clipboard can't be opened, the block was never handed over, so it is freed here.
        if (!OpenClipboard(owner))
        {
            GlobalFree(memory);
            return false;
        }
        try
        {
            EmptyClipboard();
            // When SetClipboardData succeeds, the system owns the block, so it isn't freed.
            if (SetClipboardData(CfHdrop, memory) != 0) return true;
            GlobalFree(memory);
            return false;
        }
        finally
        {
            // Runs on every path once the clipboard is open, so it is always closed again.
            CloseClipboard();
        }
    }
}
