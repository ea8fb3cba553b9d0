namespace RenroLor.Desktop.Services.Cloud;

using System.Text.Json.Nodes;
using RenroLor.Desktop.Services.Editing;

/// <summary>
/// One team brand kit (team side), as the team's brand kit list returns
/// it per entry (the logo/intro/outro are the assets' version stamps, and
/// CaptionBox is the boxed-caption switch).
/// </summary>
public sealed record TeamKit(
    string Id,
    string Name,
    string Text,
    string Font,
    string Position,
    int Size,
    int Opacity,
    string Primary,
    string Secondary,
    string Accent,
    string CaptionColor,
    bool CaptionBox,
    bool IsDefault,
    long Logo,
    long Intro,
    long Outro,
    string By)
{
    /// <summary>
    /// Parses the wire entry; every field is defensively defaulted.
    /// </summary>
    public static TeamKit From(JsonNode n)
    {
        string colorName = Json.Text(n, "name", "Brand kit");
        string colorText = Json.Text(n, "text", "");
        string colorFont = Json.Text(n, "font", "Segoe UI");
        string colorPosition = Json.Text(n, "position", "bottom-right");
        int colorSize = Json.Int(n, "size", 12);
        int colorOpacity = Json.Int(n, "opacity", 90);
        // The three brand colours sit in a nested colors object, and the conditional access keeps
        // a null entry from throwing before Json.Text sees it.
        string colorPrimary = Json.Text(n?["colors"], "primary", "#FFC21A");
        string colorSecondary = Json.Text(n?["colors"], "secondary", "#0B0C0E");
        string colorAccent = Json.Text(n?["colors"], "accent", "#FFFFFF");
        string captionColor =
            Json.Text(n?["captions"], "color", "#FFFFFF");
        // An object or array under background is not a JsonValue, so the cast yields null and it
        // counts as missing here rather than throwing.
        JsonValue? captionBackground = n?["captions"]?["background"] as JsonValue;
        // The box switch is on unless the wire says false outright. A missing background, or one
        // that is a JSON string or number rather than a boolean, leaves it true.
        bool captionBox = captionBackground is null
            || !captionBackground.TryGetValue<bool>(out bool value)
            || value;
        return new(
            Json.Text(n, "id", ""),
            colorName,
            colorText,
            colorFont,
            colorPosition,
            colorSize,
            colorOpacity,
            colorPrimary,
            colorSecondary,
            colorAccent,
            captionColor,
            captionBox,
            Json.Bool(n, "isDefault"),
            Json.Long(n?["logo"], "version", 0L),
            Json.Long(n?["intro"], "version", 0L),
            Json.Long(n?["outro"], "version", 0L),
            Json.Text(n, "by", ""));
    }

    /// <summary>
    /// The kit as an applicable <see cref="BrandStyle"/>, with the three
    /// assets pointed at the given paths (empty where a kit has none).
    /// </summary>
    public BrandStyle ToBrand(string logo, string intro, string outro) => new()
    {
        Name = Name,
        LogoPath = logo,
        Text = Text,
        Font = Font,
        TextColor = Accent,
        Corner = Position,
        LogoSize = Size,
        Opacity = Opacity,
        CaptionColor = CaptionColor,
        CaptionBox = CaptionBox,
        IntroPath = intro,
        OutroPath = outro
    };
}
