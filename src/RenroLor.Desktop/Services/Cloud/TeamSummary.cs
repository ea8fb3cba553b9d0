/*
 * Turns one team entry from a service reply into an immutable record. Missing fields are filled
 * with fallbacks, and IsInvite marks a pending invitation.
 */
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Cloud;

// One team as the online service lists it.
public sealed record TeamSummary(
    string Id, string Name, string Role, string State,
    string OwnerName, string? InvitedBy)
{
    /// <summary>
    /// Case-sensitive, so only the exact state "invited" counts.
    /// </summary>
    public bool IsInvite => State == "invited";

    public static TeamSummary From(JsonNode? n) => new(
        Json.Text(n, "id", ""),
        Json.Text(n, "name", ""),
        Json.Text(n, "role", "viewer"),
        Json.Text(n, "state", "member"),
        Json.Text(n, "ownerName", ""),
        Json.TextOrNull(n, "invitedBy"));
}
