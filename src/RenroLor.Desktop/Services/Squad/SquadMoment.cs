/*
 * Turns one moment from the squad service's JSON into a record that carries the members' clip
 * views. A missing field falls back to an empty string, zero or false, so a null node still yields
 * a record.
 */
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Squad;

// One moment of the squad's library, with the members' clips of it.
internal sealed record SquadMoment(
    string Id, string Game, string Type, long At, string By, string ByName, string Text, bool Star,
    IReadOnlyList<SquadView> Views)
{
    /// <summary>
    /// Each entry of the views array becomes a SquadView, in order. A null entry gives an
    /// all-default view rather than being skipped, and "seconds" is read as a double so a
    /// fractional clip length survives.
    /// </summary>
    public static SquadMoment From(JsonNode? n) => new(
        n?["id"]?.GetValue<string>() ?? "",
        n?["game"]?.GetValue<string>() ?? "",
        n?["type"]?.GetValue<string>() ?? "",
        n?["at"]?.GetValue<long>() ?? 0,
        n?["by"]?.GetValue<string>() ?? "",
        n?["byName"]?.GetValue<string>() ?? "",
        n?["text"]?.GetValue<string>() ?? "",
        n?["star"]?.GetValue<bool>() ?? false,
        (n?["views"]?.AsArray() ?? new JsonArray())
            .Select(v => new SquadView(
                v?["member"]?.GetValue<string>() ?? "",
                v?["name"]?.GetValue<string>() ?? "",
                v?["utc_start"]?.GetValue<long>() ?? 0,
                v?["seconds"]?.GetValue<double>() ?? 0,
                v?["uploaded"]?.GetValue<bool>() ?? false,
                v?["mine"]?.GetValue<bool>() ?? false))
            .ToList());
}
