using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RenroLor.Desktop.Services;

/// <summary>
/// A referral link's count, as the popup shows it on this computer.
/// </summary>
internal sealed record ReferralStatus
(
    string Code,
    string Link,
    int Friends,
    int NotCounted,
    int Needed,
    int ToGo,
    int RewardDays,
    IReadOnlyList<string> Rewards,
    bool Done,
    string Secret = ""
);

/// <summary>
/// What the service made of a load: whether it counted toward an invitation, or why it did not.
/// </summary>
internal sealed record ReferralActivation(bool Ok, bool Counted, string Reason, string Inviter, string Code, string Error = "");

/// <summary>
/// Talks to the online service about invitations: making one, reading its count, and handling a
/// load with an invitation carried with it.
/// </summary>
internal sealed class ReferralClient
{
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient _http;
    private readonly string _server;

    public ReferralClient(string server, HttpClient http = null)
    {
        _http = http ?? Shared;
        _server = server.TrimEnd('/');
    }

    /// <summary>There is no service when the user has chosen not to have one; nothing then leaves their computer.</summary>
    public bool HasServer => _server.Length > 0;

    /// <summary>Makes an invitation for this computer, or returns the one that already exists.</summary>
    public async Task<(ReferralStatus status, string error)> CreateAsync(string pc, string device, string name,
        CancellationToken cancel = default)
    {
        var request = new JsonObject { ["pc"] = pc, ["device"] = device, ["name"] = name };

        (JsonNode reply, string error) = await SendAsync(HttpMethod.Post, "/v1/referrals", request, null, cancel);
        return reply is null ? (null, error) : (Parse(reply), "");
    }

    /// <summary>
    /// Reads an invitation's count, to show it in the Invite friends window.
    /// </summary>
    /// <remarks>
    /// Asked for with the secret this computer was given when it made the link.
    /// </remarks>
    public async Task<(ReferralStatus status, string error)> StatusAsync(string code, string secret, string pc,
        string device, CancellationToken cancel = default)
    {
        string path = $"/v1/referrals/{Uri.EscapeDataString(code)}?pc={Uri.EscapeDataString(pc)}&device={Uri.EscapeDataString(device)}";

        (JsonNode reply, string error) = await SendAsync(HttpMethod.Get, path, null, secret, cancel);
        return reply is null ? (null, error) : (Parse(reply), "");
    }

    /// <summary>
    /// Records whether this computer walks in with an invitation.
    /// </summary>
    public async Task<ReferralActivation> ActivateAsync(string pc, string device, bool fresh, string code = "",
        CancellationToken cancel = default)
    {
        var request = new JsonObject { ["pc"] = pc, ["device"] = device, ["fresh"] = fresh };
        if (!string.IsNullOrWhiteSpace(code))
        {
            request["code"] = code.Trim();
        }

        (JsonNode reply, string error) = await SendAsync(HttpMethod.Post, "/v1/referrals/activate", request, null, cancel);
        if (reply is null)
        {
            return new ReferralActivation(false, false, "", "", "", error);
        }

        return new ReferralActivation(
            Ok: true,
            Counted: Bool(reply["counted"]),
            Reason: Text(reply["reason"]),
            Inviter: Text(reply["inviter"]),
            Code: Text(reply["code"])
        );
    }

    /// <summary>
    /// Sends a request and separates an answer from a failure, so every caller handles the same two cases.
    /// </summary>
    /// <remarks>
    /// A failure is returned as a sentence to show the user, never raised.
    /// </remarks>
    private async Task<(JsonNode reply, string error)> SendAsync(
        HttpMethod method, string path, JsonNode body, string token, CancellationToken cancel)
    {
        if (_server.Length == 0)
        {
            return (null, "No online service is set. Add its address in Settings > Online.");
        }

        try
        {
            using var request = new HttpRequestMessage(method, _server + path);
            if (body is not null)
            {
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            }
            if (token is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            using HttpResponseMessage response = await _http.SendAsync(request, cancel);
            string text = await response.Content.ReadAsStringAsync(cancel);
            JsonNode reply = text.Length > 0 ? JsonNode.Parse(text) : null;

            if (response.IsSuccessStatusCode && reply is not null)
            {
                return (reply, "");
            }

            string error = reply?["error"] is JsonValue e && e.TryGetValue<string>(out string message) ? message : "";
            return (null, error.Length > 0
                ? error
                : response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                    ? "Too many tries. Wait a minute and try again."
                    : $"The online service answered {(int)response.StatusCode}.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return (null, "Couldn't reach RenroLor's online service.");
        }
    }

    internal static ReferralStatus Parse(JsonNode reply)
    {
        string code = Text(reply["code"]);
        string link = Text(reply["link"]);
        int friends = Number(reply["friends"]);
        int notCounted = Number(reply["notCounted"]);
        int needed = Math.Max(1, Number(reply["needed"]));
        int toGo = Number(reply["toGo"]);
        int days = Number(reply["rewardDays"]);
        var rewards = (reply["rewards"] as JsonArray ?? [])
            .Select(r => Text(r?["key"]))
            .Where(k => k.Length > 0)
            .ToList();
        bool done = Bool(reply["done"]);
        string secret = Text(reply["secret"]);

        return new ReferralStatus(code, link, friends, notCounted, needed, toGo, days, rewards, done, secret);
    }

    private static string Text(JsonNode node) => node is JsonValue v && v.TryGetValue<string>(out string s) ? s : "";
    private static int Number(JsonNode node) => node is JsonValue v && v.TryGetValue<int>(out int n) ? n : 0;
    private static bool Bool(JsonNode node) => node is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
}
