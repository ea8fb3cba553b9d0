using System.Globalization;

namespace RenroLor.Desktop.Services;

// A clip's box is stored in frame-relative coordinates. ScreenPlacement maps
// such a box onto a screen of any shape, and maps a box the user arranged on
// that screen back into the frame-relative form.
internal static class ScreenPlacement
{
    internal readonly record struct Box(double Left, double Top, double Width, double Height);

    internal enum Anchor
    {
        Auto,
        Start,
        Center,
        End,
    }

    // A canvas without a stored aspect is treated as 16:9.
    internal const double DefaultAspect = 16.0 / 9.0;

    // Maps a frame-relative box onto a screen of the given size: the canvas
    // aspect is fitted inside the screen, and each axis scales by the share of
    // the screen it covers, times the HUD scale, around the box's anchor.
    public static Box Place(
        Box box,
        string? anchor,
        string? aspect,
        double width,
        double height,
        double hudScale
    )
    {
        // A screen with no area leaves the box as stored, which also keeps the divisions by width
        // and height below from running on zero.
        if (width <= 0 || height <= 0)
        {
            return box;
        }

        var (x, y) = ParseAnchor(anchor);
        var (designWidth, designHeight) = DesignArea(ParseAspect(aspect) ?? DefaultAspect, width, height);
        // Unplace clamps to the same 0.25 to 4 band, so the two stay inverses of each other.
        hudScale = Math.Clamp(hudScale, 0.25, 4);

        // For example, a 16:9 canvas on a 2560x1080 screen has a 1920x1080 design area, so k is
        // 0.75 across and 1 down at HUD scale 1.
        var (left, drawnWidth) = PlaceAxis(Resolve(x, box.Left, box.Width), designWidth * hudScale / width, box.Left, box.Width);
        var (top, drawnHeight) = PlaceAxis(Resolve(y, box.Top, box.Height), designHeight * hudScale / height, box.Top, box.Height);
        return new Box(left, top, drawnWidth, drawnHeight);
    }

    // Turns a box as drawn on a screen of the given size back into a
    // frame-relative box. The box is stored against that screen's own aspect,
    // which comes back as text unless it is 16:9, together with the anchor.
    public static (Box Box, string? Aspect, string? Anchor) Unplace(
        Box drawn,
        string? anchor,
        double width,
        double height,
        double hudScale
    )
    {
        hudScale = Math.Clamp(hudScale, 0.25, 4);
        var (anchorX, anchorY) = ParseAnchor(anchor);
        // The anchor is resolved from where the box sits on this screen, before it is unscaled.
        var x = Resolve(anchorX, drawn.Left, drawn.Width);
        var y = Resolve(anchorY, drawn.Top, drawn.Height);
        // k is just the HUD scale here because the box is stored against this screen's own aspect.
        // On this screen the design area fills it, or nearly so when the aspect is within 0.01 of
        // 16:9.
        var (left, drawnWidth) = UnplaceAxis(x, hudScale, drawn.Left, drawn.Width);
        var (top, drawnHeight) = UnplaceAxis(y, hudScale, drawn.Top, drawn.Height);

        string? aspectText = null;
        // A 0.01 tolerance lets 1366x768 (1.7786) count as 16:9 and store no aspect.
        if (width > 0 && height > 0 && Math.Abs(width / height - DefaultAspect) > 0.01)
        {
            // Invariant culture writes "." as the decimal mark, which is what ParseAspect reads
            // back.
            aspectText = width.ToString(CultureInfo.InvariantCulture) + ":" + height.ToString(CultureInfo.InvariantCulture);
        }

        var anchorText = anchor;
        if (anchorX == Anchor.Auto && anchorY == Anchor.Auto)
        {
            // An automatic anchor that would resolve to a different edge for
            // the stored box is written out, so the next placement pins the
            // same edge as this one.
            if (Resolve(Anchor.Auto, left, drawnWidth) != x || Resolve(Anchor.Auto, top, drawnHeight) != y)
            {
                anchorText = AnchorText(x, y);
            }
        }

        return (new Box(left, top, drawnWidth, drawnHeight), aspectText, anchorText);
    }

    // Accepts words such as "top-left", "bottom" or "center", separated by
    // spaces, dashes, underscores, commas or slashes. An axis named twice, an
    // unknown word, or a middle word with no axis left to center is not an
    // anchor: it degrades to auto.
    public static (Anchor X, Anchor Y) ParseAnchor(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return (Anchor.Auto, Anchor.Auto);
        }
        var x = Anchor.Auto;
        var y = Anchor.Auto;
        var sawX = false;
        var sawY = false;
        var middles = 0;
        foreach (var word in text.ToLowerInvariant().Split(
            [' ', '-', '_', ',', '/'],
            StringSplitOptions.RemoveEmptyEntries
        ))
        {
            switch (word)
            {
                case "auto":
                    break;
                // The guard sends a second left or right to the default arm, so the whole text
                // becomes auto.
                case "left" or "right" when !sawX:
                    x = word == "left" ? Anchor.Start : Anchor.End;
                    sawX = true;
                    break;
                case "top" or "bottom" when !sawY:
                    y = word == "top" ? Anchor.Start : Anchor.End;
                    sawY = true;
                    break;
                case "center" or "centre" or "middle":
                    middles++;
                    break;
                default:
                    return (Anchor.Auto, Anchor.Auto);
            }
        }
        // A middle word centers every axis that was not named.
        if (middles > 0)
        {
            if (sawX && sawY)
            {
                return (Anchor.Auto, Anchor.Auto);
            }

            if (!sawX)
            {
                x = Anchor.Center;
            }
            if (!sawY)
            {
                y = Anchor.Center;
            }
        }
        return (x, y);
    }

    // An aspect is a ratio or WIDTH:HEIGHT (16:9, 1.78). Zero, negative, not a
    // number, or outside the band from 0.5 to 6 is not an aspect at all: it
    // degrades to null rather than to an error.
    public static double? ParseAspect(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        double ratio;
        var colon = text.IndexOf(':');
        if (colon >= 0)
        {
            if (!double.TryParse(text[..colon], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                || !double.TryParse(text[(colon + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
                || w <= 0
                || h <= 0)
            {
                return null;
            }

            ratio = w / h;
        }
        else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out ratio))
        {
            return null;
        }

        // NaN and infinity fail this range test as well. "21:9" gives 2.33 and passes, while "1:3"
        // gives 0.33 and becomes null.
        return ratio is >= 0.5 and <= 6 ? ratio : null;
    }

    private static string AnchorText(Anchor x, Anchor y)
    {
        var hz = x switch { Anchor.Start => "left", Anchor.End => "right", _ => "center" };
        var vz = y switch { Anchor.Start => "top", Anchor.End => "bottom", _ => "center" };
        // A single centered axis gives "center-left" or "top-center". ParseAnchor reads these back
        // with the unnamed axis centered.
        return hz == "center" && vz == "center" ? "center" : vz + "-" + hz;
    }

    // The largest rectangle of the given aspect that fits the screen: full
    // height on a wider screen, full width with bars above and below on a
    // narrower one.
    private static (double Width, double Height) DesignArea(double aspect, double width, double height) =>
        width / height >= aspect ? (height * aspect, height) : (width, width / aspect);

    /// <summary>
    /// An auto anchor follows the box centre by thirds of the axis: a centre at 0.2 gives Start,
    /// 0.5 gives Center, and 0.8 gives End.
    /// </summary>
    private static Anchor Resolve(Anchor anchor, double start, double size)
    {
        if (anchor != Anchor.Auto)
        {
            return anchor;
        }

        var center = start + size / 2;
        return center < 1.0 / 3 ? Anchor.Start : center > 2.0 / 3 ? Anchor.End : Anchor.Center;
    }

    // An edge stays where its anchor pins it; the rest scales around it. The
    // extent is capped at the whole axis and the start clamped so the box
    // stays on it.
    private static (double Start, double Size) PlaceAxis(Anchor anchor, double k, double start, double size)
    {
        var extent = Math.Min(size * k, 1);
        var placed = anchor switch
        {
            Anchor.Center => 0.5 + (start + size / 2 - 0.5) * k - extent / 2,
            Anchor.End => 1 - (1 - (start + size)) * k - extent,
            _ => start * k,
        };
        return (Math.Clamp(placed, 0, 1 - extent), extent);
    }

    // The inverse of PlaceAxis wherever neither the cap nor the clamp applied.
    private static (double Start, double Size) UnplaceAxis(Anchor anchor, double k, double start, double size)
    {
        var extent = Math.Min(size / k, 1);
        var unplaced = anchor switch
        {
            Anchor.Center => 0.5 + (start + size / 2 - 0.5) / k - extent / 2,
            Anchor.End => 1 - (1 - (start + size)) / k - extent,
            _ => start / k,
        };
        return (Math.Clamp(unplaced, 0, 1 - extent), extent);
    }
}
