/*
 * Puts the file, folder and save dialogs, clipboard copy and the native window handle behind one
 * interface.
 */
namespace RenroLor.Desktop.Services;

internal interface IAppDialogs
{
    nint WindowHandle { get; }
    /// <summary>
    /// The pickers return nullable strings, so callers must check for null before using the result.
    /// </summary>
    Task<string?> PickClipAsync();
    Task<string?> PickFrameSourceAsync();
    Task<string?> PickZipAsync();
    Task<string?> PickLogoAsync();
    Task<string?> PickVideoAsync(string title);
    Task<string?> PickPackAsync();
    Task<string?> SavePackAsync(string suggestedName);
    Task<string?> PickFolderAsync(string title, string startFolder);
    Task<bool> CopyTextAsync(string text);
}
