using System.Collections.Generic;
using System.Globalization;

namespace RenroLor.Desktop.Services;

// What each plan includes, and what it costs.

internal sealed record PlanInfo(Plan Plan, string Id, string Label, decimal Price,
    decimal YearlyPrice, int RecordLines, int StorageGb, int CloudLines, int ClipMb,
    int ClipSeconds, bool CloudBadge, IReadOnlyList<string> Perks)
{
    /// <summary>"$4.99/mo", or "Free".</summary>
    public string PriceText => Price == 0
        ? "Free"
        : string.Create(CultureInfo.InvariantCulture, $"${Price:0.00}/mo");

    // The same plan taken once for the year.
    public string YearlyText => YearlyPrice == 0
        ? ""
        : string.Create(CultureInfo.InvariantCulture, $"or ${YearlyPrice:0}/yr");
}

/// <summary>
/// The only definition of each plan's limits and prices. Screens and checks read them from here.
/// </summary>
internal static class Plans
{
    /// <summary>
    /// Free is the only plan with CloudBadge on. Its clips are capped at 100 MB and 40 seconds, at
    /// 1080 lines.
    /// </summary>
    public static readonly PlanInfo Free = new(Plan.Free, "free", "Free", 0, 0,
        RecordLines: 1080, StorageGb: 2, CloudLines: 1080, ClipMb: 100, ClipSeconds: 40,
        true,
        [
            "Every recording, detection and squad feature",
            "Records and exports up to 1080p, nothing on your clips",
            "2 GB cloud library: clips up to 1080p, 100 MB and 40 seconds, with a small Made with RenroLor badge",
        ]);

    /// <summary>
    /// ClipMb 2 * 1024 is 2048 MB, and 600 seconds is 10 minutes. The year costs 49, against 12 ×
    /// 4.99 = 59.88 paid monthly.
    /// </summary>
    public static readonly PlanInfo Pro = new(Plan.Pro, "pro", "Pro", 4.99m, 49,
        RecordLines: 2160, StorageGb: 50, CloudLines: 2160, ClipMb: 2 * 1024, ClipSeconds: 600,
        false,
        [
            "Records and exports up to 4K at 60 fps",
            "4K clips in the cloud in original quality, up to 2 GB and 10 minutes each, no badge",
            "50 GB cloud library",
            "Your logo and name on exports",
            "9:16 and 1:1 exports for TikTok, Shorts, Reels and Instagram",
            "Captions from your voice, made on your PC",
            "Thirteen colour themes",
            "Pro badge and your name in the credits",
        ]);

    /// <summary>
    /// ClipMb 4 * 1024 is 4096 MB, and 1800 seconds is 30 minutes. The year costs 149, against 12 ×
    /// 14.99 = 179.88 paid monthly.
    /// </summary>
    public static readonly PlanInfo Ultra = new(Plan.Ultra, "ultra", "Ultra", 14.99m, 149,
        RecordLines: 2160, StorageGb: 300, CloudLines: 2160, ClipMb: 4 * 1024, ClipSeconds: 1800,
        false,
        [
            "Everything in Pro",
            "A team of up to 5 with a shared clip library, roles and brand kits",
            "16:9, 9:16 and 1:1 in one export",
            "Client review links with a password, an end date and feedback on the timeline",
            "4K clips in the cloud, up to 4 GB and 30 minutes each",
            "300 GB of cloud space for you and your team",
            "Every colour: three more themes and a colour wheel",
            "Adaptive themes with gradients and motion",
            "Ultra badge and top billing in the credits",
        ]);

    /// <summary>
    /// Listed cheapest first, the order a plan list is shown in.
    /// </summary>
    public static IReadOnlyList<PlanInfo> All { get; } = [Free, Pro, Ultra];

    /// <summary>
    /// Any value other than Pro or Ultra maps to Free's limits.
    /// </summary>
    public static PlanInfo For(Plan plan) => plan switch { Plan.Pro => Pro, Plan.Ultra => Ultra, _ => Free };

    /// The plan a licence carries, by the id the server sends.
    ///
    /// "plus" was the old name for the paid plan.
    public static Plan FromId(string id) => id switch { "ultra" => Plan.Ultra, "pro" or "plus" => Plan.Pro, _ => Plan.Free };
}

/// <summary>What a plan switches on.</summary>
///
/// <para>One test per feature, here, and the screen asks these.</para>
internal static class PlanTools
{
    /// <summary>Put your own logo and name on an export. Every paid plan; Free records clean.</summary>
    public static bool Branding(Plan plan) => plan != Plan.Free;

    /// <summary>9:16 and 1:1 exports, with the reframing preview. Free exports 16:9.</summary>
    public static bool Framing(Plan plan) => plan != Plan.Free;

    /// <summary>Captions from your voice. Every paid plan.</summary>
    public static bool Captions(Plan plan) => plan != Plan.Free;

    /// <summary>Several recordings exported in one run. Ultra only.</summary>
    public static bool Batch(Plan plan) => plan == Plan.Ultra;

    /// <summary>A team, a shared clip library and review links. Ultra only.</summary>
    public static bool Teams(Plan plan) => plan == Plan.Ultra;
}
