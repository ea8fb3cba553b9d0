using Avalonia.Media.Imaging;

namespace RenroLor.Desktop.Services;

/// <summary>A game's banner and icon — either may be absent.</summary>
internal sealed record GameArtwork(Bitmap? Banner, Bitmap? Icon)
{
    /// <summary>
    /// True only when both are missing. One image alone is not empty.
    /// </summary>
    public bool IsEmpty => Banner == null && Icon == null;
}
