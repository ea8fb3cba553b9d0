using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace RenroLor.Desktop.Services;

// Extracts a Windows executable's icon through the shell's image factory and
// saves it as a PNG. The shell hands back a 32-bit GDI bitmap with
// premultiplied alpha; a bitmap whose alpha plane is all zero carries no
// alpha at all and is made opaque.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ShellIcon
{
    // IID_IShellItemImageFactory
    private static readonly Guid ImageFactoryId = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    /// <summary>
    /// ICONONLY asks for the file's icon and never a content thumbnail.
    /// </summary>
    private const int SIIGBF_ICONONLY = 0x00000004;
    /// <summary>
    /// BIGGERSIZEOK lets the shell return a larger image than requested, so the PNG can exceed
    /// `size`.
    /// </summary>
    private const int SIIGBF_BIGGERSIZEOK = 0x00000001;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize
    {
        public int Cx;
        public int Cy;

        public NativeSize(int cx, int cy)
        {
            Cx = cx;
            Cy = cy;
        }
    }

    /// <summary>
    /// This GUID has to match ImageFactoryId, which is passed as the interface ID on creation.
    /// </summary>
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so callers test for
        /// nonzero.
        /// </summary>
        [PreserveSig]
        int GetImage(NativeSize size, int flags, out nint bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHCreateItemFromParsingName")]
    private static extern int SHCreateItemFromParsingName(
        string path,
        nint bindContext,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    // GDI's BITMAP record.
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeBitmap
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    // BITMAPINFOHEADER; a 32-bit request needs no colour table after it.
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("gdi32.dll", EntryPoint = "GetObject")]
    private static extern int GetObject(nint handle, int size, out NativeBitmap bitmap);

    [DllImport("gdi32.dll", EntryPoint = "GetDIBits")]
    private static extern int GetDIBits(
        nint dc,
        nint bitmap,
        uint start,
        uint lines,
        [Out] byte[] bits,
        ref BitmapInfoHeader info,
        uint usage);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(nint window, nint dc);

    // Writes the executable's icon, requested at `size` square, as a PNG to
    // `path`. False when the file has no icon, the shell has no image, the
    // save fails, or the shell does not answer within ten seconds. The work
    // runs on its own STA thread, which the shell's COM objects need.
    public static bool SavePng(string exe, string path, int size)
    {
        // The flag is read only after Join succeeds. On timeout the thread keeps running, and
        // IsBackground stops it from holding the process open.
        bool saved = false;
        var thread = new Thread(() =>
        {
            try
            {
                saved = Save(exe, path, size);
            }
            catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or ExternalException or InvalidOperationException or ArgumentException)
            {
                // No image from the shell, or a path the save cannot take:
                // no icon. Anything else is a bug and is not caught.
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        // A shell that never answers resolves to no icon rather than
        // blocking the caller forever.
        return thread.Join(TimeSpan.FromSeconds(10)) && saved;
    }

    private static bool Save(string exe, string path, int size)
    {
        if (!File.Exists(exe))
        {
            return false;
        }

        var id = ImageFactoryId;
        if (SHCreateItemFromParsingName(exe, 0, ref id, out var item) != 0 || item == null)
        {
            return false;
        }

        nint handle = 0;
        try
        {
            if (item.GetImage(new NativeSize(size, size), SIIGBF_ICONONLY | SIIGBF_BIGGERSIZEOK, out handle) != 0
                || handle == 0)
            {
                return false;
            }

            // GetObject returns zero when the handle is not a bitmap.
            if (GetObject(handle, Marshal.SizeOf<NativeBitmap>(), out var header) == 0
                || header.Width <= 0 || header.Height <= 0)
            {
                return false;
            }

            var width = header.Width;
            var height = Math.Abs(header.Height);
            // A negative height asks for the rows top-down.
            var bitmapInfo = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
            };
            // At 32 bits a pixel, rows need no padding: a 256x256 icon is 262,144 bytes.
            var pixels = new byte[width * height * 4];
            // GetDIBits needs a device context, so the screen's is borrowed and released in the
            // finally block.
            var screen = GetDC(0);
            try
            {
                // Usage 0 is DIB_RGB_COLORS. The call returns the number of lines copied, and zero
                // means failure.
                if (GetDIBits(screen, handle, 0, (uint)height, pixels, ref bitmapInfo, 0) == 0)
                {
                    return false;
                }
            }
            finally
            {
                ReleaseDC(0, screen);
            }

            // An alpha plane that is all zero means the bitmap has no alpha,
            // so it is made opaque instead of fully transparent.
            var withAlpha = false;
            // Bytes come in B, G, R, A order, so alpha is every fourth byte starting at index 3.
            for (var i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] != 0)
                {
                    withAlpha = true;
                    break;
                }
            }

            if (!withAlpha)
            {
                for (var i = 3; i < pixels.Length; i += 4)
                {
                    pixels[i] = 255;
                }
            }

            // Bgra8888 with premultiplied alpha matches the shell's layout, so bytes are copied
            // unchanged.
            using var bitmap = new WriteableBitmap(
                new PixelSize(width, height),
                new Vector(96, 96),
                PixelFormat.Bgra8888,
                AlphaFormat.Premul);
            using (var lockedBitmap = bitmap.Lock())
            {
                for (var row = 0; row < height; row++)
                {
                    // The copy goes row by row because the bitmap's RowBytes can be wider than
                    // width * 4.
                    Marshal.Copy(
                        pixels,
                        row * width * 4,
                        lockedBitmap.Address + row * lockedBitmap.RowBytes,
                        width * 4);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            bitmap.Save(path);
            return true;
        }
        finally
        {
            if (handle != 0)
            {
                // The HBITMAP from GetImage belongs to the caller and would leak otherwise.
                DeleteObject(handle);
            }

            // This releases the COM object now, on its own STA thread, instead of at finalization.
            Marshal.ReleaseComObject(item);
        }
    }
}
