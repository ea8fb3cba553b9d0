using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace RenroLor.Desktop.Services;

/// <summary>One colour choice for RenroLor. <see cref="Needs"/> is the lowest
/// plan that keeps it; the built-in default look is always kept.</summary>
internal sealed record AccentTheme(string Id, string Name, Color Accent, Plan Needs = Plan.Pro)
{
    /// <summary>Whether this is the protected default look.</summary>
    public bool IsDefault => Id == AccentThemes.Default.Id;

    /// <summary>Whether <paramref name="plan"/> may use this look.</summary>
    public bool IsUnlocked(Plan plan) => IsDefault || plan >= Needs;
}

/// <summary>
/// The colour choices RenroLor offers. Every accent is checked against the
/// dark background it sits on: low-contrast shades are lifted until buttons
/// and active states read clearly.
/// </summary>
internal static class AccentThemes
{
    /// <summary>The theme's name in the saved settings.</summary>
    public const string WheelId = "wheel";

    /// <summary>The theme's name in the saved settings.</summary>
    public const string AdaptiveId = "adaptive";

    /// <summary>WCAG AA contrast — the floor every accent is held to.</summary>
    internal const double MinContrast = 4.5;

    /// <summary>Found by stored id; an unknown id falls back to the built-in look.</summary>
    public static AccentTheme Find(string id) =>
        All.FirstOrDefault(t => t.Id == id) ?? Default;

    /// <summary>Turns the wheel's pick into a theme, lifted until it reads on the
    /// dark background — the wheel allows near-black, which is no accent at all.</summary>
    public static AccentTheme Custom(Color accent) =>
        new(WheelId, "Your colour", Legible(accent), Plan.Ultra);

    /// <summary>The colours a button in this look is filled with.</summary>
    /// <remarks>The wheel's look has no single accent of its own; its preview
    /// shows the full hue spread, each colour lifted to stay legible.</remarks>
    public static IBrush Preview(AccentTheme theme)
    {
        // Every other theme previews as its flat accent.
        if (theme.Id != WheelId)
        {
            return new SolidColorBrush(theme.Accent);
        }

        var brush = new ConicGradientBrush { Angle = 0 };
        // Stops every 30° from 0 through 360 make 13 stops. 360 is the same hue as 0, so the ring
        // closes without a seam. Offsets run from 0 to 1.
        for (int hue = 0; hue <= 360; hue += 30)
        {
            brush.GradientStops.Add(
                new GradientStop(Legible(AdaptiveLook.FromHsv(hue, 0.9, 1)), hue / 360.0));
        }

        return brush;
    }

    /// <summary>A theme's colour at the given strength.</summary>
    private static Color WithAlpha(Color c, byte alpha) =>
        Color.FromArgb(alpha, c.R, c.G, c.B);

    /// <summary>
    /// Rewrites the application's accent resources, and the system-accent
    /// values the platform's native controls read.
    /// </summary>
    public static void ApplyAccent(AccentTheme theme) => ApplyAccent(theme.Accent);

    /// <summary>Rewrites the accent resources for a single colour.</summary>
    /// <param name="accent">The theme accent to apply.</param>
    public static void ApplyAccent(Color accent)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // Worked out once and reused for every brush drawn on the accent.
        Color onAccent = Foreground(accent);

        app.Resources["AccentColor"] = accent;
        app.Resources["AccentBrush"] = new SolidColorBrush(accent);
        // Hover lifts 18% toward white and pressed only 6%, so pressed sits between rest and
        // hover.
        app.Resources["AccentHoverBrush"] = new SolidColorBrush(Mix(accent, Colors.White, 0.18));
        app.Resources["AccentPressedBrush"] = new SolidColorBrush(Mix(accent, Colors.White, 0.06));

        // Translucent washes and strokes ride the accent at fixed strengths.
        app.Resources["AccentSoftBrush"] = new SolidColorBrush(WithAlpha(accent, 0x1F));
        // Alpha 0x1F is about 12% and 0x2E about 18%.
        app.Resources["AccentStripeBrush"] = new SolidColorBrush(WithAlpha(accent, 0x2E));

        // Whatever sits on the accent — a primary button, a selected toggle's
        // thumb — so a theme change reaches all of them.
        app.Resources["AccentForegroundBrush"] = new SolidColorBrush(onAccent);
        app.Resources["ToggleSwitchKnobFillOn"] = new SolidColorBrush(onAccent);
        app.Resources[
                "ToggleSwitchKnobFillOnPointerOver"] = new SolidColorBrush(onAccent);
        foreach (var key in new[]
                 {
                     "AccentButtonForeground", "AccentButtonForegroundPointerOver",
                     "AccentButtonForegroundPressed"
                 })
        {
            app.Resources[key] = new SolidColorBrush(onAccent);
        }

        // Native controls read the platform's accent keys, not the application's.
        app.Resources["SystemAccentColor"] = accent;
        // Steps move 15%, 30% and 45% toward white for Light and toward black for Dark.
        for (int step = 1; step <= 3; step++)
        {
            app.Resources[$"SystemAccentColorLight{step}"] =
                Mix(accent, Colors.White, 0.15 * step);
            app.Resources[$"SystemAccentColorDark{step}"] =
                Mix(accent, Colors.Black, 0.15 * step);
        }
    }

    /// <summary>Lifts an accent until it clears <see cref="MinContrast"/>.</summary>
    internal static Color Legible(Color c)
    {
        // Contrast only holds for opaque colours, so alpha goes before measuring.
        c = Color.FromRgb(c.R, c.G, c.B); // alpha never reaches the theme

        if (Contrast(c, Window) >= MinContrast)
        {
            return c;
        }

        // Binary search on how much white to mix in. hi always holds a passing amount (1 is pure
        // white). Fourteen halvings narrow it to 1/16384, finer than one byte step.
        double lo = 0, hi = 1;
        for (int i = 0; i < 14; i++)
        {
            double mid = (lo + hi) / 2;
            if (Contrast(Mix(c, Colors.White, mid), Window) >= MinContrast)
            {
                hi = mid;
            }
            else
            {
                lo = mid;
            }
        }

        // Mix at hi is the exact colour tested, so the result always clears the floor.
        return Mix(c, Colors.White, hi);
    }

    /// <summary>Whether an accent already reads on the background.</summary>
    internal static bool IsLegible(Color c) => Contrast(c, Window) >= MinContrast - 0.01;

    /// <summary>WCAG contrast ratio of two opaque colours.</summary>
    internal static double Contrast(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // Ranges from 1 to 21. White on black gives 1.05 / 0.05 = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>The 6-digit RGB form of a colour.</summary>
    internal static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>Parses the 6-digit form, with or without the leading #;
    /// translucent or any other width is refused.</summary>
    internal static Color? ParseHex(string? text)
    {
        // Null becomes "#", which fails the length check and returns null.
        var s = (text ?? "").Trim();
        if (!s.StartsWith('#'))
        {
            s = "#" + s;
        }

        // Only "#" plus six digits passes; "#abc" and eight-digit forms are refused by length.
        return s.Length == 7 &&
               Color.TryParse(s, out var c)
            ? Color.FromRgb(c.R, c.G, c.B)
            : null;
    }

    /// <summary>Text drawn on an accent fill — dark on light colours, light on
    /// dark ones.</summary>
    internal static Color Foreground(Color accent)
    {
        var dark = Color.Parse("#0B0C0E");
        double l = Luminance(accent);
        // White's luminance is 1, hence 1.05 on top. Whichever side contrasts more wins; a tie
        // goes dark.
        double darkRatio = (l + 0.05) / (Luminance(dark) + 0.05);
        double whiteRatio = 1.05 / (l + 0.05);
        return darkRatio >= whiteRatio ? dark : Colors.White;
    }

    /// <summary>The built-in look, free on every plan.</summary>
    public static readonly AccentTheme Default = new("hazard", "Hazard", Color.Parse("#FFC21A"), Plan.Free);

    // Hazard is free; the Pro colours follow; chrome, arc and redline need Ultra.
    public static IReadOnlyList<AccentTheme> All { get; } =
    [
        Default,
        new("aurora", "Aurora", Color.Parse("#9B87FF"), Plan.Pro),
        new("ember", "Ember", Color.Parse("#FF6A3D"), Plan.Pro),
        new("mint", "Mint", Color.Parse("#2FD6A8"), Plan.Pro),
        new("sakura", "Sakura", Color.Parse("#FF6FAE"), Plan.Pro),
        new("ocean", "Ocean", Color.Parse("#3AA8FF"), Plan.Pro),
        new("volt", "Volt", Color.Parse("#C5F135"), Plan.Pro),
        new("cobalt", "Cobalt", Color.Parse("#5B74FF"), Plan.Pro),
        new("toxin", "Toxin", Color.Parse("#5CFF8A"), Plan.Pro),
        new("orchid", "Orchid", Color.Parse("#D06BFF"), Plan.Pro),
        new("flare", "Flare", Color.Parse("#FF9A1F"), Plan.Pro),
        new("glacier", "Glacier", Color.Parse("#A6E6FF"), Plan.Pro),
        new("bone", "Bone", Color.Parse("#E4DAC2"), Plan.Pro),
        new("chrome", "Chrome", Color.Parse("#D3DAE3"), Plan.Ultra),
        new("arc", "Arc", Color.Parse("#22E1F0"), Plan.Ultra),
        new("redline", "Redline", Color.Parse("#FF3D5A"), Plan.Ultra)
    ];

    /// <summary>The dark window background every accent is measured against.</summary>
    internal static readonly Color Window = Color.Parse("#0B0C0E");

    /// <summary>WCAG relative luminance of an sRGB colour.</summary>
    internal static double Luminance(Color c) =>
        0.2126 * Linear[c.R] + 0.7152 * Linear[c.G] + 0.0722 * Linear[c.B];

    /// <summary>sRGB to linear channel values, precomputed.</summary>
    static readonly double[] Linear = Enumerable.Range(0, 256)
        .Select(v =>
        {
            double x = v / 255.0;
            // sRGB transfer curve. For v = 10, x ≈ 0.0392 falls under the threshold and becomes ≈
            // 0.00304.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        })
        .ToArray();

    /// <summary>Linear blend of two colours, t from 0 to 1.</summary>
    internal static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t));
}

/// <summary>How the app looks: its accent, whether the adaptive washes show, and whether they move.</summary>
internal sealed record ThemeLook(Color Accent, bool Adaptive, bool Motion);

/// <summary>The colour maths behind the wheel and the adaptive look.</summary>
internal static class AdaptiveLook
{
    /// <summary>Hue in degrees (any value, wrapped), saturation and value from 0 to 1.</summary>
    public static Color FromHsv(double h, double s, double v)
    {
        // Wraps into [0, 360): -30 becomes 330 and 400 becomes 40.
        h = ((h % 360) + 360) % 360;
        s = Math.Clamp(s, 0, 1);
        v = Math.Clamp(v, 0, 1);
        var c = v * s;
        var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = v - c;
        // After wrapping, the sector is 0 to 5; the default arm covers 5.
        var (r, g, b) = (int)(h / 60) switch
        {
            0 => (c, x, 0d),
            1 => (x, c, 0d),
            2 => (0d, c, x),
            3 => (0d, x, c),
            4 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        // Rounds rather than truncates, so v = 1 gives 255 and ToHsv round-trips closely.
        static byte B(double f) => (byte)Math.Round(f * 255);
        return Color.FromRgb(B(r + m), B(g + m), B(b + m));
    }

    /// <summary>
    /// Sets the two washes the adaptive backdrop draws: the accent's own glow, and its partner
    /// a little further round the wheel.
    /// </summary>
    public static void ApplyWashes(Color accent)
    {
        if (Application.Current is not { } app) return;
        var (h, s, v) = ToHsv(accent);
        app.Resources["AdaptiveWashBrush"] = Wash(accent, new RelativePoint(0.15, 0.1, RelativeUnit.Relative));
        // The partner sits 150° on, wrapped by FromHsv: hue 300 gives 90. The two glows sit in
        // opposite corners.
        app.Resources["AdaptiveWashPartnerBrush"] = Wash(FromHsv(h + 150, s, v), new RelativePoint(0.9, 0.95, RelativeUnit.Relative));
    }

    /// <summary>
    /// Alpha 0x30 is about 19%, fading to transparent at 60% of the size. Origin equals centre, so
    /// the fade is even all round.
    /// </summary>
    private static IBrush Wash(Color color, RelativePoint centre) => new RadialGradientBrush
    {
        Center = centre,
        GradientOrigin = centre,
        RadiusX = new RelativeScalar(0.6, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(0.6, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.FromArgb(0x30, color.R, color.G, color.B), 0), new GradientStop(Colors.Transparent, 1) },
    };

    /// <summary>The inverse of <see cref="FromHsv"/>: hue in degrees, saturation and value from 0 to 1.</summary>
    public static (double H, double S, double V) ToHsv(Color color)
    {
        double r = color.R / 255d, g = color.G / 255d, b = color.B / 255d;
        var max = Math.Max(r, Math.Max(g, b));
        var delta = max - Math.Min(r, Math.Min(g, b));
        // Greys have delta 0 and get hue 0. The red branch's % 6 can go negative, which the +360
        // below corrects.
        var h = delta == 0 ? 0
            : max == r ? 60 * ((g - b) / delta % 6)
            : max == g ? 60 * ((b - r) / delta + 2)
            : 60 * ((r - g) / delta + 4);
        // Black gives saturation 0 instead of dividing by zero.
        return ((h + 360) % 360, max == 0 ? 0 : delta / max, max);
    }
}
