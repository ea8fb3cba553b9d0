using System.Net;
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Squad;

/// <summary>A squad as the service describes it, with <see cref="You"/> the caller's member id.</summary>
internal sealed record SquadInfo(string Id, string Name, string You, string? Invite,
    IReadOnlyList<SquadMemberInfo> Members, long StorageUsed, long StorageLimit)
{
    public static SquadInfo From(JsonNode? n) => new(
        n?["id"]?.GetValue<string>() ?? "",
        n?["name"]?.GetValue<string>() ?? "",
        n?["you"]?.GetValue<string>() ?? "",
        n?["invite"]?.GetValue<string>(),
        (n?["members"]?.AsArray() ?? new JsonArray())
            .Select(m => new SquadMemberInfo(
                m?["id"]?.GetValue<string>() ?? "",
                m?["name"]?.GetValue<string>() ?? "",
                m?["owner"]?.GetValue<bool>() ?? false,
                m?["online"]?.GetValue<bool>() ?? false))
            .ToList(),
        n?["storageUsed"]?.GetValue<long>() ?? 0,
        n?["storageLimit"]?.GetValue<long>() ?? 0);
}

internal sealed record SquadMemberInfo(string Id, string Name, bool Owner, bool Online);

/// <summary>The online service refused or couldn't be reached; the message is for the user.</summary>
internal sealed class SquadException(string message, HttpStatusCode? status = null) : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;

    /// <summary>The service no longer knows this member (removed, or the squad is gone).</summary>
    public bool NotAMember => Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound;
}
