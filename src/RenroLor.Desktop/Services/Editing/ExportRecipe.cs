using System.Globalization;

namespace RenroLor.Desktop.Services.Editing;

/// <summary>What to make out of an edit: the quality, the crop of it, and whether logos and captions go on.</summary>
/// <param name="Quality">Which variation's mix and level to render.</param>
/// <param name="Shapes">The formats exported from it; one file each, all from the same trim.</param>
/// <param name="Focus">0-1 where a shape too tall for the frame keeps its centre.</param>
/// <param name="Brand">Logo and text to stamp on, or null for none.</param>
/// <param name="CaptionsFile">A WebVTT file to burn in as subtitles, or null for none.</param>
public sealed record ExportRecipe(ExportQuality Quality, IReadOnlyList<ExportShape> Shapes,
    double Focus = 0.5, BrandStyle? Brand = null, string? CaptionsFile = null,
    double IntroSeconds = 0, double OutroSeconds = 0)
{
    /// <summary>The plain export the editor's Export button makes: one 16:9 file, nothing stamped on it.</summary>
    public static ExportRecipe Plain(ExportQuality quality) =>
        new(quality, new[] { ExportShapes.Original });

    /// <summary>Arguments for one shape's run of the render, beyond the mix, the level and the output path.</summary>
    public IReadOnlyList<string> FlagsFor(ExportShape shape)
    {
        var flags = new List<string>();
        // An empty Aspect is the original frame, so no crop or focus is passed.
        if (shape.Aspect.Length > 0)
            flags.AddRange(new[] { "--aspect", shape.Aspect, "--focus", Number(Math.Clamp(Focus, 0, 1)) });

        if (Brand is { } brand)
        {
            if (brand.LogoPath is { Length: > 0 } logo && File.Exists(logo))
                flags.AddRange(new[] { "--logo", logo, "--logo-size", Number(Math.Clamp(brand.LogoSize, 3, 40)) });

            var text = brand.Text.Trim();
            if (text.Length > 0)
                flags.AddRange(new[] { "--text", text.Length > 60 ? text[..60] : text, "--font", brand.Font,
                    "--text-color", Color(brand.TextColor) });

            // Corner and opacity only go with a mark that actually went on; a brand whose logo
            // file is missing and whose text is blank adds nothing.
            if (flags.Contains("--logo") || flags.Contains("--text"))
                flags.AddRange(new[] { "--corner", Array.IndexOf(BrandStyle.Corners, brand.Corner) >= 0 ? brand.Corner : "bottom-right",
                    "--opacity", Number(Math.Clamp(brand.Opacity, 10, 100)) });
        }

        if (CaptionsFile is { Length: > 0 })
            flags.AddRange(new[] { "--captions", CaptionsFile,
                "--caption-color", Color(Brand?.CaptionColor ?? "#FFFFFF"),
                "--caption-plate", Brand?.CaptionBox == false ? "0" : "1" });
        return flags;
    }

    /// <summary>A name that says it's an edit and shows the shape, e.g. "Clip_edit_9x16.mp4".</summary>
    public static string NameFor(string first, ExportShape shape) =>
        Path.GetFileNameWithoutExtension(first) + "_edit" + shape.Suffix + ".mp4";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal point under any locale: 0.5 gives "0.5", 1/3
    /// gives "0.333", 12 gives "12".
    /// </summary>
    internal static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// For example "#ff8800" gives "#FF8800", while "#fff" gives "#FFFFFF".
    /// </summary>
    internal static string Color(string text) =>
        text.Length == 7 && text[0] == '#' && text.Skip(1).All(Uri.IsHexDigit)
            ? text.ToUpperInvariant()
            : "#FFFFFF";
}
