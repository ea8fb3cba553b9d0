// The stand-in service's squads: make, join, members, the shared library of moments and views, and the
// socket that shares moments between the members playing the same game.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using static Routes;

internal sealed class Squad
{
    public string Id = ServerState.Id(6);
    public string Name = "";
    public string Invite = ServerState.Code(8);
    public readonly List<Member> Members = [];
    public readonly List<Moment> Moments = [];
    public readonly HashSet<(string, string)> Unlinked = [];
    public const long StorageLimit = 2L * 1024 * 1024 * 1024;

    public long StorageUsed => Moments.SelectMany(m => m.Views).Sum(v => v.Bytes);

    public JsonObject Info(string you) => new()
    {
        ["id"] = Id, ["name"] = Name, ["you"] = you, ["invite"] = Invite,
        ["members"] = new JsonArray(Members.Select(m => (JsonNode)new JsonObject
        {
            ["id"] = m.Id, ["name"] = m.Name, ["owner"] = m.Owner, ["online"] = m.Socket != null,
        }).ToArray()),
        ["storageUsed"] = StorageUsed, ["storageLimit"] = StorageLimit,
    };

    public bool Linked(string a, string b) => !Unlinked.Contains((a, b)) && !Unlinked.Contains((b, a));

    /// <summary>Who plays the same game as whom, as one member sees it: unlinked squadmates apart.</summary>
    public JsonArray Groups(string forMember) => new(Members.Where(m => m.Socket != null && m.Game.Length > 0)
        .GroupBy(m => m.Game, StringComparer.OrdinalIgnoreCase)
        .Select(g => (JsonNode)new JsonObject
        {
            ["game"] = g.Key,
            ["members"] = new JsonArray(g.Where(m => m.Id == forMember || g.All(x => x.Id != forMember) || Linked(m.Id, forMember))
                .Select(m => (JsonNode)m.Id).ToArray()),
        }).ToArray());
}

internal sealed class Member
{
    public string Id = ServerState.Id(6);
    public string Name = "";
    public string Device = "";
    public string Token = ServerState.Id(24);
    public bool Owner;
    public string Game = "";
    public WebSocket? Socket;
    public readonly SemaphoreSlim SendLock = new(1, 1);
}

internal sealed class Moment
{
    public string Id = ServerState.Id(6);
    public string Game = "", Type = "", By = "", ByName = "", Text = "";
    public long At;
    public bool Star;
    public readonly List<View> Views = [];

    public JsonObject Json(string caller) => new()
    {
        ["id"] = Id, ["game"] = Game, ["type"] = Type, ["at"] = At, ["by"] = By, ["byName"] = ByName, ["text"] = Text, ["star"] = Star,
        ["views"] = new JsonArray(Views.Select(v => (JsonNode)new JsonObject
        {
            ["member"] = v.Member, ["name"] = v.Name, ["utc_start"] = v.UtcStart, ["seconds"] = v.Seconds, ["uploaded"] = v.Uploaded,
            ["mine"] = v.Member == caller,
        }).ToArray()),
    };
}

internal sealed class View
{
    public string Member = "", Name = "";
    public long UtcStart, Bytes;
    public double Seconds;
    public bool Uploaded;
}

internal static class SquadRoutes
{
    public static void Map(WebApplication app, ServerState s)
    {
        var squads = new Dictionary<string, Squad>();

        (Squad Squad, Member Member)? Caller(HttpRequest request, string squad)
        {
            var header = request.Headers.Authorization.ToString();
            return squads.TryGetValue(squad, out var sq) && header.StartsWith("Bearer ") && sq.Members.FirstOrDefault(m => m.Token == header[7..]) is { } m
                ? (sq, m) : null;
        }

        async Task Send(Member member, JsonObject message)
        {
            if (member.Socket is not { State: WebSocketState.Open } socket) return;
            await member.SendLock.WaitAsync();
            try { await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default); }
            catch (WebSocketException) { }
            finally { member.SendLock.Release(); }
        }

        void Broadcast(Squad squad, Func<Member, JsonObject?> message, Member? except = null)
        {
            foreach (var m in squad.Members.Where(m => m != except && m.Socket != null).ToList())
                if (message(m) is { } json) _ = Send(m, json);
        }

        void Presence(Squad squad, Member who) => Broadcast(squad, m => new JsonObject
        {
            ["t"] = "presence", ["member"] = who.Id, ["online"] = who.Socket != null, ["game"] = who.Game, ["groups"] = squad.Groups(m.Id),
        });

        void Leave(Squad squad, Member member, bool removed)
        {
            squad.Members.Remove(member);
            string? owner = null;
            if (member.Owner && squad.Members.Count > 0)
            {
                squad.Members[0].Owner = true;
                owner = squad.Members[0].Id;
            }
            foreach (var moment in squad.Moments) moment.Views.RemoveAll(v => v.Member == member.Id);
            if (squad.Members.Count == 0) squads.Remove(squad.Id);
            Broadcast(squad, _ => new JsonObject { ["t"] = "left", ["member"] = member.Id, ["owner"] = owner });
            if (removed && member.Socket is { } socket)
                _ = socket.CloseAsync((WebSocketCloseStatus)4001, "Removed from the squad", default);
        }

        IResult Joined(Squad squad, Member member) => Ok(new JsonObject { ["token"] = member.Token, ["squad"] = squad.Info(member.Id) });

        app.MapPost("/v1/squads", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                var name = Text(body, "name");
                if (name.Length is 0 or > 32) return Error(400, "Pick a name of up to 32 characters.");
                var squad = new Squad();
                var member = new Member { Name = name, Device = Text(body, "device"), Owner = true };
                squad.Name = Text(body, "squad") is { Length: > 0 } given ? given : name + "'s squad";
                squad.Members.Add(member);
                squads[squad.Id] = squad;
                return Joined(squad, member);
            }
        });
        app.MapPost("/v1/join", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                var invite = Text(body, "invite").TrimEnd('/').Split('/').Last().ToUpperInvariant();
                var squad = squads.Values.FirstOrDefault(q => q.Invite == invite);
                if (squad == null) return Error(404, "No squad has that invite. Ask for a new one.");
                var device = Text(body, "device");
                var member = squad.Members.FirstOrDefault(m => device.Length > 0 && m.Device == device);
                if (member == null)
                {
                    member = new Member { Name = Text(body, "name") is { Length: > 0 } n ? n : "Player", Device = device };
                    squad.Members.Add(member);
                    Broadcast(squad, _ => new JsonObject { ["t"] = "joined", ["member"] = member.Id, ["name"] = member.Name }, member);
                }
                return Joined(squad, member);
            }
        });

        const string S = "/v1/squads/{squad}";
        app.MapGet(S + "/squad", (string squad, HttpRequest r) => { lock (s.Lock) return Caller(r, squad) is var (q, m) ? Ok(q.Info(m.Id)) : Error(401, "You're not in this squad."); });
        app.MapPost(S + "/invite/rotate", (string squad, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, squad) is not var (q, m)) return Error(401, "You're not in this squad.");
                if (!m.Owner) return Error(403, "Only the squad's owner makes new invites.");
                q.Invite = ServerState.Code(8);
                return Ok(q.Info(m.Id));
            }
        });
        app.MapPatch(S + "/members/me", async (string squad, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Caller(r, squad) is not var (q, m)) return Error(401, "You're not in this squad.");
                if (Text(body, "name") is { Length: > 0 and <= 32 } name) m.Name = name;
                Broadcast(q, _ => new JsonObject { ["t"] = "member", ["member"] = m.Id, ["name"] = m.Name }); // the caller's own row too
                return Ok(q.Info(m.Id));
            }
        });
        app.MapDelete(S + "/members/me", (string squad, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, squad) is not var (q, m)) return Error(401, "You're not in this squad.");
                Leave(q, m, removed: false);
                return Results.Ok();
            }
        });
        app.MapDelete(S + "/members/{member}", (string squad, string member, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, squad) is not var (q, m)) return Error(401, "You're not in this squad.");
                if (!m.Owner) return Error(403, "Only the squad's owner removes members.");
                if (q.Members.FirstOrDefault(x => x.Id == member) is not { } gone) return Error(404, "That member isn't in the squad.");
                Leave(q, gone, removed: true);
                return Results.Ok();
            }
        });
        app.MapPost(S + "/moments/{moment}/star", async (string squad, string moment, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (s.Lock)
            {
                if (Caller(r, squad) is not var (q, _)) return Error(401, "You're not in this squad.");
                if (q.Moments.FirstOrDefault(x => x.Id == moment) is not { } found) return Error(404, "That moment isn't in the library.");
                found.Star = body["star"]?.GetValue<bool>() ?? true;
                Broadcast(q, _ => new JsonObject { ["t"] = "star", ["moment"] = moment, ["star"] = found.Star });
                return Results.Ok();
            }
        });
        app.MapGet(S + "/library", (string squad, int? limit, long? before, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (Caller(r, squad) is not var (q, m)) return Error(401, "You're not in this squad.");
                var page = q.Moments.Where(x => before == null || x.At < before).OrderByDescending(x => x.At).Take(Math.Clamp(limit ?? 40, 1, 100) + 1).ToList();
                var more = page.Count > (limit ?? 40);
                if (more) page.RemoveAt(page.Count - 1);
                return Ok(new JsonObject
                {
                    ["moments"] = new JsonArray(page.Select(x => (JsonNode)x.Json(m.Id)).ToArray()),
                    ["next"] = more ? page[^1].At : null,
                });
            }
        });
        app.MapPut(S + "/moments/{moment}/views/me/{kind}", async (string squad, string moment, string kind, HttpRequest r) =>
        {
            Member member;
            Squad q;
            Moment found;
            lock (s.Lock)
            {
                if (Caller(r, squad) is not var (sq, m)) return Error(401, "You're not in this squad.");
                if (sq.Moments.FirstOrDefault(x => x.Id == moment) is not { } f || kind is not ("video" or "thumb")) return Error(404, "That moment isn't in the library.");
                (member, q, found) = (m, sq, f);
            }
            var file = Path.Combine(s.Folder("squad"), $"{moment}_{member.Id}.{kind}");
            await using (var output = File.Create(file)) await r.Body.CopyToAsync(output);
            lock (s.Lock)
            {
                var view = found.Views.FirstOrDefault(v => v.Member == member.Id);
                if (view == null) found.Views.Add(view = new View { Member = member.Id, Name = member.Name });
                if (kind == "video")
                {
                    view.Uploaded = true;
                    view.Bytes = new FileInfo(file).Length;
                }
                Broadcast(q, _ => new JsonObject { ["t"] = "uploaded", ["moment"] = moment, ["member"] = member.Id });
                // A full library lets go of the oldest views first; starred moments are kept.
                foreach (var old in q.Moments.Where(x => !x.Star && x != found).OrderBy(x => x.At).ToList())
                {
                    if (q.StorageUsed <= Squad.StorageLimit) break;
                    foreach (var v in old.Views.Where(v => v.Uploaded))
                    {
                        foreach (var ext in new[] { "video", "thumb" }) File.Delete(Path.Combine(s.Folder("squad"), $"{old.Id}_{v.Member}.{ext}"));
                        (v.Uploaded, v.Bytes) = (false, 0);
                    }
                    Broadcast(q, _ => new JsonObject { ["t"] = "removed", ["moment"] = old.Id });
                }
            }
            return Results.Ok();
        });
        app.MapGet(S + "/moments/{moment}/views/{member}/{kind}", (string squad, string moment, string member, string kind, HttpRequest r) =>
        {
            lock (s.Lock)
                if (Caller(r, squad) is null) return Error(401, "You're not in this squad.");
            var file = Path.Combine(s.Folder("squad"), $"{Path.GetFileName(moment)}_{Path.GetFileName(member)}.{(kind == "thumb" ? "thumb" : "video")}");
            return File.Exists(file) ? Results.File(file, kind == "thumb" ? "image/png" : "video/mp4") : Error(404, "That view isn't uploaded.");
        });
        app.MapGet("/s/{invite}", (string invite) => Results.Content(Html("Join the squad",
            $"<h2>Join the squad</h2><p><a href=\"renrolor://squad/join/{System.Net.WebUtility.HtmlEncode(invite)}\">Open it in RenroLor</a> to join.</p>"),
            "text/html"));

        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        app.Map(S + "/socket", async (string squad, HttpContext context) =>
        {
            (Squad Squad, Member Member)? caller;
            lock (s.Lock) caller = Caller(context.Request, squad);
            if (caller is not var (q, me))
            {
                context.Response.StatusCode = 401;
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            lock (s.Lock)
            {
                me.Socket?.Abort();
                me.Socket = socket;
            }
            var buffer = new byte[1 << 20];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, default);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    if (JsonNode.Parse(text.ToString()) is JsonObject message) Handle(q, me, message);
                }
            }
            catch (Exception e) when (e is WebSocketException or System.Text.Json.JsonException) { }
            lock (s.Lock)
            {
                if (me.Socket == socket)
                {
                    me.Socket = null;
                    if (q.Members.Contains(me)) Presence(q, me);
                }
            }
        });

        void Handle(Squad q, Member me, JsonObject message)
        {
            lock (s.Lock)
            {
                switch (Text(message, "t"))
                {
                    case "hello":
                        _ = Send(me, new JsonObject
                        {
                            ["t"] = "welcome", ["squad"] = q.Info(me.Id),
                            ["presences"] = new JsonArray(q.Members.Where(m => m.Socket != null).Select(m => (JsonNode)new JsonObject { ["member"] = m.Id, ["game"] = m.Game }).ToArray()),
                            ["groups"] = q.Groups(me.Id),
                        });
                        Presence(q, me);
                        break;
                    case "ping":
                        _ = Send(me, new JsonObject { ["t"] = "pong", ["c"] = message["c"]?.DeepClone(), ["s"] = ServerState.Now });
                        break;
                    case "presence":
                        me.Game = Text(message, "game") is "Desktop" ? "" : Text(message, "game");
                        Presence(q, me);
                        break;
                    case "unlink":
                        var other = Text(message, "member");
                        if (message["undo"]?.GetValue<bool>() == true) { q.Unlinked.Remove((me.Id, other)); q.Unlinked.Remove((other, me.Id)); }
                        else q.Unlinked.Add((me.Id, other));
                        Presence(q, me);
                        break;
                    case "moment":
                        var moment = new Moment
                        {
                            Game = Text(message, "game"), Type = Text(message, "type"), Text = Text(message, "text"),
                            At = message["at"]?.GetValue<long>() ?? ServerState.Now, By = me.Id, ByName = me.Name,
                        };
                        q.Moments.Add(moment);
                        var group = q.Members.Where(m => m != me && m.Socket != null && string.Equals(m.Game, moment.Game, StringComparison.OrdinalIgnoreCase)
                                                         && q.Linked(m.Id, me.Id)).ToList();
                        _ = Send(me, new JsonObject
                        {
                            ["t"] = "moment-ok", ["ref"] = message["ref"]?.DeepClone(), ["id"] = moment.Id,
                            ["linked"] = new JsonArray(group.Select(m => (JsonNode)m.Id).ToArray()),
                        });
                        foreach (var m in group)
                            _ = Send(m, new JsonObject { ["t"] = "moment", ["id"] = moment.Id, ["game"] = moment.Game, ["at"] = moment.At, ["type"] = moment.Type, ["byName"] = me.Name, ["by"] = me.Id });
                        break;
                    case "view":
                        if (q.Moments.FirstOrDefault(x => x.Id == Text(message, "moment")) is { } seen)
                        {
                            var view = seen.Views.FirstOrDefault(v => v.Member == me.Id);
                            if (view == null) seen.Views.Add(view = new View { Member = me.Id, Name = me.Name });
                            view.UtcStart = message["utc_start"]?.GetValue<long>() ?? 0;
                            view.Seconds = message["seconds"]?.GetValue<double>() ?? 0;
                            Broadcast(q, _ => new JsonObject { ["t"] = "view", ["moment"] = seen.Id, ["member"] = me.Id });
                        }
                        break;
                    case "want":
                        if (q.Members.FirstOrDefault(m => m.Id == Text(message, "member")) is { } asked)
                            _ = Send(asked, new JsonObject { ["t"] = "upload-request", ["moment"] = Text(message, "moment") });
                        break;
                }
            }
        }
    }
}
