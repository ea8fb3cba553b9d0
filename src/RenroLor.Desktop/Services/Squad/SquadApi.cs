using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Squad;

// The HTTP client for the squad service. Every worker call has the same shape — JSON in, JSON
// out, a bearer token on the ones that belong to a member — so one client carries the endpoints.
internal sealed class SquadApi
{
    // Clip uploads can take a while, so the timeout is ten minutes.
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly HttpClient _http;

    public SquadApi(string server, HttpClient? http = null)
    {
        _http = http ?? Shared;
        Server = server.TrimEnd('/');
    }

    public string Server { get; }

    // -- Route 1: access and membership ----------------------------------------------------

    public async Task<(string Token, SquadInfo Squad)> CreateAsync(
        string name, string device, string? squadName, CancellationToken cancel = default)
    {
        var body = new JsonObject { ["name"] = name, ["device"] = device };
        if (!string.IsNullOrWhiteSpace(squadName)) body["squad"] = squadName;
        var json = await SendAsync(HttpMethod.Post, "/v1/squads", null, body, cancel);
        return (json?["token"]?.GetValue<string>() ?? "", SquadInfo.From(json?["squad"]));
    }

    public async Task<(string Token, SquadInfo Squad)> JoinAsync(
        string invite, string name, string device, CancellationToken cancel = default)
    {
        var json = await SendAsync(HttpMethod.Post, "/v1/join", null, new JsonObject
        {
            ["invite"] = invite, ["name"] = name, ["device"] = device,
        }, cancel);
        return (json?["token"]?.GetValue<string>() ?? "", SquadInfo.From(json?["squad"]));
    }

    public async Task<SquadInfo> InfoAsync(string squad, string token, CancellationToken cancel = default) =>
        SquadInfo.From(await SendAsync(HttpMethod.Get, $"/v1/squads/{squad}/squad", token, null, cancel));

    public async Task<SquadInfo> RotateInviteAsync(string squad, string token) =>
        SquadInfo.From(await SendAsync(HttpMethod.Post, $"/v1/squads/{squad}/invite/rotate", token, new JsonObject()));

    public async Task<SquadInfo> RenameAsync(string squad, string token, string name) =>
        SquadInfo.From(await SendAsync(HttpMethod.Patch, $"/v1/squads/{squad}/members/me", token,
            new JsonObject { ["name"] = name }));

    public Task LeaveAsync(string squad, string token) =>
        SendAsync(HttpMethod.Delete, $"/v1/squads/{squad}/members/me", token, null);

    public Task RemoveAsync(string squad, string token, string member) =>
        SendAsync(HttpMethod.Delete, $"/v1/squads/{squad}/members/{member}", token, null);

    public Task StarAsync(string squad, string token, string moment, bool star) =>
        SendAsync(HttpMethod.Post, $"/v1/squads/{squad}/moments/{moment}/star", token,
            new JsonObject { ["star"] = star });

    // -- Route 2: the Library ---------------------------------------------------------------

    /// The page of moments older than `before` (none = the newest), and where the next
    /// request should start — null once the squad has nothing older.
    public async Task<(IReadOnlyList<SquadMoment> Moments, long? Next)> LibraryAsync(
        string squad, string token, long? before = null, CancellationToken cancel = default)
    {
        var path = $"/v1/squads/{squad}/library?limit=40" + (before is { } b ? $"&before={b}" : "");
        var json = await SendAsync(HttpMethod.Get, path, token, null, cancel);
        var moments = (json?["moments"]?.AsArray() ?? new JsonArray())
            .Select(n => SquadMoment.From(n!)).ToList();
        return (moments, json?["next"] is JsonValue v && v.TryGetValue(out long next) ? next : null);
    }

    // -- Routes 3 and 4: the clip bytes -----------------------------------------------------

    /// Uploads the member's own clip for the moment — a re-upload replaces it.
    /// `file` must already exist.
    public async Task UploadAsync(string squad, string token, string moment, string kind, string file,
        string contentType, CancellationToken cancel = default)
    {
        await using var stream = File.OpenRead(file);
        using var request = new HttpRequestMessage(HttpMethod.Put,
            $"{Server}/v1/squads/{squad}/moments/{moment}/views/me/{kind}");
        request.Content = UploadPace.Content(stream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        request.Content.Headers.ContentLength = stream.Length;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, cancel); }
        catch (HttpRequestException e) { throw new SquadException("Couldn't reach the squad service: " + e.Message); }
        using (response)
            await ThrowIfFailed(response, cancel);
    }

    /// Downloads one member's clip to `file`, via a temporary file renamed only once it is
    /// complete — a cut-off transfer never leaves a half-written clip in the library.
    /// False when the member has no such clip (404).
    public async Task<bool> DownloadAsync(string squad, string token, string moment, string member,
        string kind, string file, CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{Server}/v1/squads/{squad}/moments/{moment}/views/{member}/{kind}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (response.StatusCode == HttpStatusCode.NotFound) return false;
        await ThrowIfFailed(response, cancel);

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var partial = file + ".part";
        await using (var output = File.Create(partial))
            await response.Content.CopyToAsync(output, cancel);
        File.Move(partial, file, overwrite: true);
        return true;
    }

    // -- The wire ---------------------------------------------------------------------------

    private async Task<JsonNode?> SendAsync(
        HttpMethod method, string path, string? token, JsonObject? body, CancellationToken cancel = default)
    {
        if (Server.Length == 0)
            throw new SquadException("No squad service is set. Add its address in the squad settings.");

        using var request = new HttpRequestMessage(method, Server + path);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, cancel); }
        catch (HttpRequestException e)
        {
            throw new SquadException("Couldn't reach the squad service: " + e.Message);
        }

        using (response)
        {
            await ThrowIfFailed(response, cancel);
            var text = await response.Content.ReadAsStringAsync(cancel);
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }
    }

    // A failed answer from the service carries a sentence for a human in the body's
    // `error` field; when a body is missing or isn't JSON, the status code speaks.
    private static async Task ThrowIfFailed(HttpResponseMessage response, CancellationToken cancel)
    {
        if (response.IsSuccessStatusCode) return;
        string? message = null;
        try
        {
            var text = await response.Content.ReadAsStringAsync(cancel);
            message = (JsonNode.Parse(text)?["error"])?.GetValue<string>();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        throw new SquadException(message ?? $"The squad service answered {(int)response.StatusCode}.",
            response.StatusCode);
    }
}
