namespace RenroLor.Desktop.Services.Editing;

/// <summary>One render recipe: a frame to cut down to, and how its file is marked.</summary>
/// <param name="Id">The value stored for the shape.</param>
/// <param name="Label">What the editor's shape picker shows.</param>
/// <param name="Aspect">
///     The frame, "", "16:9", "9:16" or "1:1"; empty keeps the clip's own shape.
/// </param>
/// <param name="Suffix">Appended to the file name, so one export never overwrites another.</param>
/// <param name="Detail">The platforms, for the recipes list.</param>
public sealed record ExportShape(string Id, string Label, string Aspect, string Suffix, string Detail)
{
    /// <summary>
    /// Pickers bound to the record show the label.
    /// </summary>
    public override string ToString() => Label;
}

public static class ExportShapes
{
    public static readonly ExportShape Original = new("original", "Same as the clip", "", "", "The clip's own shape");
    public static readonly ExportShape Wide = new("wide", "16:9", "16:9", "_16x9", "YouTube and Twitch");
    public static readonly ExportShape Vertical = new("vertical", "9:16 vertical", "9:16", "_9x16", "TikTok, Shorts and Reels");
    public static readonly ExportShape Square = new("square", "1:1 square", "1:1", "_1x1", "Instagram and X");

    /// <summary>
    /// These are the three cropping shapes rendered by the "all" choice; Original is left out.
    /// </summary>
    public static IReadOnlyList<ExportShape> All { get; } = [Wide, Vertical, Square];

    /// <summary>Every shape a clip can be exported as, the clip's own shape first.</summary>
    public static IReadOnlyList<ExportShape> Single { get; } = [Original, Wide, Vertical, Square];

    /// <summary>
    /// An unknown or null id falls back to Original. The match is case-sensitive.
    /// </summary>
    public static ExportShape ById(string id) => Single.FirstOrDefault(s => s.Id == id) ?? Original;
}

/// <summary>One option of the editor's shape picker: a single shape, or every shape in one export.</summary>
/// <param name="Id">The value stored for the choice.</param>
/// <param name="Label">What the picker shows.</param>
/// <param name="Detail">Where the shape lands.</param>
/// <param name="Shapes">Every shape an export with this choice renders; more than one only for All.</param>
/// <param name="Needs">
///     The lowest plan allowed to pick it. "All" needs Ultra; the three single shapes need Pro.
/// </param>
public sealed record ExportShapeChoice(string Id, string Label, string Detail,
    IReadOnlyList<ExportShape> Shapes, Plan Needs)
{
    /// <summary>
    /// The first entry is the fallback for unknown ids and must stay the one every plan may pick.
    /// </summary>
    public static IReadOnlyList<ExportShapeChoice> All { get; } =
    [
        new("original", "Same as the clip", "The clip's own shape",
            [ExportShapes.Original], Plan.Free),
        new("wide", "16:9", "YouTube and Twitch", [ExportShapes.Wide], Plan.Pro),
        new("vertical", "9:16 vertical", "TikTok, Shorts and Reels",
            [ExportShapes.Vertical], Plan.Pro),
        new("square", "1:1 square", "Instagram and X", [ExportShapes.Square], Plan.Pro),
        new("all", "All three", "16:9, 9:16 and 1:1 in one export, a clip each",
            ExportShapes.All, Plan.Ultra),
    ];

    public static ExportShapeChoice ById(string id) => All.FirstOrDefault(c => c.Id == id) ?? All[0];

    /// <summary>
    /// Pro is met by any plan other than Free, and Ultra only by Ultra itself. Anything else, Free
    /// included, is open to all.
    /// </summary>
    public bool AllowedOn(Plan plan) => Needs switch
    {
        Plan.Pro => plan != Plan.Free,
        Plan.Ultra => plan == Plan.Ultra,
        _ => true,
    };

    /// <summary>Shown over a choice the current plan falls short of.</summary>
    public string NeedsLabel => Needs switch
    {
        Plan.Pro => "PRO",
        Plan.Ultra => "ULTRA",
        _ => "",
    };

    /// <summary>True when any shape of the choice cuts the frame down.</summary>
    public bool Crops => Shapes.Any(s => s.Aspect.Length > 0);

    public override string ToString() => Label;
}
