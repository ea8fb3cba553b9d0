/*
 * Talks to a license server over HTTP. CheckAsync posts a key, credit and device, plus the app's
 * three-part version, to the verify endpoint and maps the JSON reply into a LicenseCheck.
 * CreditsAsync fetches named string lists into a Credits record. Both use one static HttpClient
 * unless one is injected, and both append paths to the server address after its trailing slash is
 * trimmed. Network, timeout and parse failures are caught rather than thrown: verification reports
 * Offline, and credits come back empty.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services;

/// The result of a verify round-trip — the plan and its display details as the server reported
/// them, plus the account fields (role / supporter) when the key carries one.
internal sealed record LicenseCheck(
    LicenseOutcome Outcome, string Message, Plan Plan = Plan.Free,
    string Display = "", DateTimeOffset? Expires = null, bool IsSpecial = false,
    int? Lines = null, IReadOnlyList<string>? Themes = null, long ExtraStorage = 0,
    string? Role = null, string? RoleLabel = null,
    IReadOnlyList<string>? Perks = null, bool CreditsAllowed = false,
    string Reason = "",
    // account status
    bool Supporter = false, long? Donated = null, DateTimeOffset? Renews = null, bool Ending = false);

/// From GET /v1/credits. All optional on the server, so every list defaults to empty.
internal sealed record Credits(IReadOnlyList<string> Ultra, IReadOnlyList<string> Pro)
{
    /// <summary>
    /// Only Ultra and Pro are positional; these init properties default to empty, so Credits([],
    /// []) yields all empty lists.
    /// </summary>
    public IReadOnlyList<string> Supporter { get; init; } = [];
    public IReadOnlyList<string> Exclusive { get; init; } = [];
    public IReadOnlyList<string> Creator { get; init; } = [];
    public IReadOnlyList<string> Special { get; init; } = [];
}

/// HTTP client for the license server.
internal sealed class LicenseClient
{
    /// <summary>
    /// Every instance built without an HttpClient reuses this one; its 20-second timeout surfaces
    /// as TaskCanceledException, which both methods catch.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient _http;
    private readonly string _server;

    public LicenseClient(string server, HttpClient? http = null)
    {
        _http = http ?? Shared;
        // Trimming lets paths be appended directly, so a server of "x/" gives "x/v1/verify" rather
        // than a doubled slash.
        _server = server.TrimEnd('/');
    }

    /// POST /v1/verify. Connectivity and protocol problems come back as Offline.
    public async Task<LicenseCheck> CheckAsync(
        string key, string credit, string device = "", CancellationToken cancel = default)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(new
            {
                key, credit, app = "clip-desktop", version = UpdateFeed.CurrentVersion.ToString(3), device
            }), Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(_server + "/v1/verify", content, cancel);
            // A body of JSON null parses to null and is turned into InvalidOperationException so
            // that it lands in the Offline catch.
            var node = JsonNode.Parse(await resp.Content.ReadAsStringAsync(cancel))
                       ?? throw new InvalidOperationException("empty response");

            // The outcome is Ok whenever "ok" is true, whatever "life" holds. Otherwise a non-null
            // "grace" string picks Grace over Invalid. A field of the wrong JSON type makes
            // GetValue or the cast throw InvalidOperationException, and the whole check then
            // reports Offline.
            LicenseOutcome outcome = (node["ok"]?.GetValue<bool>() == true, (string?)node["life"])
                switch
            {
                (true, "special") => LicenseOutcome.Ok,
                (true, _) => LicenseOutcome.Ok,
                _ => (string?)node["grace"] is null ? LicenseOutcome.Invalid : LicenseOutcome.Grace
            };
            // A missing reason gives empty text, "unknown_key" and an empty string become
            // user-facing sentences, and any other code passes through unchanged.
            string reason = (string?)node["reason"] switch
            {
                null => "",
                "unknown_key" => "No account exists for this credit",
                "" => "That code isn't valid",
                var r => r
            };
            // Matching is exact, so a missing plan or one in another case, such as "Ultra", falls
            // back to Free.
            Plan plan = (string?)node["plan"] switch
            {
                "ultra" => Plan.Ultra,
                "pro" => Plan.Pro,
                _ => Plan.Free
            };

            // Account fields and entitlements live at the top level alongside "plan".
            JsonNode root = node;
            // A reply counts as an account when "role" is a non-null string or "supporter" is
            // present and not JSON null.
            var account = (string?)root["role"] is not null || root["supporter"] is not null;
            if (account)
            {
                // This early return leaves Display, Themes, Lines, Perks, ExtraStorage and
                // CreditsAllowed at their defaults. Renews and Expires are read as Unix seconds.
                return new LicenseCheck(
                    outcome, Message: node["message"]?.GetValue<string>() ?? "",
                    Role: (string?)root["role"],
                    RoleLabel: (string?)root["roleLabel"],
                    Supporter: root["supporter"]?.GetValue<bool>() == true,
                    Donated: (long?)root["donated"],
                    Renews: (long?)root["renews"] is { } renews ? DateTimeOffset.FromUnixTimeSeconds(renews) : null,
                    Expires: (long?)node["exp"] is { } e ? DateTimeOffset.FromUnixTimeSeconds(e) : null,
                    Ending: root["ending"]?.GetValue<bool>() == true,
                    Plan: plan, Reason: reason);
            }

            // Only non-empty string entries survive: numbers, objects and nulls become "" and are
            // filtered out, so ["dark", 3, ""] yields ["dark"].
            IReadOnlyList<string> themes = (root["themes"] as JsonArray ?? [])
                .Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "")
                .Where(x => x.Length > 0).ToList();
            return new LicenseCheck(
                outcome,
                Message: node["message"]?.GetValue<string>() ?? "",
                Plan: plan,
                Display: (string?)root["display"] ?? "",
                Expires: (long?)node["exp"] is { } exp ? DateTimeOffset.FromUnixTimeSeconds(exp) : null,
                IsSpecial: (string?)root["kind"] == "special",
                Lines: (int?)root["lines"],
                Themes: themes, ExtraStorage: (long?)root["extraStorage"] ?? 0,
                Role: (string?)root["role"],
                RoleLabel: (string?)root["roleLabel"],
                Perks: (root["perks"] as JsonArray ?? [])
                    .Select(Text).OfType<string>().ToList(),
                CreditsAllowed: root["credits"]?.GetValue<bool>() == true,
                Reason: reason);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or InvalidOperationException)
        {
            // The message embeds the exception text; every other field keeps its default, so Plan
            // reads Free.
            return new LicenseCheck(LicenseOutcome.Offline, $"Couldn't reach the server ({ex.Message}).");
        }
    }

    /// The standing credits, as the server lists them. Best-effort: offline or a 404 from an
    /// older server just means no list to show.
    public async Task<Credits> CreditsAsync(CancellationToken cancel = default)
    {
        try
        {
            // GetStringAsync throws HttpRequestException on a non-success status such as 404, and
            // the catch turns that into empty credits.
            var node = JsonNode.Parse(await _http.GetStringAsync(_server + "/v1/credits", cancel));
            return new Credits(List(node?["ultra"]), List(node?["pro"]))
            {
                Supporter = List(node?["supporter"]),
                Exclusive = List(node?["exclusive"]),
                Creator = List(node?["creator"]),
                Special = List(node?["special"])
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or InvalidOperationException)
        {
            // Unlike themes, a single non-string entry in any list makes GetValue throw, which
            // discards every list here, not just that entry.
            return new Credits([], []);
        }
    }

    /// Entries are plain strings; anything that isn't an array reads as an empty list.
    internal static IReadOnlyList<string> List(JsonNode? n) =>
        (n as JsonArray ?? []).Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0).ToList();

    /// <summary>
    /// Returns null for non-string or empty values so that OfType&lt;string&gt;() drops them from
    /// the perks.
    /// </summary>
    private static string? Text(JsonNode node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
}
