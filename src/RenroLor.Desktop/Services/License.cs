using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services;

/// <summary>
/// Held in memory with Key in plain text. Only the copy written by Save carries the protected form,
/// and Load undoes it again.
/// </summary>
internal sealed class LicenseState
{
    /// <summary>The plan it buys, as the server last confirmed it.</summary>
    public Plan Plan { get; set; } = Plan.Free;

    /// <summary>When a year's membership runs out, or null for a membership that carries on monthly.</summary>
    public DateTimeOffset? Expires { get; set; }

    /// <summary>Last time the licence was checked with the server.</summary>
    public DateTimeOffset? LastChecked { get; set; }

    /// <summary>The next charge on a monthly licence.</summary>
    public DateTimeOffset? Renews { get; set; }

    /// <summary>True when cancelling has been agreed, so there is nothing to charge.</summary>
    public bool Ending { get; set; }

    /// <summary>Last time the server confirmed the licence; the offline grace runs from here.</summary>
    public DateTimeOffset? LastOk { get; set; }

    public bool IsSpecial { get; set; }

    /// <summary>What a plan's choice is capped to, from the server.</summary>
    public int? Lines { get; set; }

    /// <summary>The colour themes a plan opens, by the server's answer.</summary>
    public List<string>? Themes { get; set; }

    /// <summary>Cloud storage bought on top of a plan's, in bytes.</summary>
    public long ExtraStorage { get; set; }

    /// <summary>Who holds this licence, "owner" or "member".</summary>
    public string? Role { get; set; }

    /// <summary>What the holder's badge reads.</summary>
    public string? RoleLabel { get; set; }

    /// <summary>The perk names this plan gives, in order, from the server.</summary>
    public List<string>? Perks { get; set; }

    /// <summary>Whether the server would put the name here in the credits.</summary>
    public bool CreditsAllowed { get; set; }

    /// <summary>Whether the holder is a supporter.</summary>
    public bool Supporter { get; set; }

    /// <summary>How much was donated, in cents.</summary>
    public long? Donated { get; set; }

    /// <summary>
    /// Worked out from Key, so it is kept out of the file. An empty Key means there is no licence
    /// at all.
    /// </summary>
    [JsonIgnore]
    public bool HasKey => Key.Length > 0;

    /// <summary>
    /// Returns a fresh Free state, with no key, when the file is missing, unreadable or not valid
    /// JSON. Other exceptions still propagate.
    /// </summary>
    public static LicenseState Load(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                // A file holding a JSON null deserialises to null, so it falls back to the
                // defaults too.
                var state = JsonSerializer.Deserialize(File.ReadAllText(file), PlanJson.Default.LicenseState) ?? new LicenseState();
                // The token is protected on disk, never written in plain text.
                if (state.HasKey)
                {
                    // If the key cannot be unprotected, it becomes empty. HasKey is then false,
                    // and IsActive reports the licence as untrusted.
                    state.Key = Online.Unprotect(state.Key) ?? "";
                }
                return state;
            }
        }
        // A file that cannot be read is the same as one that is not there: nothing taken.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new LicenseState();
    }

    /// <summary>
    /// Writes a separate copy so that this instance keeps its plain Key. Unlike Load, any IO
    /// failure propagates to the caller.
    /// </summary>
    public void Save(string file)
    {
        // Every stored property has to be listed here. One left out is saved as its default value
        // and comes back that way on the next Load.
        var stored = new LicenseState
        {
            Key = HasKey ? Online.Protect(Key) : "",
            Display = Display, Plan = Plan, Expires = Expires, LastChecked = LastChecked,
            Renews = Renews, Ending = Ending, LastOk = LastOk,
            CreditName = CreditName, InCredits = InCredits,
            IsSpecial = IsSpecial, Lines = Lines, Themes = Themes, ExtraStorage = ExtraStorage,
            Role = Role, RoleLabel = RoleLabel, Perks = Perks, CreditsAllowed = CreditsAllowed,
            Reason = Reason, Supporter = Supporter, Donated = Donated,
        };
        // The path must include a directory, because of the null-forgiving operator. The folder is
        // created on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(stored, PlanJson.Default.LicenseState));
    }

    /// <summary>Clears every value a previous licence wrote, so a stale grant can't survive a removal.</summary>
    public void Clear()
    {
        var empty = "";
        Display = Key = empty;
        Plan = Plan.Free;
        // With LastOk null, IsActive is false. With Key also empty, NeedsCheck is false, so
        // nothing is asked of the server.
        Renews = LastOk = LastChecked = Expires = null;
        Ending = false;
        IsSpecial = false;
        Lines = null;
        Themes = null;
        ExtraStorage = 0;
        Role = RoleLabel = null;
        Perks = null;
        CreditsAllowed = false;
        Reason = empty;
        Supporter = false;
        Donated = null;
    }

    public string Key { get; set; } = "";
    public string Display { get; set; } = "";
    public string CreditName { get; set; } = "";
    /// <summary>
    /// A new state is in the credits unless the holder opts out.
    /// </summary>
    public bool InCredits { get; set; } = true;

    /// <summary>Why the licence was taken away, for whoever is asking what happened to their account.</summary>
    public string Reason { get; set; } = "";
}

/// <summary>How a saved licence turns into the plan that applies right now.</summary>
internal static class LicenseRules
{
    /// <summary>The plan a licence grants right now, or Free when it cannot be trusted.</summary>
    ///
    /// <remarks>
    /// Trust is two things: a membership that is still inside its term, and a confirmation that is no
    /// older than <see cref="OfflineGrace"/>. A yearly member is downgraded once the date runs out,
    /// with no connection needed. A monthly one has no date to run out and ends once the last
    /// confirmation is too old.
    /// </remarks>
    public static Plan Effective(LicenseState state, DateTimeOffset now) =>
        IsActive(state, now) ? state.Plan : Plan.Free;

    /// <summary>Whether the licence should be trusted right now.</summary>
    public static bool IsActive(LicenseState state, DateTimeOffset now)
    {
        // A key that was never confirmed is not trusted, whatever Plan says.
        if (!state.HasKey || state.LastOk is not { } okStamp)
        {
            return false;
        }

        // An expiry that equals now already counts as ended. A null Expires, for monthly, skips
        // this test.
        if (state.Expires is { } ends && ends <= now)
        {
            return false;
        }

        // Inclusive: a confirmation exactly 14 days old still passes, and 14 days and one second
        // gives Free. A LastOk later than now gives a negative span and passes.
        return now - okStamp <= OfflineGrace;
    }

    /// <summary>Whether to contact the server again, because there is no cached answer or it aged out.</summary>
    public static bool NeedsCheck(LicenseState state, DateTimeOffset now) =>
        state.HasKey
        && (state.LastChecked is not { } checkedAt
            || now - checkedAt >= RecheckEvery);

    /// <summary>How long a licence is honoured without a fresh confirmation from the server.</summary>
    ///
    /// <remarks>
    /// Somebody recording somewhere with no signal keeps their plan. It must not be so long that a
    /// revoked licence lives on indefinitely though, so it is two weeks, comfortably past
    /// <see cref="RecheckEvery"/> which already catches a cancellation for anyone online.
    /// </remarks>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    /// <summary>How often to reconfirm, so a revoked licence stops being honoured promptly.</summary>
    public static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(12);
}
