using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services;

/// <summary>The result of filing a report.</summary>
internal sealed record FeedbackSent(bool Ok, string Message, long Id = 0, string Secret = "", string Link = "");

/// <summary>
/// Sends feedback to RenroLor's online service, where reports are listed on the
/// board at /hub/reports. Requests carry no credentials.
/// </summary>
internal sealed class FeedbackClient
{
    /// <summary>Kinds a report can be filed under. First is the default.</summary>
    public static readonly IReadOnlyList<(string Wire, string Label)> Kinds =
        [("bug", "Bug"), ("change", "Change request"), ("design", "Design"), ("other", "Other")];

    // Shared across clients so requests reuse connections.
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient _http;
    private readonly string _server;

    public FeedbackClient(string server, HttpClient? http = null)
    {
        // Without an injected client, all instances share one HttpClient with a 20-second timeout.
        _http = http ?? Shared;
        // Trailing slashes are dropped so the paths below join with a single slash. An empty
        // address stays empty, which makes BoardUrl empty and every request fail early.
        _server = server.TrimEnd('/');
    }

    /// <summary>Where reports live, for "view on the board".</summary>
    public string BoardUrl => _server.Length > 0 ? _server + "/hub/reports" : "";

    /// <summary>Files a report. Returns the id and secret that "check my reports" is
    /// later called with.</summary>
    public async Task<FeedbackSent> SendAsync(FeedbackDraft draft, CancellationToken cancel = default)
    {
        var body = new JsonObject
        {
            ["kind"] = draft.Kind,
            ["title"] = draft.Title,
            ["text"] = draft.Text,
            ["contact"] = draft.Contact,
            ["version"] = draft.Version,
            ["os"] = draft.System,
            ["log"] = draft.Log,
            ["source"] = "app"
        };

        var (ok, error, json) = await PostAsync("/v1/feedback", body, cancel);
        if (!ok) return new FeedbackSent(false, error);

        // A missing or non-numeric id becomes 0. A missing secret or link becomes "".
        return new FeedbackSent(true, "",
            (json?["report"]?["id"] as JsonValue)?.TryGetValue<long>(out var id) == true ? id : 0,
            json?["secret"]?.GetValue<string>() ?? "",
            json?["link"]?.GetValue<string>() ?? "");
    }

    /// <summary>Where filed reports stand. Takes the ids and secrets this copy filed.</summary>
    public async Task<(bool Ok, IReadOnlyList<FeedbackReport> Reports)> MineAsync(
        IEnumerable<(long Id, string Secret)> sent, CancellationToken cancel = default)
    {
        var reports = new JsonArray();
        // Only the last 50 pairs are sent, in their given order.
        foreach (var (id, secret) in sent.TakeLast(50))
            reports.Add(new JsonObject { ["id"] = id, ["secret"] = secret });

        if (reports.Count == 0)
            return (true, Array.Empty<FeedbackReport>());  // nothing filed — no round trip

        var (ok, _, json) = await PostAsync("/v1/feedback/mine",
            new JsonObject { ["reports"] = reports }, cancel);
        if (!ok) return (false, Array.Empty<FeedbackReport>());

        // OfType drops any null results from From. Newest ids come first.
        return (true, (json?["reports"] as JsonArray ?? new JsonArray())
            .Select(FeedbackReport.From)
            .OfType<FeedbackReport>()
            .OrderByDescending(r => r.Id)
            .ToList());
    }

    private async Task<(bool Ok, string Error, JsonNode? Json)> PostAsync(
        string path, JsonObject body, CancellationToken cancel)
    {
        // With no address set, nothing is sent.
        if (_server.Length == 0)
            return (false, "No online service is set. Add its address on the Squad or Cloud page.", null);

        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(_server + path, content, cancel);

            var text = await response.Content.ReadAsStringAsync(cancel);
            // An empty body gives no JSON. A body that isn't JSON throws JsonException, even on an
            // error status, and ends in the generic message below.
            var json = text.Length > 0 ? JsonNode.Parse(text) : null;

            if (!response.IsSuccessStatusCode)
            {
                // The server's own "error" text is preferred. A non-string "error" throws
                // InvalidOperationException, which is also caught below.
                var reason = json?["error"]?.GetValue<string>()
                             ?? $"The online service answered {(int)response.StatusCode}.";
                return (false, reason, null);
            }

            return (true, "", json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or JsonException or InvalidOperationException)
        {
            // TaskCanceledException covers both the 20-second timeout and the caller's cancel.
            // Neither is rethrown; both give this message.
            return (false, "Couldn't reach RenroLor's online service. Try again in a minute.", null);
        }
    }

    /// <summary>"Ubuntu 24.04 (X64)" — enough to tell platforms apart.</summary>
    public static string SystemLine()
        => $"{RuntimeInformation.OSDescription.Trim()} ({RuntimeInformation.OSArchitecture})";

    /// <summary>The end of a log file, or "" when it isn't there. Only the tail travels.</summary>
    public static string LogTail(string path, int maxChars = 60_000)
    {
        try
        {
            // The app keeps this file open for writing while we read it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
            // UTF-8 characters can take several bytes, so twice maxChars bytes are read. With the
            // default, that is the last 120,000 bytes, cut to 60,000 characters below.
            var start = Math.Max(0, stream.Length - maxChars * 2L);
            stream.Seek(start, SeekOrigin.Begin);

            using var reader = new StreamReader(stream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            if (text.Length > maxChars) text = text[^maxChars..];

            // Cut on a whole line when we started mid-way through one.
            var cut = (start > 0 || text.Length == maxChars) ? text.IndexOf('\n') : -1;
            // The first partial line is dropped. When there is no newline, or the only one is the
            // last character, the text is kept whole.
            return cut >= 0 && cut < text.Length - 1 ? text[(cut + 1)..] : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }
}
