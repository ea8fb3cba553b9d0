using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services.Editing;

/// <summary>
/// What gets stamped on an exported clip: a logo image and/or a text mark, in one corner.
/// Sizes are percentages of the frame and everything scales to the output, so the same mark
/// lands in the same place in an 854-wide preview and a 1920-wide export.
/// </summary>
public sealed class BrandStyle
{
    /// <summary>The label it's saved under, "My brand" by default.</summary>
    public string Name { get; set; } = "My brand";
    /// <summary>
    /// A path that's gone from disk is skipped at export, not reported.
    /// </summary>
    public string? LogoPath { get; set; }
    public string Text { get; set; } = "";
    public string Font { get; set; } = "Segoe UI";       // a font installed on this machine
    /// <summary>
    /// Only #RRGGBB is honoured; anything else exports as white, and so does CaptionColor.
    /// </summary>
    public string TextColor { get; set; } = "#FFFFFF";
    /// <summary>
    /// Anything not in Corners exports as bottom-right.
    /// </summary>
    public string Corner { get; set; } = "bottom-right"; // one of Corners
    /// <summary>
    /// Saved as typed; exports clamp it to 3-40 and Opacity to 10-100.
    /// </summary>
    public int LogoSize { get; set; } = 12;              // % of width, so 3 (tiny) to 40 (large)
    public int Opacity { get; set; } = 90;               // %
    public string? IntroPath { get; set; }               // a clip that runs before every export
    public string? OutroPath { get; set; }               // and one that runs after
    public string CaptionColor { get; set; } = "#FFFFFF";
    public bool CaptionBox { get; set; } = true;         // a dark plate under the words

    public static readonly string[] Corners = { "top-left", "top-right", "bottom-left", "bottom-right" };

    /// <summary>There's something to stamp: a logo that exists on disk or some text.</summary>
    [JsonIgnore]
    public bool HasOverlay => LogoPath is { Length: > 0 } path && File.Exists(path) || Text.Trim().Length > 0;
}
