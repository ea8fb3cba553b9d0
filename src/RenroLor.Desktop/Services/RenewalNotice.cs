using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services;

/// <summary>The Plan page's renewal notice, shown shortly before a subscription renews or ends.
/// It is shown once for each renewal date: the caller passes the renewal date (in Unix
/// milliseconds) the user last saw a notice for.</summary>
internal static class RenewalNotice
{
    /// <summary>Warn within this span; with more days away a renewal is silent.</summary>
    public static readonly TimeSpan Ahead = TimeSpan.FromDays(3);

    /// <summary>The notice to show now: the heading and the detail text. Null
    /// once warned for this renewal date, after it has passed or well off, or without a renewal date.</summary>
    public static (string kind, string text)? For(
        DateTimeOffset? renews, bool ending, string plan, DateTimeOffset now, long? noticed)
    {
        // Null when there is no date, the date is now or past, it is over 3 days away, or it was
        // already noticed. Matching is by exact Unix milliseconds, so the caller must store
        // at.ToUnixTimeMilliseconds().
        if (renews is not { } at || at <= now || at - now > Ahead || noticed == at.ToUnixTimeMilliseconds())
            return null;
        var when = Day(at, now);
        return ending
            ? ("Subscription ending", $"Your {plan} subscription ends {when}. Renew it to keep {plan}.")
            : ("Subscription renews soon", $"Your {plan} subscription renews {when}. " +
                "Change it with Manage in Settings > Plan.");
    }

    /// <summary>A moment as "today", "tomorrow" or "on Friday, May 1" by local calendar
    /// day.</summary>
    internal static string Day(DateTimeOffset at, DateTimeOffset now)
    {
        // Counts local calendar days, not 24-hour spans: 23:00 tonight to 01:00 the next day is
        // "tomorrow", though only two hours away.
        var days = (at.ToLocalTime().Date - now.ToLocalTime().Date).Days;
        return days switch
        {
            <= 0 => "today",
            1 => "tomorrow",
            _ => "on " + at.ToLocalTime().ToString("dddd, MMM d",
                System.Globalization.CultureInfo.CurrentCulture),
        };
    }
}

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(List<NoticeRecord>))]
internal sealed partial class NoticeJson : JsonSerializerContext;
