/*
 * Wraps an HTTP API for accounts and clips. Each JSON call goes through SendAsync, which joins the
 * server address to a path, adds a bearer token when one is given and hands replies to
 * ThrowIfFailed. Replies are read back through CloudAccount.From or CloudClip.From. A video upload
 * picks a single PUT or a part-by-part upload: it asks the service for a part plan, PUTs each part
 * with retries, then posts a done call. Downloads stream into a .part file that is renamed on
 * success. CloudSettings holds the stored sign-in state, and SignOut clears it.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroLor.Desktop.Services.Squad;

namespace RenroLor.Desktop.Services.Cloud;

// The desktop's side of RenroLor's online service. One HTTP API for
// accounts and for your own clips. The service address lives in settings; it's
// empty until you add one. Errors come back as SquadException so the UI shows
// them the same way everywhere.
internal sealed class CloudApi
{
    /// <summary>
    /// Used when no client is injected. The timeout covers one whole request, so a single PUT of up
    /// to SingleUploadBytes has to finish within 15 minutes.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromMinutes(15) };
    private readonly HttpClient _http;
    /// <summary>
    /// 95 * 1024 * 1024 = 99,614,720 bytes. A file of exactly this size still goes as one request,
    /// because the check below is &lt;=.
    /// </summary>
    public const long SingleUploadBytes = 95L * 1024 * 1024;

    public CloudApi(string server, HttpClient? http = null)
    {
        _http = http ?? Shared;
        // Every trailing '/' is removed, and every path below starts with '/', so the joined URL
        // never gets a double slash.
        Server = server.TrimEnd('/');
    }

    public string Server { get; }
    public string ShareLink(string code) => Server + "/c/" + code;
    public string ProfileLink(string handle) => Server + "/u/" + handle;
    /// <summary>
    /// The code sits after '#' as a URI fragment. Fragments are not part of the HTTP request, so
    /// the code reaches only the page and not the server.
    /// </summary>
    public string HubSignInLink(string code) => Server + "/hub/signin#code=" + Uri.EscapeDataString(code);

    /// <summary>
    /// Built from the file name and byte count, for example "clip.mp4|2048". The directory is
    /// dropped, so two files with the same name and size in different folders get the same id.
    /// </summary>
    public static string LocalId(string path, long bytes)
        => $"{Path.GetFileName(path)}|{bytes}";

    /// <summary>
    /// "&amp;age=1" is added only when oldEnough is true.
    /// </summary>
    public string GoogleSignInLink(string state, bool oldEnough = false)
        => Server + "/v1/auth/google?app=" + Uri.EscapeDataString(state) + (oldEnough ? "&age=1" : "");

    // ------- accounts --------------------------------------------------------

    public async Task<(string Token, CloudAccount Account)> CreateAsync(
        string name, string email, string password, string device, bool oldEnough)
    {
        var body = new JsonObject { ["name"] = name, ["email"] = email, ["password"] = password, ["device"] = device, ["oldEnough"] = oldEnough };
        var json = await SendAsync(HttpMethod.Post, "/v1/accounts", null, body);
        // A reply without a token gives "" rather than null. The account node may be null and is
        // passed to CloudAccount.From as it is.
        return (json?["token"]?.GetValue<string>() ?? "", CloudAccount.From(json?["account"]));
    }

    public async Task<(string Token, CloudAccount Account)> SignInAsync(string code, string device)
    {
        var json = await SendAsync(HttpMethod.Post, "/v1/accounts/signin", null,
            new JsonObject { ["code"] = code, ["device"] = device });
        return (json?["token"]?.GetValue<string>() ?? "", CloudAccount.From(json?["account"]));
    }

    public async Task<(string Token, CloudAccount Account)> SignInWithPasswordAsync(string email, string password, string device)
    {
        var json = await SendAsync(HttpMethod.Post, "/v1/accounts/signin", null,
            new JsonObject { ["email"] = email, ["password"] = password, ["device"] = device });
        return (json?["token"]?.GetValue<string>() ?? "", CloudAccount.From(json?["account"]));
    }

    public Task ForgotPasswordAsync(string email)
        => SendAsync(HttpMethod.Post, "/v1/auth/forgot", null, new JsonObject { ["email"] = email });

    /// <summary>
    /// A null password is sent as "". The "confirm" value is a fixed literal in the body.
    /// </summary>
    public Task DeleteAccountAsync(string account, string token, string password)
        => SendAsync(HttpMethod.Delete, $"/v1/accounts/{account}/account", token,
            new JsonObject { ["confirm"] = "DELETE", ["password"] = password ?? "" });

    public async Task<CloudAccount> AccountAsync(string account, string token)
        => CloudAccount.From(await SendAsync(HttpMethod.Get, $"/v1/accounts/{account}/account", token, null));

    public async Task<CloudAccount> UpdateAccountAsync(string account, string token, string? name, string? handle)
    {
        // Only non-null arguments are put in the PATCH body. A null leaves that field out, and two
        // nulls send {}.
        var body = new JsonObject();
        if (name != null) body["name"] = name;
        if (handle != null) body["handle"] = handle;
        return CloudAccount.From(await SendAsync(HttpMethod.Patch, $"/v1/accounts/{account}/account", token, body));
    }

    public async Task<CloudAccount> SetBadgeHiddenAsync(string account, string token, bool hidden)
        => CloudAccount.From(await SendAsync(HttpMethod.Patch, $"/v1/accounts/{account}/account", token,
            new JsonObject { ["hideBadge"] = hidden }));

    public async Task<CloudAccount> SetPlanAsync(string account, string token, string key)
        => CloudAccount.From(await SendAsync(HttpMethod.Post, $"/v1/accounts/{account}/plan", token,
            new JsonObject { ["key"] = key }));

    /// <summary>
    /// Returns "" when the reply has no "code".
    /// </summary>
    public async Task<string> LinkCodeAsync(string account, string token)
        => (await SendAsync(HttpMethod.Post, $"/v1/accounts/{account}/link", token, new JsonObject()))?["code"]?.GetValue<string>() ?? "";

    // ------- clips -----------------------------------------------------------

    public async Task<(IReadOnlyList<CloudClip> Clips, CloudAccount Account)> ClipsAsync(string account, string token)
    {
        var json = await SendAsync(HttpMethod.Get, $"/v1/accounts/{account}/clips", token, null);
        // A reply without a "clips" array gives an empty list instead of throwing.
        var arr = json?["clips"]?.AsArray() ?? [];
        return (arr.Select(CloudClip.From).ToList(), CloudAccount.From(json?["account"]));
    }

    // Metadata first, the file after, on its own endpoint.
    public async Task<CloudClip> AddClipAsync(string account, string token, JsonObject clip)
        => CloudClip.From(await SendAsync(HttpMethod.Post, $"/v1/accounts/{account}/clips", token, clip));

    public async Task<CloudClip> UpdateClipAsync(string account, string token, string clip, JsonObject changes)
        => CloudClip.From(await SendAsync(HttpMethod.Patch, $"/v1/accounts/{account}/clips/{clip}", token, changes));

    public Task DeleteClipAsync(string account, string token, string clip)
        => SendAsync(HttpMethod.Delete, $"/v1/accounts/{account}/clips/{clip}", token, null);

    // Small clips go as one request; anything over 95 MB is cut into the parts
    // the service asks for and put together after the last one lands. `progress`
    // reports 0-100 so the status line has something to show on a big video.
    public Task UploadVideoAsync(string account, string token, string clip, string file,
        IProgress<int>? progress = null, CancellationToken cancel = default)
        => UploadVideoToAsync($"/v1/accounts/{account}/clips/{clip}", token, file, progress, cancel);

    // Same upload against any clip path.
    internal async Task UploadVideoToAsync(string path, string token, string file,
        IProgress<int>? progress = null, CancellationToken cancel = default)
    {
        var size = new FileInfo(file).Length;
        if (size <= SingleUploadBytes)
        {
            await PutFileAsync(path + "/video", token, file, "video/mp4", cancel);
            progress?.Report(100);
            return;
        }

        // Asks the service how to split a file of this size. The part count comes from the reply
        // and is not computed here.
        var plan = await SendAsync(HttpMethod.Post, path + "/video/parts", token,
            new JsonObject { ["size"] = size });
        var partBytes = plan?["partBytes"]?.GetValue<long>() ?? 0;
        var parts = plan?["parts"]?.GetValue<int>() ?? 0;
        if (partBytes <= 0 || parts <= 0)
            throw new SquadException("The online service didn't say how to send the clip.");

        await using var stream = File.OpenRead(file);
        // One buffer of partBytes is reused for every part, so memory stays at one part however
        // large the file is.
        var buffer = new byte[partBytes];
        for (var number = 1; number <= parts; number++)
        {
            // The last part gets only the remainder. Example: size 250 MB, partBytes 100 MB, parts
            // 3 gives offsets 0, 100 and 200 MB with lengths 100, 100 and 50 MB.
            var length = (int)Math.Min(partBytes, size - partBytes * (number - 1));
            // Seeks before each read so every part starts at its own offset.
            stream.Position = partBytes * (number - 1);
            await stream.ReadExactlyAsync(buffer.AsMemory(0, length), cancel);

            // Up to two quiet retries for a part the server fails on or that
            // doesn't get through.
            for (var attempt = 1; ; attempt++)
            {
                // A new request is built on every attempt because HttpClient refuses to send the
                // same HttpRequestMessage twice. The read-only MemoryStream lets each attempt
                // re-read the same buffer slice.
                using var request = new HttpRequestMessage(HttpMethod.Put,
                    $"{Server}{path}/video/parts/{number}")
                { Content = UploadPace.Content(new MemoryStream(buffer, 0, length, false)) };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                try
                {
                    using var response = await _http.SendAsync(request, cancel);
                    // A 5xx reply on attempts 1 and 2 retries. On attempt 3 it falls through to
                    // ThrowIfFailed. A 4xx reply is never retried.
                    if ((int)response.StatusCode >= 500 && attempt < 3) continue;
                    await ThrowIfFailed(response);
                    break;
                }
                catch (HttpRequestException) when (attempt < 3) { continue; }
                catch (HttpRequestException e) { throw new SquadException("Couldn't reach RenroLor's online service: " + e.Message); }
            }
            // The percentage is integer division, so 3 parts report 33, 66 and then 100.
            progress?.Report(number * 100 / parts);
        }
        // Sent only after every part has been accepted. Any failure before this throws, so done is
        // never posted.
        await SendAsync(HttpMethod.Post, path + "/video/parts/done", token, new JsonObject());
    }

    public Task UploadAsync(string account, string token, string clip, string kind, string file, string contentType, CancellationToken cancel = default)
        => PutFileAsync($"/v1/accounts/{account}/clips/{clip}/{kind}", token, file, contentType, cancel);

    // A file goes up as the request body, never buffered whole. The length is
    // set up front too, so the body isn't sent chunked.
    internal async Task PutFileAsync(string path, string token, string file, string contentType, CancellationToken cancel = default)
    {
        await using var stream = File.OpenRead(file);
        using var request = new HttpRequestMessage(HttpMethod.Put, Server + path)
            { Content = UploadPace.Content(stream) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        request.Content.Headers.ContentLength = stream.Length;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, cancel); }
        catch (HttpRequestException e) { throw new SquadException("Couldn't reach RenroLor's online service: " + e.Message); }
        // The response is disposed whether or not ThrowIfFailed throws.
        using (response)
            await ThrowIfFailed(response);
    }

    // A file from the online service to disk, through a .part file that is
    // removed if the download stops short.
    internal async Task DownloadAsync(string path, string token, string file, CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Server + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered in memory first.
        try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel); }
        catch (HttpRequestException e) { throw new SquadException("Couldn't reach RenroLor's online service: " + e.Message); }
        using (response)
        {
            await ThrowIfFailed(response);
            var part = file + ".part";
            try
            {
                // The using block closes the .part file before Move renames it.
                await using (var output = File.Create(part))
                    await response.Content.CopyToAsync(output, cancel);
                // overwrite: true replaces any existing file at the target, so a finished download
                // never leaves a stale copy behind.
                File.Move(part, file, overwrite: true);
            }
            catch
            {
                // Errors while deleting the .part file are swallowed, so the rethrow below carries
                // the download's own exception, including cancellation.
                try { File.Delete(part); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                throw;
            }
        }
    }

    /// <summary>
    /// Lets other types in the assembly reach endpoints this class has no method for, with the same
    /// error handling.
    /// </summary>
    internal Task<JsonNode?> CallAsync(HttpMethod method, string path, string? token, JsonObject? body = null)
        => SendAsync(method, path, token, body);

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, string? token, JsonObject? body)
    {
        // An empty server address is rejected before any request is built.
        if (Server.Length == 0)
            throw new SquadException("No online service is set. Add its address in Settings > Online.");
        using var request = new HttpRequestMessage(method, Server + path);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A null body sends no content at all, as in the GETs and the clip delete.
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        // No cancellation token is passed, so only the client's timeout bounds this call.
        try { response = await _http.SendAsync(request); }
        catch (HttpRequestException e) { throw new SquadException("Couldn't reach RenroLor's online service: " + e.Message); }
        using (response)
        {
            await ThrowIfFailed(response);
            var text = await response.Content.ReadAsStringAsync();
            // An empty success body gives null, which callers handle with ?. chains. A non-empty
            // body that is not JSON throws JsonException from here.
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }
    }

    private static async Task ThrowIfFailed(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        string? message = null;
        // The message is taken from the reply's "error" string. A body that is not JSON, an array
        // body or a non-string "error" is swallowed here.
        try { message = JsonNode.Parse(await response.Content.ReadAsStringAsync())?["error"]?.GetValue<string>(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        // Falls back to the numeric status, for example "answered 404". The status code goes into
        // the exception either way.
        throw new SquadException(message ?? $"The online service answered {(int)response.StatusCode}.", response.StatusCode);
    }
}

// What the app remembers about the online account. A blank AccountId is
// "signed out".
internal sealed class CloudSettings
{
    /// <summary>
    /// "unlisted", the DefaultVisibility default, is the first entry.
    /// </summary>
    public static readonly IReadOnlyList<string> Visibilities = ["unlisted", "public", "private"];

    public string AccountId { get; set; } = "";
    public string Token { get; set; } = "";
    public string Name { get; set; } = "";
    public string Handle { get; set; } = "";
    public string DefaultVisibility { get; set; } = "unlisted";
    public bool SyncStarred { get; set; }

    public Dictionary<string, string> Uploaded { get; set; } = new();

    /// <summary>
    /// Kept out of JSON serialization because it is derived from AccountId and Token.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SignedIn => AccountId.Length > 0 && Token.Length > 0;

    public void SignOut()
    {
        // DefaultVisibility and SyncStarred are not reset, so they survive sign-out.
        AccountId = ""; Token = ""; Name = ""; Handle = "";
        Uploaded.Clear();
    }
}
