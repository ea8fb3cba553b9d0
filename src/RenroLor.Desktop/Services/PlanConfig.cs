using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenroLor.Desktop.Services;

/// <summary>Where you buy a plan, and where you manage one. One place, so turning Pro and Ultra on is one edit.</summary>
internal static class PlanConfig
{
    // Polar checkout links for the monthly plans.
    public const string ProCheckoutUrl =
        "https://buy.polar.sh/polar_cl_PRO_CHECKOUT_LINK_ID";

    public const string UltraCheckoutUrl =
        "https://buy.polar.sh/polar_cl_ULTRA_CHECKOUT_LINK_ID";

    // Taking a plan for the year, charged once. Empty until it is live.
    public const string ProYearlyCheckoutUrl = "";

    public const string UltraYearlyCheckoutUrl = "";

    // The customer portal, where a subscription is cancelled or repaid.
    public const string ManageUrl = "https://polar.sh/example-org/portal";

    // Donations: a pay-what-you-want checkout. Empty until it is live.
    public const string DonateUrl = "";

    /// <summary>
    /// Free and any other value give an empty link, meaning there is nothing to buy. The yearly
    /// links are not reached from here.
    /// </summary>
    public static string CheckoutUrl(Plan plan) => plan switch
    {
        Plan.Pro => ProCheckoutUrl,
        Plan.Ultra => UltraCheckoutUrl,
        _ => "",
    };

    /// <summary>The donation checkout for an amount, prefilled in cents. Empty if donating is off.</summary>
    public static string DonateLink(decimal dollars)
    {
        // An empty DonateUrl means donating is off. Every caller gets an empty link.
        if (DonateUrl.Length == 0)
        {
            return "";
        }
        // Zero or a negative amount gives no link rather than a zero charge.
        if (dollars <= 0)
        {
            return "";
        }

        // Keeps an existing query intact: "…?ref=x" becomes "…?ref=x&amount=500".
        var sep = DonateUrl.Contains('?') ? "&" : "?";
        // The amount is truncated to cents: 4.99 gives 499, and 2.505 gives 250. The invariant
        // culture keeps the digits the same on every machine.
        return DonateUrl + sep + string.Create(CultureInfo.InvariantCulture, $"amount={(long)(dollars * 100)}");
    }
}

/// <summary>What donating returns, and how much a dollar buys.</summary>
///
/// <para>A donation buys cloud storage, one gigabyte for a dollar, up to twenty five.</para>
internal static class Donations
{
    /// <summary>Cloud gigabytes one dollar buys, on top of the plan's.</summary>
    public const int GbPerDollar = 1;

    /// <summary>The most a donation adds.</summary>
    public const int MaxGb = 25;

    /// <summary>The suggested amounts, in dollars.</summary>
    public static IReadOnlyList<decimal> Amounts { get; } = [3, 5, 10, 25];

    /// <summary>The least a donation has to be to put your name in the credits.</summary>
    public const decimal CreditsFrom = 5;

    /// <summary>What a donation returns.</summary>
    public static IReadOnlyList<string> Perks { get; } =
    [
        "A Supporter badge",
        $"{GbPerDollar} GB more cloud storage for every dollar, up to {MaxGb} GB, for good",
        $"Your name in the credits from ${CreditsFrom:0} in all",
    ];

    /// <summary>Two decimals on a figure that needs them, none on one that does not.</summary>
    public static string Money(long cents) => cents % 100 == 0
        ? string.Create(CultureInfo.InvariantCulture, $"${cents / 100}")
        : string.Create(CultureInfo.InvariantCulture, $"${cents / 100m:0.00}");
}

/// <summary>How big a recording and an export are allowed to be.</summary>
///
/// <para>A plan promises a height, and a choice below it still works: someone on Pro can record at
/// 1080 to share quickly. They cannot go above what they paid for, and a higher setting already
/// saved falls back to it rather than failing - a plan can end and the saved settings stay.
/// 2160 means "as high as this plan allows", so upgrading takes effect without a second setting.</para>
internal static class Resolutions
{
    /// <summary>The tallest a recording or an export can be. 4K UHD.</summary>
    public const int Max = 2160;

    /// <summary>The tallest that applies: what was asked for, capped by the plan, never below 480.</summary>
    ///
    /// <para>0 asks for whatever the plan allows.</para>
    public static int Effective(int choice, int planLines = Max) =>
        Math.Min(choice > 0 ? choice : Max, Math.Clamp(planLines, 480, Max));

    /// <summary>What it is called, because "2160" does not mean "4K" to anyone scrolling the list.</summary>
    public static string Name(int lines) => lines switch
    {
        <= 0 => "Native",
        Max => "4K",
        _ => string.Create(CultureInfo.InvariantCulture, $"{lines}p"),
    };

    /// <summary>From the best down, because that is what a choice wants first.</summary>
    public static readonly IReadOnlyList<int> Choices = [0, 2160, 1440, 1080, 720, 480];
}
