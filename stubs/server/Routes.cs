// The stand-in service's endpoints: the ones the app calls, doing what their names say.
using System.Net;
using System.Text.Json.Nodes;

internal static class Routes
{
    internal static IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
    internal static IResult Ok(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    internal static async Task<JsonObject> Body(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    internal static string Text(JsonObject body, string key) => body[key]?.GetValue<string>()?.Trim() ?? "";
    internal static string Server(HttpRequest request) => $"{request.Scheme}://{request.Host}";
    internal static string Html(string title, string body) =>
        $"<!doctype html><html><head><meta charset=utf-8><title>{WebUtility.HtmlEncode(title)}</title></head><body style=\"font-family:sans-serif;background:#0b0c0e;color:#eeece6\">{body}</body></html>";

    /// <summary>A clip's video (whole or in parts) and thumbnail going up, for a clip that <paramref name="find"/> finds.</summary>
    internal static void MapClipFiles(WebApplication app, ServerState s, string path, Func<HttpRequest, Clip?> find)
    {
        app.MapPut(path + "/video", async (HttpRequest r) =>
        {
            if (find(r) is not { } c) return Error(404, "That clip isn't in your library.");
            var file = Path.Combine(s.Folder("clips"), c.Id + ".mp4");
            await using (var output = File.Create(file)) await r.Body.CopyToAsync(output);
            lock (s.Lock) { c.Size = new FileInfo(file).Length; c.Uploaded = true; }
            return Results.Ok();
        });
        app.MapPost(path + "/video/parts", async (HttpRequest r) =>
        {
            var size = (await Body(r))["size"]?.GetValue<long>() ?? 0;
            if (find(r) is not { } c) return Error(404, "That clip isn't in your library.");
            lock (s.Lock) { c.PartBytes = 32L * 1024 * 1024; c.Parts = (int)Math.Max(1, (size + c.PartBytes - 1) / c.PartBytes); }
            return Ok(new JsonObject { ["partBytes"] = c.PartBytes, ["parts"] = c.Parts });
        });
        app.MapPut(path + "/video/parts/{n:int}", async (int n, HttpRequest r) =>
        {
            if (find(r) is not { } c || n < 1 || n > c.Parts) return Error(404, "No such part.");
            await using var output = File.Create(Path.Combine(s.Folder("parts"), $"{c.Id}.{n}"));
            await r.Body.CopyToAsync(output);
            return Results.Ok();
        });
        app.MapPost(path + "/video/parts/done", async (HttpRequest r) =>
        {
            if (find(r) is not { } c) return Error(404, "That clip isn't in your library.");
            var parts = Enumerable.Range(1, c.Parts).Select(n => Path.Combine(s.Folder("parts"), $"{c.Id}.{n}")).ToList();
            if (parts.Any(p => !File.Exists(p))) return Error(400, "Some parts of the video are missing.");
            var file = Path.Combine(s.Folder("clips"), c.Id + ".mp4");
            await using (var output = File.Create(file))
                foreach (var part in parts)
                {
                    await using (var input = File.OpenRead(part)) await input.CopyToAsync(output);
                    File.Delete(part);
                }
            lock (s.Lock) { c.Size = new FileInfo(file).Length; c.Uploaded = true; }
            return Results.Ok();
        });
        app.MapPut(path + "/thumb", async (HttpRequest r) =>
        {
            if (find(r) is not { } c) return Error(404, "That clip isn't in your library.");
            await using (var output = File.Create(Path.Combine(s.Folder("thumbs"), c.Id + ".png"))) await r.Body.CopyToAsync(output);
            lock (s.Lock) c.Thumb = true;
            return Results.Ok();
        });
    }

    public static void Map(WebApplication app, ServerState s)
    {
        Func<HttpRequest, string, Account?> Caller = s.Caller;

        IResult Signed(Account account) => Ok(new JsonObject { ["token"] = s.NewToken(account), ["account"] = account.Json() });

        // ---- accounts ----
        app.MapPost("/v1/accounts", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var (name, email, password) = (Text(body, "name"), Text(body, "email").ToLowerInvariant(), Text(body, "password"));
            lock (s.Lock)
            {
                if (name.Length == 0) return Error(400, "Type a name for the account.");
                if (!email.Contains('@')) return Error(400, "That email address doesn't look right.");
                if (password.Length < 8) return Error(400, "Use a password of at least 8 characters.");
                if (body["oldEnough"]?.GetValue<bool>() != true) return Error(400, "Accounts are for people old enough to have one.");
                if (s.Accounts.Values.Any(a => a.Email == email)) return Error(409, "There's already an account with that email. Sign in instead.");
                var account = new Account { Name = name, Email = email, Password = password };
                s.Accounts[account.Id] = account;
                return Signed(account);
            }
        });
        app.MapPost("/v1/accounts/signin", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Text(body, "code") is { Length: > 0 } code)
                    return s.SignInCodes.Remove(code.ToUpperInvariant(), out var id) ? Signed(s.Accounts[id])
                        : Error(401, "That code isn't valid, or it was used already. Make a new one.");
                var email = Text(body, "email").ToLowerInvariant();
                var account = s.Accounts.Values.FirstOrDefault(a => a.Email == email);
                return account != null && account.Password != null && account.Password == Text(body, "password")
                    ? Signed(account) : Error(401, "The email or the password is wrong.");
            }
        });
        app.MapPost("/v1/auth/forgot", () => Results.Ok());
        // Unlike Google's sign-in, this page and its done step accept any address typed in, with
        // no password or check, and create an account for an address no one has yet.
        app.MapGet("/v1/auth/google", (string app, HttpRequest r) => Results.Content(Html("Sign in with Google",
            $"<h2>Sign in with Google</h2><p>This server stands in for Google: give the address to sign in with.</p>" +
            $"<form action=\"/v1/auth/google/done\"><input type=hidden name=app value=\"{WebUtility.HtmlEncode(app)}\">" +
            "<input name=email placeholder=\"you@example.com\"> <input name=name placeholder=\"Your name\"> <button>Continue</button></form>"), "text/html"));
        app.MapGet("/v1/auth/google/done", (string app, string email, string? name) =>
        {
            lock (s.Lock)
            {
                email = email.Trim().ToLowerInvariant();
                var account = s.Accounts.Values.FirstOrDefault(a => a.Email == email);
                if (account == null)
                {
                    account = new Account { Name = string.IsNullOrWhiteSpace(name) ? email.Split('@')[0] : name.Trim(), Email = email, Google = true };
                    s.Accounts[account.Id] = account;
                }
                account.Google = true;
                var code = ServerState.Code(10);
                s.SignInCodes[code] = account.Id;
                return Results.Redirect($"renrolor://cloud/signin/{code}?state={Uri.EscapeDataString(app)}");
            }
        });

        const string A = "/v1/accounts/{id}";
        app.MapGet(A + "/account", (string id, HttpRequest r) => Caller(r, id) is { } a ? Ok(a.Json()) : Error(401, "Sign in again."));
        app.MapPatch(A + "/account", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                if (body["hideBadge"] is { } hide) a.HideBadge = hide.GetValue<bool>();
                if (Text(body, "name") is { Length: > 0 } name) a.Name = name;
                if (body.ContainsKey("handle"))
                {
                    var handle = Text(body, "handle").TrimStart('@').ToLowerInvariant();
                    if (handle.Length < 3 || !handle.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '.'))
                        return Error(400, "A handle is 3 or more letters, digits, dots or underscores.");
                    if (s.Accounts.Values.Any(o => o != a && o.Handle == handle)) return Error(409, "That handle is taken.");
                    a.Handle = handle;
                    a.HandleChangeAt = ServerState.Now + 7L * 24 * 3600 * 1000;
                }
                return Ok(a.Json());
            }
        });
        app.MapDelete(A + "/account", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                if (Text(body, "confirm") != "DELETE") return Error(400, "Confirm with DELETE.");
                if (a.Password != null && a.Password != Text(body, "password")) return Error(403, "The password is wrong.");
                s.Accounts.Remove(id);
                foreach (var t in s.Tokens.Where(t => t.Value == id).Select(t => t.Key).ToList()) s.Tokens.Remove(t);
                foreach (var other in s.Accounts.Values) { other.Friends.Remove(id); other.Sent.Remove(id); }
                return Results.Ok();
            }
        });
        app.MapPost(A + "/plan", (string id, HttpRequest r) =>
            Caller(r, id) is null ? Error(401, "Sign in again.") : Error(400, "That key isn't valid: this server accepts no licence keys."));
        app.MapPost(A + "/link", (string id, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, id) is null) return Error(401, "Sign in again.");
                var code = ServerState.Code(8);
                s.SignInCodes[code] = id;
                return Ok(new JsonObject { ["code"] = code });
            }
        });

        // ---- cloud clips ----
        app.MapGet(A + "/clips", (string id, HttpRequest r) =>
        {
            lock (s.Lock)
                return Caller(r, id) is { } a
                    ? Ok(new JsonObject { ["clips"] = new JsonArray(a.Clips.Select(c => (JsonNode)c.Json()).ToArray()), ["account"] = a.Json() })
                    : Error(401, "Sign in again.");
        });
        app.MapPost(A + "/clips", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                var localId = Text(body, "localId");
                if (localId.Length > 0 && a.Clips.FirstOrDefault(c => c.LocalId == localId) is { } known) return Ok(known.Json());
                if (body["seconds"]?.GetValue<double>() > 40) return Error(400, "Clips on Free are up to 40 seconds.");
                var clip = new Clip
                {
                    LocalId = localId.Length > 0 ? localId : null, Title = Text(body, "title"), Game = Text(body, "game"),
                    Recorded = body["recorded"]?.GetValue<long>() ?? ServerState.Now, Seconds = body["seconds"]?.GetValue<double>() ?? 0,
                    Visibility = Text(body, "visibility") is { Length: > 0 } v ? v : "unlisted",
                    Markers = body["markers"]?.DeepClone() as JsonArray ?? [],
                };
                a.Clips.Add(clip);
                return Ok(clip.Json());
            }
        });
        app.MapPatch(A + "/clips/{clip}", async (string id, string clip, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a || a.Clips.FirstOrDefault(c => c.Id == clip) is not { } c) return Error(404, "That clip isn't in your library.");
                if (Text(body, "visibility") is { Length: > 0 } v) c.Visibility = v;
                if (body["featured"] is { } f) c.Featured = f.GetValue<bool>();
                return Ok(c.Json());
            }
        });
        app.MapDelete(A + "/clips/{clip}", (string id, string clip, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                a.Clips.RemoveAll(c => c.Id == clip);
                File.Delete(Path.Combine(s.Folder("clips"), clip + ".mp4"));
                return Results.Ok();
            }
        });
        Clip? Owned(HttpRequest r, string id, string clip) { lock (s.Lock) return Caller(r, id)?.Clips.FirstOrDefault(c => c.Id == clip); }
        MapClipFiles(app, s, A + "/clips/{clip}", r => Owned(r, (string)r.RouteValues["id"]!, (string)r.RouteValues["clip"]!));

        // ---- presence and friends ----
        JsonObject Friend(Account f) => new()
        {
            ["account"] = f.Id, ["name"] = f.Name, ["handle"] = f.Handle, ["online"] = f.Online, ["game"] = f.Online ? f.Game : "",
            ["invite"] = f.Online ? f.Invite : null, ["onlineSince"] = f.Online ? f.OnlineSince : null,
            ["gameSince"] = f.Online && f.Game.Length > 0 ? f.GameSince : null,
        };
        IResult Friends(Account a) => Ok(new JsonObject
        {
            ["friendCode"] = a.FriendCode,
            ["friends"] = new JsonArray(a.Friends.Select(f => (JsonNode)Friend(s.Accounts[f])).ToArray()),
            ["received"] = new JsonArray(s.Accounts.Values.Where(o => o.Sent.Contains(a.Id)).Select(o => (JsonNode)Friend(o)).ToArray()),
            ["sent"] = new JsonArray(a.Sent.Select(f => (JsonNode)Friend(s.Accounts[f])).ToArray()),
        });
        app.MapPost(A + "/presence", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                var game = Text(body, "game");
                if (!a.Online) a.OnlineSince = ServerState.Now;
                if (game != a.Game) a.GameSince = ServerState.Now;
                (a.Game, a.Invite, a.Seen) = (game, Text(body, "invite") is { Length: > 0 } invite ? invite : null, ServerState.Now);
                return Results.Ok();
            }
        });
        app.MapDelete(A + "/presence", (string id, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, id) is { } a) a.Seen = 0;
                return Results.Ok();
            }
        });
        app.MapGet(A + "/friends", (string id, HttpRequest r) => { lock (s.Lock) return Caller(r, id) is { } a ? Friends(a) : Error(401, "Sign in again."); });
        app.MapPost(A + "/friends", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                var (code, handle) = (Text(body, "code").Replace("-", "").Replace(" ", "").ToUpperInvariant(), Text(body, "handle").TrimStart('@').ToLowerInvariant());
                var other = s.Accounts.Values.FirstOrDefault(o => code.Length > 0 ? o.FriendCode == code : o.Handle == handle);
                if (other == null) return Error(404, code.Length > 0 ? "No one has that friend code." : "No one has that username.");
                if (other == a) return Error(400, "That's you.");
                if (a.Friends.Contains(other.Id)) return Error(409, other.Name + " is a friend already.");
                if (other.Sent.Remove(a.Id)) { a.Friends.Add(other.Id); other.Friends.Add(a.Id); }
                else a.Sent.Add(other.Id);
                return Friends(a);
            }
        });
        app.MapPost(A + "/friends/{other}/accept", (string id, string other, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                if (!s.Accounts.TryGetValue(other, out var o) || !o.Sent.Remove(id)) return Error(404, "That request isn't there any more.");
                a.Friends.Add(other);
                o.Friends.Add(id);
                return Friends(a);
            }
        });
        app.MapDelete(A + "/friends/{other}", (string id, string other, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                a.Friends.Remove(other);
                a.Sent.Remove(other);
                if (s.Accounts.TryGetValue(other, out var o)) { o.Friends.Remove(id); o.Sent.Remove(id); }
                return Friends(a);
            }
        });

        TeamRoutes.Map(app, s, A);

        // ---- licence and credits ----
        app.MapPost("/v1/verify", () => Ok(new JsonObject { ["ok"] = false, ["message"] = "That key isn't valid: this server accepts no licence keys." }));
        app.MapGet("/v1/credits", () => Ok(new JsonObject
        {
            ["ultra"] = new JsonArray(), ["pro"] = new JsonArray(), ["supporter"] = new JsonArray(),
            ["exclusive"] = new JsonArray(), ["creator"] = new JsonArray(), ["special"] = new JsonArray(),
        }));
        app.MapPost("/v1/contact", () => Error(403, "A direct line comes with a valid licence key."));
        app.MapPost("/v1/contact/list", () => Error(403, "A direct line comes with a valid licence key."));

        // ---- referrals ----
        app.MapPost("/v1/referrals", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                var device = Text(body, "device");
                if (device.Length == 0) return Error(400, "This PC has no device id.");
                var referral = s.Referrals.Values.FirstOrDefault(x => x.Device == device);
                if (referral == null)
                {
                    referral = new Referral { Pc = Text(body, "pc"), Device = device, Name = Text(body, "name") };
                    s.Referrals[referral.Code] = referral;
                }
                return Ok(referral.Json(Server(r), withSecret: true));
            }
        });
        app.MapGet("/v1/referrals/{code}", (string code, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (!s.Referrals.TryGetValue(code.ToUpperInvariant(), out var referral)) return Error(404, "That invite link isn't there any more.");
                return r.Headers.Authorization.ToString() == "Bearer " + referral.Secret ? Ok(referral.Json(Server(r), withSecret: false))
                    : Error(403, "That invite link isn't yours. Get a new one.");
            }
        });
        app.MapPost("/v1/referrals/activate", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                var (device, code) = (Text(body, "device"), Text(body, "code").Split('/').Last().ToUpperInvariant());
                if (code.Length == 0) return Ok(new JsonObject { ["counted"] = false, ["reason"] = "", ["inviter"] = "", ["code"] = "" });
                if (!s.Referrals.TryGetValue(code, out var referral)) return Error(404, "No invite has that code.");
                if (referral.Device == device) return Error(400, "That's your own invite.");
                if (s.Activated.ContainsKey(device))
                    return Ok(new JsonObject { ["counted"] = false, ["reason"] = "This PC was counted for an invite already.", ["inviter"] = referral.Name, ["code"] = code });
                s.Activated[device] = code;
                referral.Friends.Add(device);
                return Ok(new JsonObject { ["counted"] = true, ["reason"] = "", ["inviter"] = referral.Name, ["code"] = code });
            }
        });

        // ---- feedback ----
        app.MapPost("/v1/feedback", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Text(body, "title").Length == 0 || Text(body, "text").Length == 0) return Error(400, "Give the report a title and say what happened.");
                var report = new Report(s.Reports.Count + 1, ServerState.Id(12), Text(body, "kind"), Text(body, "title"), Text(body, "text"), ServerState.Now);
                s.Reports.Add(report);
                return Ok(new JsonObject { ["report"] = new JsonObject { ["id"] = report.Id }, ["secret"] = report.Secret, ["link"] = $"{Server(r)}/hub/reports#{report.Id}" });
            }
        });
        app.MapPost("/v1/feedback/mine", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                var asked = (body["reports"] as JsonArray ?? []).Select(x => (Id: x?["id"]?.GetValue<long>() ?? 0, Secret: x?["secret"]?.GetValue<string>() ?? ""));
                var mine = s.Reports.Where(p => asked.Any(a => a.Id == p.Id && a.Secret == p.Secret)).Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.Id, ["kind"] = p.Kind, ["kindLabel"] = p.Kind.Length > 0 ? char.ToUpperInvariant(p.Kind[0]) + p.Kind[1..] : "Other",
                    ["title"] = p.Title, ["text"] = p.Text, ["status"] = "new", ["statusLabel"] = "New", ["closed"] = false, ["listed"] = false, ["created"] = p.Created,
                });
                return Ok(new JsonObject { ["reports"] = new JsonArray(mine.ToArray()) });
            }
        });

        // ---- the update feed, as GitHub's releases API answers it ----
        app.MapGet("/repos/{owner}/{repo}/releases/latest", (HttpRequest r) =>
        {
            // GitHub's endpoint returns the newest published release of the named repository. This
            // stub ignores owner and repo and picks the highest version among the RenroLor-*.zip
            // files in the releases folder, dropping names that don't parse. Versions compare by
            // number, so RenroLor-1.10.0.zip beats RenroLor-1.9.2.zip.
            var zips = s.Releases == null || !Directory.Exists(s.Releases) ? [] : Directory.GetFiles(s.Releases, "RenroLor-*.zip");
            var latest = zips.Select(z => (Zip: z, Version: Version.TryParse(Path.GetFileNameWithoutExtension(z)["RenroLor-".Length..], out var v) ? v : null))
                .Where(z => z.Version != null).OrderByDescending(z => z.Version).FirstOrDefault();
            // With no usable zip it answers 404 with an error field, whereas GitHub's 404 body
            // carries a message field.
            if (latest.Zip == null) return Error(404, "Not Found");
            var name = Path.GetFileName(latest.Zip);
            // The reply has only tag_name, body, html_url and assets, far fewer fields than
            // GitHub's release object. Each asset's url equals its browser_download_url on this
            // server, whereas on GitHub url is the asset's API address.
            return Ok(new JsonObject
            {
                ["tag_name"] = "v" + latest.Version, ["body"] = "What's new in " + latest.Version, ["html_url"] = $"{Server(r)}/releases/v{latest.Version}",
                ["assets"] = new JsonArray(new JsonObject { ["name"] = name, ["browser_download_url"] = $"{Server(r)}/releases/download/{name}", ["url"] = $"{Server(r)}/releases/download/{name}" }),
            });
        });
        app.MapGet("/releases/v{version}", (string version) =>
        {
            var zip = $"RenroLor-{Path.GetFileName(version)}.zip";
            var v = WebUtility.HtmlEncode(version);
            return s.Releases != null && File.Exists(Path.Combine(s.Releases, zip))
                ? Results.Content(Html("RenroLor " + version, $"<h2>RenroLor {v}</h2><p>What's new in {v}</p><a href=\"/releases/download/RenroLor-{v}.zip\">RenroLor-{v}.zip</a>"), "text/html")
                : Results.Content(Html("Not found", "<p>That release isn't here.</p>"), "text/html", statusCode: 404);
        });
        app.MapGet("/releases/download/{name}", (string name) =>
            s.Releases != null && File.Exists(Path.Combine(s.Releases, Path.GetFileName(name)))
                ? Results.File(Path.Combine(s.Releases, Path.GetFileName(name)), "application/zip") : Error(404, "Not Found"));

        // ---- plain pages ----
        app.MapGet("/c/{code}", (string code) =>
        {
            lock (s.Lock)
            {
                var clip = s.Accounts.Values.SelectMany(a => a.Clips).FirstOrDefault(c => c.Code == code && c.Visibility != "private");
                if (clip == null) return Results.Content(Html("Not found", "<p>That clip isn't here.</p>"), "text/html", statusCode: 404);
                clip.Views++;
                var marks = string.Concat(clip.Markers.Select(m => $"<li>{WebUtility.HtmlEncode(m?["type"]?.ToString())} at {m?["time"]} s {WebUtility.HtmlEncode(m?["text"]?.ToString())}</li>"));
                return Results.Content(Html(clip.Title, $"<h2>{WebUtility.HtmlEncode(clip.Title)}</h2><p>{WebUtility.HtmlEncode(clip.Game)}</p>" +
                    $"<video controls width=960 src=\"/c/{code}/video\"></video><ul>{marks}</ul>"), "text/html");
            }
        });
        app.MapGet("/c/{code}/video", (string code) =>
        {
            Clip? clip;
            lock (s.Lock) clip = s.Accounts.Values.SelectMany(a => a.Clips).FirstOrDefault(c => c.Code == code && c.Visibility != "private");
            var file = clip == null ? "" : Path.Combine(s.Folder("clips"), clip.Id + ".mp4");
            return File.Exists(file) ? Results.File(file, "video/mp4", enableRangeProcessing: true) : Error(404, "Not Found");
        });
        app.MapGet("/u/{handle}", (string handle) =>
        {
            lock (s.Lock)
            {
                var a = s.Accounts.Values.FirstOrDefault(x => x.Handle == handle.TrimStart('@').ToLowerInvariant());
                if (a == null) return Results.Content(Html("Not found", "<p>No one has that handle.</p>"), "text/html", statusCode: 404);
                var clips = string.Concat(a.Clips.Where(c => c.Visibility == "public").Select(c => $"<li><a href=\"/c/{c.Code}\">{WebUtility.HtmlEncode(c.Title)}</a></li>"));
                return Results.Content(Html(a.Name, $"<h2>{WebUtility.HtmlEncode(a.Name)}</h2><p>@{a.Handle}</p><ul>{clips}</ul>"), "text/html");
            }
        });
        app.MapGet("/hub/{**page}", (string? page) => Results.Content(Html("RenroLor hub",
            "<h2>RenroLor hub</h2><p>The account hub of this server. Sign-in codes arrive after the # of this address.</p>" +
            "<script>document.write('<p>'+location.hash.substring(1)+'</p>')</script>"), "text/html"));
        app.MapGet("/i/{code}", (string code) => Results.Content(Html("An invite to RenroLor",
            $"<h2>You're invited to RenroLor</h2><p><a href=\"renrolor://invite/{WebUtility.HtmlEncode(code)}\">Open it in RenroLor</a></p>"), "text/html"));
    }
}
