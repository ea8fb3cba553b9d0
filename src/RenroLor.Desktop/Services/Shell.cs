using System.ComponentModel;
using Microsoft.VisualBasic.FileIO;

namespace RenroLor.Desktop.Services;

// Shell-level actions on clip files: open, reveal in the folder, recycle.
internal static class Shell
{
    // Opens the file with whatever app is registered for its extension,
    // exactly like double-clicking it in Explorer.
    public static void Open(string path)
    {
        try
        {
            // Without UseShellExecute, .NET would try to run the path itself as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // No handler registered, or the file is gone — nothing useful
            // the app can do past the catch.
        }
    }

    // Opens Explorer with the file highlighted in its folder.
    public static void ShowInFolder(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // The path is quoted so spaces and commas in the file name stay
            // part of it.
            try
            {
                // The "/select," argument makes Explorer highlight the file instead of just
                // opening its folder.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch (Win32Exception)
            {
                // Explorer itself failed to start — nothing useful to fall
                // back to from here.
            }
        }
        else
        {
            // A root path has no directory, so the path itself is opened instead.
            Open(Path.GetDirectoryName(path) ?? path);
        }
    }

    // On Windows the file goes to the Recycle Bin (not a permanent delete) so
    // a misclicked button is recoverable; failures are reported by the
    // system's own error dialogs. Elsewhere the file is deleted outright.
    public static void Delete(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }
        else
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(path);
        }
    }
}
