// The stand-in service's teams. A team comes with Ultra, and an account here never has it (the licence
// check refuses every key), so the list says why and making one is refused. What a team does once it
// exists (members, clips, brand kits, review links) is below, for the app's code behind that gate.
using System.Text.Json.Nodes;
using static Routes;

internal sealed class Team
{
    public string Id = ServerState.Id(6);
    public string Name = "";
    public int RemoveAfterDays, ArchiveDays = 60;
    public readonly List<Seat> Seats = [];
    public readonly List<TeamClip> Clips = [];
    public readonly List<JsonObject> Kits = [];
    public readonly List<Review> Reviews = [];
    public const int MaxSeats = 5;
    public const long StorageLimit = 100L * 1024 * 1024 * 1024;

    public Seat Owner => Seats.First(x => x.Role == "owner");

    public JsonObject Json(ServerState s, Seat me) => new()
    {
        ["id"] = Id, ["name"] = Name, ["role"] = me.Role, ["state"] = me.State, ["owner"] = new JsonObject { ["name"] = s.Accounts[Owner.Account].Name },
        ["active"] = true, ["seats"] = new JsonObject { ["used"] = Seats.Count, ["max"] = MaxSeats },
        ["members"] = new JsonArray(Seats.Select(x => (JsonNode)new JsonObject
        {
            ["account"] = x.Account, ["name"] = s.Accounts[x.Account].Name, ["handle"] = s.Accounts[x.Account].Handle, ["role"] = x.Role, ["state"] = x.State,
        }).ToArray()),
        ["storage"] = new JsonObject { ["used"] = Clips.Sum(c => c.Size), ["limit"] = StorageLimit },
        ["archiveDays"] = ArchiveDays, ["removeAfterDays"] = RemoveAfterDays, ["clips"] = Clips.Count,
        ["can"] = new JsonObject { ["upload"] = me.Edits, ["brand"] = me.Edits, ["review"] = me.Edits, ["manage"] = me.Role == "owner" },
    };
}

internal sealed class Seat
{
    public string Account = "", Role = "viewer", State = "invited", InvitedBy = "";
    public bool Edits => State == "member" && Role is "owner" or "editor";
}

internal sealed class TeamClip : Clip
{
    public string By = "";
    public bool Pinned;

    public JsonObject TeamJson(Team team)
    {
        var json = Json();
        json["by"] = new JsonObject { ["name"] = By };
        json["pinned"] = Pinned;
        json["note"] = "";
        json["archived"] = false;
        json["reviews"] = team.Reviews.Count(r => r.Clip == Id);
        return json;
    }
}

internal sealed class Review
{
    public string Id = ServerState.Id(6), Code = ServerState.Code(10), Clip = "", Title = "", By = "", Password = "";
    public long Expires;
    public long? Opened;
    public readonly List<JsonObject> Feedback = [];

    public JsonObject Json(string server) => new()
    {
        ["id"] = Id, ["code"] = Code, ["link"] = $"{server}/r/{Code}", ["clip"] = Clip, ["title"] = Title, ["expires"] = Expires,
        ["expired"] = Expires <= ServerState.Now, ["password"] = Password.Length > 0, ["by"] = By, ["opened"] = Opened,
        ["feedback"] = Feedback.Count, ["open"] = Feedback.Count(f => f["resolved"]?.GetValue<bool>() != true),
    };
}

internal static class TeamRoutes
{
    private const string Ultra = "Teams come with Ultra. This account is on Free.";

    public static void Map(WebApplication app, ServerState s, string A)
    {
        var teams = new Dictionary<string, Team>();
        const string T = "/{team}";
        var t = A + "/teams";

        // The caller's seat in the team the path names; null when they have none.
        (Account Account, Team Team, Seat Seat)? Seat(HttpRequest r, bool member = true)
        {
            var (id, team) = ((string)r.RouteValues["id"]!, (string)r.RouteValues["team"]!);
            return s.Caller(r, id) is { } a && teams.TryGetValue(team, out var found) && found.Seats.FirstOrDefault(x => x.Account == id) is { } seat
                   && (!member || seat.State == "member") ? (a, found, seat) : null;
        }
        IResult Answer(Team team, Seat seat) => Ok(team.Json(s, seat));
        IResult NoTeam() => Error(404, "That team isn't there, or you're not in it.");
        IResult NotAllowed() => Error(403, "Your role in the team doesn't allow that.");

        app.MapGet(t, (string id, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (s.Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                var mine = teams.Values.SelectMany(x => x.Seats.Where(seat => seat.Account == id).Select(seat => (Team: x, Seat: seat))).ToList();
                var owns = mine.Any(m => m.Seat.Role == "owner");
                return Ok(new JsonObject
                {
                    ["teams"] = new JsonArray(mine.Select(m => (JsonNode)new JsonObject
                    {
                        ["id"] = m.Team.Id, ["name"] = m.Team.Name, ["role"] = m.Seat.Role, ["state"] = m.Seat.State,
                        ["ownerName"] = s.Accounts[m.Team.Owner.Account].Name, ["invitedBy"] = m.Seat.InvitedBy.Length > 0 ? m.Seat.InvitedBy : null,
                    }).ToArray()),
                    ["canCreate"] = a.Plan == "ultra" && !owns, ["seats"] = Team.MaxSeats,
                    ["reason"] = a.Plan != "ultra" ? Ultra : owns ? "You own a team already." : "",
                });
            }
        });
        app.MapPost(t, async (string id, HttpRequest r) =>
        {
            var name = Text(await Body(r), "name");
            lock (s.Lock)
            {
                if (s.Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                if (a.Plan != "ultra") return Error(403, Ultra);
                if (teams.Values.Any(x => x.Owner.Account == id)) return Error(409, "You own a team already.");
                if (name.Length is 0 or > 40) return Error(400, "Give the team a name of up to 40 characters.");
                var team = new Team { Name = name };
                var seat = new Seat { Account = id, Role = "owner", State = "member" };
                team.Seats.Add(seat);
                teams[team.Id] = team;
                return Answer(team, seat);
            }
        });
        t += T;

        // ---- the team and its people ----
        app.MapGet(t, (HttpRequest r) => { lock (s.Lock) return Seat(r, member: false) is var (_, team, seat) ? Answer(team, seat) : NoTeam(); });
        app.MapPatch(t, async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat)) return NoTeam();
                if (seat.Role != "owner") return NotAllowed();
                if (Text(body, "name") is { Length: > 0 and <= 40 } name) team.Name = name;
                if (body["removeAfterDays"] is { } days) team.RemoveAfterDays = Math.Max(0, days.GetValue<int>());
                return Answer(team, seat);
            }
        });
        app.MapDelete(t, async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat)) return NoTeam();
                if (seat.Role != "owner") return NotAllowed();
                if (Text(body, "confirm") != "DELETE") return Error(400, "Type DELETE to delete the team.");
                foreach (var clip in team.Clips) File.Delete(Path.Combine(s.Folder("clips"), clip.Id + ".mp4"));
                teams.Remove(team.Id);
                return Results.Ok();
            }
        });
        app.MapPost(t + "/accept", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Seat(r, member: false) is not var (_, team, seat)) return NoTeam();
                seat.State = "member";
                return Answer(team, seat);
            }
        });
        foreach (var answer in new[] { "/decline", "/leave" })
            app.MapPost(t + answer, (HttpRequest r) =>
            {
                lock (s.Lock)
                {
                    if (Seat(r, member: false) is not var (_, team, seat)) return NoTeam();
                    if (seat.Role == "owner") return Error(400, "The owner can't leave; delete the team instead.");
                    team.Seats.Remove(seat);
                    return Results.Ok();
                }
            });
        app.MapPost(t + "/members", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Seat(r) is not var (a, team, seat)) return NoTeam();
                if (seat.Role != "owner") return NotAllowed();
                var (code, handle) = (Text(body, "code").Replace("-", "").ToUpperInvariant(), Text(body, "handle").TrimStart('@').ToLowerInvariant());
                var who = s.Accounts.Values.FirstOrDefault(x => code.Length > 0 ? x.FriendCode == code : x.Handle == handle);
                if (who == null) return Error(404, "Nobody has that handle or friend code.");
                if (team.Seats.Any(x => x.Account == who.Id)) return Error(409, who.Name + " is in the team already.");
                if (team.Seats.Count >= Team.MaxSeats) return Error(400, "Every seat is taken.");
                team.Seats.Add(new Seat { Account = who.Id, Role = Text(body, "role") == "editor" ? "editor" : "viewer", InvitedBy = a.Name });
                return Answer(team, seat);
            }
        });
        app.MapPatch(t + "/members/{member}", async (string member, HttpRequest r) =>
        {
            var role = Text(await Body(r), "role");
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat)) return NoTeam();
                if (seat.Role != "owner" || role is not ("editor" or "viewer")) return NotAllowed();
                if (team.Seats.FirstOrDefault(x => x.Account == member && x.Role != "owner") is not { } other) return Error(404, "They're not in the team.");
                other.Role = role;
                return Answer(team, seat);
            }
        });
        app.MapDelete(t + "/members/{member}", (string member, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat)) return NoTeam();
                if (seat.Role != "owner") return NotAllowed();
                team.Seats.RemoveAll(x => x.Account == member && x.Role != "owner");
                return Answer(team, seat);
            }
        });

        // ---- clips ----
        app.MapGet(t + "/clips", (HttpRequest r) =>
        {
            lock (s.Lock)
                return Seat(r) is var (_, team, _)
                    ? Ok(new JsonObject { ["clips"] = new JsonArray(team.Clips.OrderByDescending(c => c.Pinned).Select(c => (JsonNode)c.TeamJson(team)).ToArray()) })
                    : NoTeam();
        });
        app.MapPost(t + "/clips", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Seat(r) is not var (a, team, seat)) return NoTeam();
                if (!seat.Edits) return NotAllowed();
                var clip = new TeamClip
                {
                    LocalId = Text(body, "localId") is { Length: > 0 } l ? l : null, Title = Text(body, "title"), Game = Text(body, "game"),
                    Recorded = body["recorded"]?.GetValue<long>() ?? ServerState.Now, Seconds = body["seconds"]?.GetValue<double>() ?? 0,
                    Markers = body["markers"]?.DeepClone() as JsonArray ?? [], By = a.Name,
                };
                team.Clips.Add(clip);
                return Ok(clip.TeamJson(team));
            }
        });
        // The clip, kit or review link the path names, in the caller's team.
        TeamClip? ClipOf(Team team, HttpRequest r) => team.Clips.FirstOrDefault(c => c.Id == (string)r.RouteValues["clip"]!);
        TeamClip? Clip(HttpRequest r, bool edit)
        {
            lock (s.Lock) return Seat(r) is var (_, team, seat) && (!edit || seat.Edits) ? ClipOf(team, r) : null;
        }
        MapClipFiles(app, s, t + "/clips/{clip}", r => Clip(r, edit: true));
        app.MapPatch(t + "/clips/{clip}", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat) || !seat.Edits || ClipOf(team, r) is not { } clip) return Error(404, "That clip isn't in the team's library.");
                if (body["pinned"] is { } pinned) clip.Pinned = pinned.GetValue<bool>();
                return Ok(clip.TeamJson(team));
            }
        });
        app.MapDelete(t + "/clips/{clip}", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat) || !seat.Edits || ClipOf(team, r) is not { } clip) return Error(404, "That clip isn't in the team's library.");
                team.Clips.Remove(clip);
                File.Delete(Path.Combine(s.Folder("clips"), clip.Id + ".mp4"));
                return Results.Ok();
            }
        });
        app.MapGet(t + "/clips/{clip}/video", (HttpRequest r) =>
            Clip(r, edit: false) is { Uploaded: true } clip ? Results.File(Path.Combine(s.Folder("clips"), clip.Id + ".mp4"), "video/mp4") : Error(404, "That clip isn't uploaded."));

        // ---- brand kits ----
        string[] kinds = ["logo", "intro", "outro"];
        JsonObject? KitOf(Team team, HttpRequest r) => team.Kits.FirstOrDefault(k => k["id"]!.GetValue<string>() == (string)r.RouteValues["kit"]!);
        string KitFile(JsonObject kit, string kind) => Path.Combine(s.Folder("brand"), $"{kit["id"]}-{kind}");
        app.MapGet(t + "/brand", (HttpRequest r) =>
        {
            lock (s.Lock) return Seat(r) is var (_, team, _) ? Ok(new JsonObject { ["kits"] = new JsonArray(team.Kits.Select(k => k.DeepClone()).ToArray()) }) : NoTeam();
        });
        app.MapPost(t + "/brand", async (HttpRequest r) =>
        {
            var name = Text(await Body(r), "name");
            lock (s.Lock)
            {
                if (Seat(r) is not var (a, team, seat)) return NoTeam();
                if (!seat.Edits) return NotAllowed();
                var kit = new JsonObject { ["id"] = ServerState.Id(6), ["name"] = name.Length > 0 ? name : "Brand kit", ["isDefault"] = team.Kits.Count == 0, ["by"] = a.Name };
                team.Kits.Add(kit);
                return Ok(kit);
            }
        });
        app.MapGet(t + "/brand/{kit}", (HttpRequest r) => { lock (s.Lock) return Seat(r) is var (_, team, _) && KitOf(team, r) is { } kit ? Ok(kit) : Error(404, "That kit isn't there."); });
        app.MapPatch(t + "/brand/{kit}", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat) || !seat.Edits || KitOf(team, r) is not { } kit) return Error(404, "That kit isn't there.");
                foreach (var key in new[] { "name", "text", "font", "position", "size", "opacity", "colors", "captions", "isDefault" })
                    if (body[key] is { } value) kit[key] = value.DeepClone();
                if (body["isDefault"]?.GetValue<bool>() == true)
                    foreach (var other in team.Kits.Where(k => k != kit)) other["isDefault"] = false;
                return Ok(kit);
            }
        });
        app.MapDelete(t + "/brand/{kit}", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat) || !seat.Edits || KitOf(team, r) is not { } kit) return Error(404, "That kit isn't there.");
                team.Kits.Remove(kit);
                foreach (var kind in kinds) File.Delete(KitFile(kit, kind));
                return Results.Ok();
            }
        });
        app.MapPut(t + "/brand/{kit}/{kind}", async (string kind, HttpRequest r) =>
        {
            JsonObject? kit;
            lock (s.Lock) kit = kinds.Contains(kind) && Seat(r) is var (_, team, seat) && seat.Edits ? KitOf(team, r) : null;
            if (kit == null) return Error(404, "That kit isn't there.");
            await using (var output = File.Create(KitFile(kit, kind))) await r.Body.CopyToAsync(output);
            lock (s.Lock) kit[kind] = new JsonObject { ["version"] = ServerState.Now };
            return Results.Ok();
        });
        app.MapGet(t + "/brand/{kit}/{kind}", (string kind, HttpRequest r) =>
        {
            JsonObject? kit;
            lock (s.Lock) kit = Seat(r) is var (_, team, _) ? KitOf(team, r) : null;
            return kit != null && kinds.Contains(kind) && File.Exists(KitFile(kit, kind))
                ? Results.File(KitFile(kit, kind), kind == "logo" ? "image/png" : "video/mp4") : Error(404, "That kit has no " + kind + ".");
        });
        app.MapDelete(t + "/brand/{kit}/{kind}", (string kind, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat) || !seat.Edits || !kinds.Contains(kind) || KitOf(team, r) is not { } kit) return Error(404, "That kit isn't there.");
                File.Delete(KitFile(kit, kind));
                kit.Remove(kind);
                return Ok(kit);
            }
        });

        // ---- review links ----
        Review? ReviewOf(Team team, HttpRequest r) => team.Reviews.FirstOrDefault(x => x.Id == (string)r.RouteValues["review"]!);
        app.MapGet(t + "/reviews", (HttpRequest r) =>
        {
            lock (s.Lock)
                return Seat(r) is var (_, team, _) ? Ok(new JsonObject { ["reviews"] = new JsonArray(team.Reviews.Select(x => (JsonNode)x.Json(Server(r))).ToArray()) }) : NoTeam();
        });
        app.MapPost(t + "/reviews", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Seat(r) is not var (a, team, seat)) return NoTeam();
                if (!seat.Edits) return NotAllowed();
                if (team.Clips.FirstOrDefault(c => c.Id == Text(body, "clip") && c.Uploaded) is not { } clip) return Error(404, "That clip isn't uploaded.");
                var review = new Review
                {
                    Clip = clip.Id, Title = Text(body, "title") is { Length: > 0 } title ? title : clip.Title, By = a.Name, Password = Text(body, "password"),
                    Expires = ServerState.Now + (body["hours"]?.GetValue<int>() ?? 72) * 3_600_000L,
                };
                team.Reviews.Add(review);
                return Ok(review.Json(Server(r)));
            }
        });
        app.MapGet(t + "/reviews/{review}", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, _) || ReviewOf(team, r) is not { } review) return Error(404, "That review link isn't there.");
                var json = review.Json(Server(r));
                json["feedback"] = new JsonArray(review.Feedback.Select(f => f.DeepClone()).ToArray());
                return Ok(json);
            }
        });
        app.MapPatch(t + "/reviews/{review}", async (HttpRequest r) =>
        {
            var hours = (await Body(r))["hours"]?.GetValue<int>() ?? 0;
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat) || !seat.Edits || ReviewOf(team, r) is not { } review) return Error(404, "That review link isn't there.");
                review.Expires = hours <= 0 ? ServerState.Now : Math.Max(review.Expires, ServerState.Now) + hours * 3_600_000L;
                return Ok(review.Json(Server(r)));
            }
        });
        app.MapDelete(t + "/reviews/{review}", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, seat) || !seat.Edits || ReviewOf(team, r) is not { } review) return Error(404, "That review link isn't there.");
                team.Reviews.Remove(review);
                return Results.Ok();
            }
        });
        app.MapPost(t + "/reviews/{review}/feedback", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Seat(r) is not var (a, team, _) || ReviewOf(team, r) is not { } review) return Error(404, "That review link isn't there.");
                var item = new JsonObject
                {
                    ["id"] = review.Feedback.Count + 1L, ["time"] = body["time"]?.GetValue<double>() ?? 0, ["name"] = a.Name,
                    ["text"] = Text(body, "text"), ["resolved"] = false, ["team"] = true,
                };
                review.Feedback.Add(item);
                return Ok(item);
            }
        });
        app.MapPatch(t + "/reviews/{review}/feedback/{item:long}", async (long item, HttpRequest r) =>
        {
            var resolved = (await Body(r))["resolved"]?.GetValue<bool>() ?? true;
            lock (s.Lock)
            {
                if (Seat(r) is not var (_, team, _) || ReviewOf(team, r)?.Feedback.FirstOrDefault(f => f["id"]!.GetValue<long>() == item) is not { } found) return Error(404, "That note isn't there.");
                found["resolved"] = resolved;
                return Ok(found);
            }
        });
        app.MapGet("/r/{code}", (string code) =>
        {
            lock (s.Lock)
            {
                var (team, review) = teams.Values.SelectMany(x => x.Reviews.Select(v => (x, v))).FirstOrDefault(p => p.v.Code == code);
                if (review == null || review.Expires <= ServerState.Now) return Results.Content(Html("Review link", "<h2>This review link has ended.</h2>"), "text/html", statusCode: 404);
                review.Opened ??= ServerState.Now;
                return Results.Content(Html(review.Title, $"<h2>{System.Net.WebUtility.HtmlEncode(review.Title)}</h2><p>From {System.Net.WebUtility.HtmlEncode(team.Name)}</p>"), "text/html");
            }
        });
    }
}
