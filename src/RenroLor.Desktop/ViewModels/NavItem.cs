using Avalonia.Media;
using System.Globalization;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One entry in the left rail: where it goes and what it looks like.</summary>
public sealed record NavItem(Page Page, string Title, StreamGeometry Icon)
{
    /// <summary>Zero-padded, because "03" reads as part of a list while "3" reads as a price.</summary>
    public string Index => ((int)Page + 1).ToString("00", CultureInfo.InvariantCulture);
}
