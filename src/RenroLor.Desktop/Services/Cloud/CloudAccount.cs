/*
 * Turns a profile JSON node into an account record through the one static factory, which reads
 * each field on its own and falls back to a default when it is absent. A null node is accepted and
 * yields an empty-id account on the free plan. Fields read with TryGetValue also fall back when
 * the value has the wrong type or fails its positivity or non-empty check.
 */
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Cloud;

/// <summary>
/// What the app knows about the signed-in account — parsed out of the profile JSON. Absent fields keep their
/// constructor defaults, so a profile that omits the storage block still yields an account (just at 0 of 0).
/// Watermark omission is treated as "still on" for the free plan and "off" for any other plan.
/// </summary>
internal sealed record CloudAccount(string Id, string Name, string Handle, string Plan, string PlanLabel,
    long Used, long Limit, int Clips,
    string? PlanKey = null,
    string FriendCode = "",
    DateTimeOffset? HandleChangeAt = null,
    string? RoleLabel = null,
    string? BadgeLabel = null,
    bool HideBadge = false,
    int Lines = 1080,
    long MaxClip = CloudAccount.FreeMaxClip,
    int MaxSeconds = CloudAccount.FreeMaxSeconds,
    string? Email = null,
    bool EmailVerified = false,
    bool Google = false,
    bool Watermark = true,
    bool HasPassword = false)
{
    /// <summary>
    /// 100 × 1024 × 1024 = 104,857,600 bytes, used by From whenever maxClip is missing or not
    /// positive.
    /// </summary>
    public const long FreeMaxClip = 100L * 1024 * 1024;
    public const int FreeMaxSeconds = 40;

    /// <summary>
    /// Each lookup chains through null-conditionals, so a missing node, key or nested storage or
    /// badge object yields that field's default instead of throwing.
    /// </summary>
    public static CloudAccount From(JsonNode? n)
    {
        string id = n?["id"]?.GetValue<string>() ?? "";
        string name = n?["name"]?.GetValue<string>() ?? "";
        string? handle = n?["handle"]?.GetValue<string>();
        string plan = n?["plan"]?.GetValue<string>() ?? "free";
        string planLabel = n?["planLabel"]?.GetValue<string>() ?? "Free";
        long used = n?["storage"]?["used"]?.GetValue<long>() ?? 0;
        long limit = n?["storage"]?["limit"]?.GetValue<long>() ?? 0;
        int clips = n?["clips"]?.GetValue<int>() ?? 0;
        string? planKey = n?["planKey"]?.GetValue<string>();
        string friend = n?["friendCode"]?.GetValue<string>() ?? "";
        // The value is taken as Unix milliseconds. For example, 1000 becomes one second past the
        // epoch, while 0 or a negative number gives null.
        DateTimeOffset? changedAt = n?["handleChangeAt"] is JsonValue cv && cv.TryGetValue(out long cms) && cms > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(cms) : null;
        string? role = n?["roleLabel"] is JsonValue rv && rv.TryGetValue(out string? rs) && rs.Length > 0 ? rs : null;
        string? badge = n?["badge"]?["label"] is JsonValue bv && bv.TryGetValue(out string? bs) && bs.Length > 0 ? bs : null;
        bool hide = n?["hideBadge"] is JsonValue hv && hv.TryGetValue(out bool hb) && hb;
        // Only a positive integer is kept, so 0 or -5 both become 1080.
        int lines = n?["lines"] is JsonValue lv && lv.TryGetValue(out int li) && li > 0 ? li : 1080;
        long maxClip = n?["maxClip"] is JsonValue mv && mv.TryGetValue(out long mb) && mb > 0 ? mb : FreeMaxClip;
        int maxSeconds = n?["maxSeconds"] is JsonValue sv && sv.TryGetValue(out int ms) && ms > 0 ? ms : FreeMaxSeconds;
        string? email = n?["email"] is JsonValue ev && ev.TryGetValue(out string? es) && es.Length > 0 ? es : null;
        bool emailVerified = n?["emailVerified"] is JsonValue vv && vv.TryGetValue(out bool vb) && vb;
        bool google = n?["google"] is JsonValue gv && gv.TryGetValue(out bool gb) && gb;
        // If the key is present, its boolean wins. Otherwise plan "pro" gives false, and a missing
        // plan counts as "free" and gives true.
        bool watermark = n?["watermark"] is JsonValue wv && wv.TryGetValue(out bool wb)
            ? wb : (n?["plan"]?.GetValue<string>() ?? "free") == "free";
        bool hasPassword = n?["hasPassword"] is JsonValue pv && pv.TryGetValue(out bool pb) && pb;
        // Arguments are positional and must follow the primary constructor's parameter order.
        return new CloudAccount(id, name, handle, plan, planLabel, used, limit, clips,
            planKey, friend, changedAt, role, badge, hide, lines, maxClip, maxSeconds,
            email, emailVerified, google, watermark, hasPassword);
    }
}
