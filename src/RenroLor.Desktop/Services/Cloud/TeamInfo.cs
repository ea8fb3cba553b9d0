/*
 * Turns JSON nodes from cloud responses into immutable records for the account's team list, single
 * team members and full team details. Each From method reads fields through the Json helpers,
 * passing fallback values such as a "viewer" role, a "member" state or five seats. Nested arrays
 * are mapped element by element through the TeamSummary and TeamMember factories.
 */
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Cloud;

/// <summary>The teams the account belongs to (what "My Teams" lists).</summary>
public sealed record TeamList(
    IReadOnlyList<TeamSummary> Teams, bool CanCreate, int Seats, string Reason)
{
    public static TeamList From(JsonNode n)
    {
        // The as cast yields null for a missing or non-array "teams" node, which then becomes an
        // empty list, so Teams itself is never null.
        var a = n?["teams"] as JsonArray;
        return new TeamList(
            a != null ? a.Select(TeamSummary.From).ToList() : new List<TeamSummary>(),
            Json.Bool(n, "canCreate"), Json.Int(n, "seats", 5), Json.Text(n, "reason", ""));
    }
}

public sealed record TeamMember(
    string Account, string Name, string? Handle, string Role, string State)
{
    public static TeamMember From(JsonNode n) => new(
        Json.Text(n, "account", ""), Json.Text(n, "name", "Player"),
        Json.TextOrNull(n, "handle"), Json.Text(n, "role", "viewer"),
        Json.Text(n, "state", "member"));

    /// <summary>
    /// Only the exact state string "invited" counts as an invite; any other state, including the
    /// "member" fallback, gives false.
    /// </summary>
    public bool IsInvite => State == "invited";
}

public sealed record TeamInfo(
    string Id, string Name, string Role, string State, string OwnerName,
    bool Active, int SeatsUsed, int SeatsMax, IReadOnlyList<TeamMember> Members,
    long Used, long Limit, int ArchiveDays, int? RemoveAfterDays, int Clips,
    bool CanUpload, bool CanBrand, bool CanReview, bool CanManage)
{
    public static TeamInfo From(JsonNode n)
    {
        var id = Json.Text(n, "id", "");
        var name = Json.Text(n, "name", "");
        var role = Json.Text(n, "role", "viewer");
        var state = Json.Text(n, "state", "member");
        // The owner name is read from the nested "owner" object; when n is null, n?["owner"]
        // passes null on to the helper.
        var owner = Json.Text(n?["owner"], "name", "");
        var active = Json.Bool(n, "active");

        var seats = n?["seats"];
        var used = Json.Int(seats, "used", 0);
        var max = Json.Int(seats, "max", 5);

        var ma = n?["members"] as JsonArray;
        var members = ma != null ? ma.Select(TeamMember.From).ToList()
                                 : new List<TeamMember>();

        var storage = n?["storage"];
        var sUsed = Json.Long(storage, "used", 0L);
        var sLimit = Json.Long(storage, "limit", 0L);

        var archiveDays = Json.Int(n, "archiveDays", 60);
        // The value is kept only if it reads as an int and is positive: 14 stays 14, while 0, -3
        // or a non-numeric value become null.
        int? removeAfter = n?["removeAfterDays"] is JsonValue rv
            && rv.TryGetValue<int>(out var rd) && rd > 0 ? rd : null;

        var clips = Json.Int(n, "clips", 0);

        return new TeamInfo(id, name, role, state, owner, active, used, max,
            members, sUsed, sLimit, archiveDays, removeAfter, clips,
            Json.Bool(n?["can"], "upload"), Json.Bool(n?["can"], "brand"),
            Json.Bool(n?["can"], "review"), Json.Bool(n?["can"], "manage"));
    }
}
