using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Squad;

// The squad brain on the desktop. It runs the link to the squad server, keeps
// the server clock honest, notices the squad's moments, turns them into local
// clips, and ships those clips to the squad's library.
//
// It never talks to the engine itself — the engine lives in the main window and
// this does not — so everything it needs from there is handed in as a delegate.
internal sealed class SquadSync : IDisposable
{
    // How often to re-time against the server once the first samples are in.
    private const long PingEvery = 30_000;

    // Clock samples taken right after the link comes up, as offsets from the
    // moment it connected. After the last one, one every PingEvery.
    private static readonly long[] PingSchedule = [0, 1_000, 2_500, 5_000];

    // How long past the end of its save window to wait for the clip of a moment
    // we posted before asking the engine to save it ourselves.
    private const long OwnClipGrace = 8_000;

    private readonly SquadSettings _settings;
    private readonly ISquadChannel _channel;
    private readonly Func<string, bool> _sendEngineCommand;
    private readonly Func<long> _now;
    private readonly Func<string, LocalClip?> _readClip;
    private readonly Action<Action> _post;

    // What the game last reported for a moment, whose timing arrives later:
    // type, game and the game's own text.
    private (string Type, string Game, string Text)? _lastDetected;

    private long _connectedAt;
    private int _pingsSent;
    private long _nextPing;

    // Refs for moments posted to the server this session. Numbers are enough —
    // they only have to identify the request the reply is for.
    private int _refs;

    // The game being played right now, as the game named it, or null on the
    // desktop.
    private string? _game;

    // When the match being played right now started, on the server clock, or
    // null if nothing is being played or no match has started.
    private long? _matchStart;

    private readonly Dictionary<string, SquadMemberState> _members = [];

    // Posts still waiting for an id: ref → (type, game, local-clock ms, text).
    private readonly Dictionary<string, (string Type, string Game, long At, string Text)> _sent = [];

    // Own moments whose clips are expected. Keyed by moment id; finished
    // entries are swept on the per-second tick.
    private readonly Dictionary<string, OwnMoment> _own = [];

    // Squadmates' moments that happened while we were in the same game, moment
    // id → (type, game, server-clock ms, by), oldest first, so the oldest is the one let go.
    private readonly OrderedDictionary<string, (string Type, string Game, long At, string By)> _theirs = new();

    // Our recently recorded local clips, so an own moment accepted after its
    // clip landed can still find it. Matched on time.
    private readonly List<LocalClip> _recentClips = [];
    private readonly Action<bool> _onConnected;

    // Pings sent and not yet answered, by the local time they went out.
    private readonly Dictionary<long, long> _pings = [];

    // Our view of the squad's library.
    public SquadViewIndex Index { get; }

    public SquadInfo? Info { get; private set; }
    public SquadClock Clock { get; } = new();
    public IReadOnlyList<SquadGroup> Groups { get; private set; } = [];
    public bool Connected => _channel.Connected;
    public IReadOnlyCollection<SquadMemberState> Members => _members.Values;
    public string? Game => _game;
    public string Server { get; set; } = "";
    public int BeforeSeconds { get; set; } = 10;
    public int AfterSeconds { get; set; } = 5;

    // The squad, its members or the link changed.
    public event Action? Changed;
    public event Action? LibraryChanged;
    public event Action<string>? Activity;

    // A member joined or left the squad.
    public event Action<string>? MembersChanged;

    // A view that should go up to the server; the window uploads it.
    public event Action<LocalView>? UploadWanted;

    // The server refused this build's protocol: squad syncing is off until there
    // is an update.
    public event Action? Rejected;

    public SquadSync(
        SquadSettings settings,
        ISquadChannel channel,
        SquadViewIndex index,
        Func<string, bool> sendEngineCommand,
        Func<string, LocalClip?> readClip,
        Func<long>? now = null,
        Action<Action>? post = null)
    {
        _settings = settings;
        _channel = channel;
        Index = index;
        _sendEngineCommand = sendEngineCommand;
        _readClip = readClip;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _post = post ?? (a => a());

        // The channel calls in from its own threads; everything here comes back
        // through _post, so handling a message needs no locking.
        _channel.Received += m => _post(() => Handle(m));
        _onConnected = c => _post(() => OnConnected(c));
        _channel.ConnectedChanged += _onConnected;
        _channel.Rejected += () => _post(() => Rejected?.Invoke());
    }

    public void Start()
    {
        _channel.Start();
    }

    // The squadmates who are in the game I am playing right now. Empty when I am
    // in no group or when none of them are here.
    public IReadOnlyList<SquadMemberState> PlayingWithMe()
    {
        string me = _settings.MemberId;
        SquadGroup? group = Groups.FirstOrDefault(g => g.Members.Contains(me));
        if (group == null)
        {
            return [];
        }

        return group.Members
            .Where(m => m != me && _members.ContainsKey(m))
            .Select(m => _members[m])
            .ToList();
    }

    // Turn squadmates away without leaving the squad. Undone the same way, by
    // switching it back on.
    private readonly HashSet<string> _unlinked = [];

    public void Unlink(string member, bool undo = false)
    {
        if (undo)
        {
            _unlinked.Remove(member);
        }
        else
        {
            _unlinked.Add(member);
        }

        // Told to the server, and kept here as well so the list can be sent again
        // whenever the link comes back.
        _channel.Send(new JsonObject { ["t"] = "unlink", ["member"] = member, ["undo"] = undo });

        RaiseChanged();
    }

    public bool IsUnlinked(string member) => _unlinked.Contains(member);

    public void UpdateInfo(SquadInfo info)
    {
        Info = info;
        RaiseChanged();
    }

    // Ask the server for a member's view of a moment.
    public void Want(string moment, string member)
    {
        _channel.Send(new JsonObject { ["t"] = "want", ["moment"] = moment, ["member"] = member });
    }

    // The window started a recording. A game window is what makes it squad
    // content; the desktop is not the squad's business.
    public void OnRecordingStarted(string label)
    {
        _game = label == "Desktop" ? null : label;
        _matchStart = null;
        SendPresence();
        UpdateDiscord();
    }

    public void OnRecordingStopped()
    {
        _game = null;
        _matchStart = null;
        SendPresence();
        UpdateDiscord();
    }

    // The engine's own description of a moment, just before it reports the time.
    // Keep the last one; the time that follows is paired with it.
    public void OnMomentDetected(string type, string game, string text)
    {
        _lastDetected = (type, game, text);
    }

    public void OnMomentTime(string type, long unixMs)
    {
        // A description is used once, whether or not it pairs up.
        (string Type, string Game, string Text)? detected = _lastDetected;
        _lastDetected = null;
        if (detected == null || detected.Value.Type != type)
        {
            return;
        }

        // The start of a match is part of our presence.
        if (type == "match_start")
        {
            _matchStart = Clock.ToServer(unixMs);
            SendPresence();
        }

        if (!SquadPlan.ShouldShare(type, _settings.ShareMoments) || !_channel.Connected || !Clock.Synced)
        {
            return;
        }

        string refId = "r" + (++_refs);
        _sent[refId] = (type, detected.Value.Game, unixMs, detected.Value.Text);

        // Server clock, not local: on a squadmate's end it means the same instant
        // whatever either machine's clock says.
        _channel.Send(new JsonObject
        {
            ["t"] = "moment",
            ["ref"] = refId,
            ["type"] = type,
            ["at"] = Clock.ToServer(unixMs),
            ["game"] = detected.Value.Game,
            ["text"] = detected.Value.Text,
        });
    }

    // The engine saved a clip. Clips made for a squad save are handled by
    // OnSquadViewSaved; any other may be the clip of one of our own moments.
    public void OnClipSaved(string path)
    {
        LocalClip? clip = _readClip(path);
        if (clip == null || clip.Trigger == "squad")
        {
            return;
        }

        _recentClips.Add(clip);
        _recentClips.RemoveAll(c => c.UtcStartMs + (long)(c.Seconds * 1000) < _now() - 180_000);

        foreach (var (moment, own) in _own)
        {
            if (own.Done || SquadPlan.OwnClipFor([clip], own.LocalMs) == null)
            {
                continue;
            }

            own.Done = true;
            AddView(moment, own.Type, own.Game, Clock.ToServer(own.LocalMs), clip);
        }
    }

    // A clip the engine saved for a squad save order: stored as a view of the
    // moment it was made for.
    public void OnSquadViewSaved(string moment, string path)
    {
        LocalClip? clip = _readClip(path);
        if (clip == null)
        {
            return;
        }

        (string Type, string Game, long At, string By) info;
        if (_theirs.TryGetValue(moment, out info))
        {
            AddView(moment, info.Type, info.Game, info.At, clip);
        }
        else if (_own.TryGetValue(moment, out OwnMoment? own))
        {
            // One of our own moments whose clip was saved on request.
            AddView(moment, own.Type, own.Game, Clock.ToServer(own.LocalMs), clip);
        }
    }

    // Called about once a second. Pings, and saves own moments that have waited
    // long enough for a clip that is not coming.
    public void Tick()
    {
        long now = _now();

        // At first and often, then settled.
        if (_channel.Connected && now >= _nextPing)
        {
            _pings[now] = now;
            _channel.Send(new JsonObject { ["t"] = "ping", ["c"] = now });
            _pingsSent++;
            // Fixed offsets from connect time, not now + delay: an overdue tick
            // being late must not shift the rest of the schedule along.
            _nextPing = _pingsSent < PingSchedule.Length
                ? _connectedAt + PingSchedule[_pingsSent]
                : now + PingEvery;
        }

        // An own moment no clip came back for: ask the engine to save it.
        foreach (var (moment, own) in _own)
        {
            if (own.Done || now < own.Deadline)
            {
                continue;
            }

            own.Done = true;

            (long before, long after) = SquadPlan.SaveWindow(own.LocalMs, BeforeSeconds, AfterSeconds);

            // The game whose moment this is, not the active one: we could have
            // moved on.
            _sendEngineCommand($"squad-save {moment} {before} {after} {own.Game}");
        }

        foreach (string id in _own.Where(o => o.Value.Done && now - o.Value.LocalMs > 300_000).Select(o => o.Key).ToList())
        {
            _own.Remove(id);
        }
    }

    public void Dispose()
    {
        // Clear the squad presence before going.
        _sendEngineCommand("squad-presence 0");
        _channel.ConnectedChanged -= _onConnected; // the socket closing must not bring the presence back
        _channel.Dispose();
    }

    // ── Server → client ─────────────────────────────────────────────────────

    internal void Handle(JsonObject m)
    {
        switch (m["t"]?.GetValue<string>())
        {
            case "welcome":
                Info = SquadInfo.From(m["squad"]);
                _members.Clear();
                foreach (SquadMemberInfo member in Info.Members)
                {
                    _members[member.Id] = new SquadMemberState(member.Id, member.Name, member.Owner, member.Online, "");
                }
                foreach (JsonNode? p in m["presences"]?.AsArray() ?? [])
                {
                    SetPresence(p?["member"]?.GetValue<string>(), true, p?["game"]?.GetValue<string>() ?? "");
                }
                Groups = ReadGroups(m["groups"]);
                if (Info.Name.Length > 0)
                {
                    _settings.SquadName = Info.Name;
                }
                RaiseChanged();
                break;

            case "pong":
            {
                long? c = m["c"]?.GetValue<long>();
                if (c != null && _pings.Remove(c.Value))
                {
                    Clock.AddSample(c.Value, _now(), m["s"]?.GetValue<long>() ?? 0);
                    // A pong that never comes back must not be kept for ever.
                    foreach (long k in _pings.Keys.Where(k => k < _now() - 60_000).ToList())
                    {
                        _pings.Remove(k);
                    }
                }
                break;
            }

            case "presence":
                SetPresence(m["member"]?.GetValue<string>(), m["online"]?.GetValue<bool>() ?? false, m["game"]?.GetValue<string>() ?? "");
                Groups = ReadGroups(m["groups"]);
                RaiseChanged();
                break;

            case "joined":
            {
                string? id = m["member"]?.GetValue<string>();
                if (id == null)
                {
                    break;
                }
                string name = m["name"]?.GetValue<string>() ?? "";
                _members[id] = new SquadMemberState(id, name, false, false, "");
                Activity?.Invoke($"{name} joined your squad");
                MembersChanged?.Invoke($"{name} joined your squad");
                RaiseChanged();
                break;
            }

            case "member":
            {
                // A rename: only the name of a known member changes.
                string? id = m["member"]?.GetValue<string>();
                if (id != null && _members.TryGetValue(id, out SquadMemberState? existing))
                {
                    _members[id] = existing with { Name = m["name"]?.GetValue<string>() ?? existing.Name };
                    RaiseChanged();
                }
                break;
            }

            case "left":
            {
                string? id = m["member"]?.GetValue<string>();
                if (id == null || !_members.Remove(id, out SquadMemberState? gone))
                {
                    break;
                }
                string? owner = m["owner"]?.GetValue<string>();
                if (owner != null && _members.TryGetValue(owner, out SquadMemberState? newOwner))
                {
                    _members[owner] = newOwner with { Owner = true };
                }
                Activity?.Invoke($"{gone.Name} left your squad");
                MembersChanged?.Invoke($"{gone.Name} left your squad");
                RaiseChanged();
                break;
            }

            case "moment-ok":
                OnMomentAccepted(m);
                break;

            case "moment":
                OnSquadmateMoment(m);
                break;

            case "upload-request":
            {
                string? moment = m["moment"]?.GetValue<string>();
                if (moment == null)
                {
                    break;
                }
                // Only a view we hold, not yet uploaded, and only when uploads on
                // request are allowed.
                LocalView? seen = Index.Find(moment);
                if (seen == null || seen.Uploaded || !SquadPlan.UploadsOnRequest(_settings.Uploads))
                {
                    break;
                }
                UploadWanted?.Invoke(seen);
                break;
            }

            // The squad's library changed. Nothing to record here; the window
            // reads it again.
            case "removed":
            case "view":
            case "star":
            case "uploaded":
            {
                LibraryChanged?.Invoke();
                break;
            }
        }
    }

    private void OnMomentAccepted(JsonObject m)
    {
        string refId = m["ref"]?.GetValue<string>() ?? "";
        string? id = m["id"]?.GetValue<string>();
        if (id == null || !_sent.Remove(refId, out var sent) || !IsCommandWord(id))
        {
            return;
        }

        long deadline = sent.At + AfterSeconds * 1000L + OwnClipGrace;
        var own = new OwnMoment(sent.Type, sent.Game, sent.At, deadline);
        _own[id] = own;

        // Who else is saving it, said plainly.
        List<string> linked = m["linked"]?.AsArray().Select(n => n?.GetValue<string>()).OfType<string>().ToList() ?? [];
        if (linked.Count > 0)
        {
            string names = string.Join(", ", linked.Select(l => _members.TryGetValue(l, out SquadMemberState? s) ? s.Name : "a squadmate"));
            Activity?.Invoke($"Your {EventLabel(sent.Type)} is being saved by {names} too");
        }

        // The clip may already have arrived before the server answered.
        LocalClip? already = _recentClips.Select(c => SquadPlan.OwnClipFor([c], own.LocalMs) != null ? c : null).OfType<LocalClip>().OrderBy(c => c.Seconds).FirstOrDefault();
        if (already != null)
        {
            own.Done = true;
            AddView(id, own.Type, own.Game, Clock.ToServer(own.LocalMs), already);
        }
    }

    private void OnSquadmateMoment(JsonObject m)
    {
        string? id = m["id"]?.GetValue<string>();
        string game = m["game"]?.GetValue<string>() ?? "";
        long at = m["at"]?.GetValue<long>() ?? 0;
        string type = m["type"]?.GetValue<string>() ?? "";
        string by = m["byName"]?.GetValue<string>() ?? "A squadmate";
        if (id == null || at == 0 || !IsCommandWord(id))
        {
            return;
        }

        // Only what is being played right now.
        if (_game == null || !string.Equals(_game, game, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Remembered so the clip that turns up later can be stored against the
        // moment it belongs to. Bounded.
        _theirs[id] = (type, game, at, by);
        if (_theirs.Count > 500)
        {
            _theirs.RemoveAt(0);
        }

        // The same window we save around our own moments.
        (long before, long after) = SquadPlan.SaveWindow(Clock.ToLocal(at), BeforeSeconds, AfterSeconds);

        // The game that is being played.
        if (_sendEngineCommand($"squad-save {id} {before} {after} {_game}"))
        {
            Activity?.Invoke($"Saving your view of {by}'s {EventLabel(type)}");
        }
    }

    // Store a clip as our view of a moment and tell the squad about it.
    private void AddView(string moment, string type, string game, long momentAt, LocalClip clip)
    {
        var view = new LocalView
        {
            Moment = moment,
            Path = clip.Path,
            Type = type,
            Game = game,
            MomentAt = momentAt,
            UtcStartMs = Clock.ToServer(clip.UtcStartMs),
            Seconds = clip.Seconds,
        };
        Index.Add(view);

        _channel.Send(new JsonObject
        {
            ["t"] = "view",
            ["moment"] = moment,
            ["utc_start"] = view.UtcStartMs,
            ["seconds"] = view.Seconds,
        });

        LibraryChanged?.Invoke();

        // Uploaded right away when the upload setting says so for this kind of
        // moment or clip.
        if (SquadPlan.UploadsByItself(_settings.Uploads, type, clip.Favorite))
        {
            UploadWanted?.Invoke(view);
        }
    }

    // ── State ───────────────────────────────────────────────────────────────

    private void OnConnected(bool connected)
    {
        if (connected)
        {
            _connectedAt = _now();
            _pingsSent = 0;
            _nextPing = _connectedAt;
            _channel.Send(new JsonObject { ["t"] = "hello", ["app"] = typeof(SquadSync).Assembly.GetName().Version?.ToString(3) ?? "" });
            foreach (string member in _unlinked)
            {
                _channel.Send(new JsonObject { ["t"] = "unlink", ["member"] = member, ["undo"] = false });
            }
            SendPresence();
            Tick();
        }
        else
        {
            foreach (string id in _members.Keys.ToList())
            {
                _members[id] = _members[id] with { Online = false, Game = "" };
            }
            Groups = [];
        }
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        UpdateDiscord();
        Changed?.Invoke();
    }

    // Tell the engine where we are in the squad, for the Rich Presence line:
    // how many of us play together, the squad's size and id, and the invite
    // address when asked for. Cleared when not playing and not inviting.
    private string _discord = "";
    public void UpdateDiscord()
    {
        int playing = _game == null ? 0 : PlayingWithMe().Count + 1;
        string line;
        if (playing == 0 && !_settings.JoinOnDiscord)
        {
            line = "squad-presence 0";
        }
        else
        {
            // The invite address only when asked and only with a real server to
            // point at; an unreachable address would be a broken Join button.
            string invite = _settings.JoinOnDiscord && Server.StartsWith("https://", StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(Info?.Invite) && IsCommandWord(Info!.Invite!)
                ? " " + Server + "/s/" + Info!.Invite
                : "";
            line = $"squad-presence {Math.Max(playing, 1)} {Math.Max(_members.Count, 1)} s{_settings.SquadId}{invite}";
        }

        if (line == _discord)
        {
            return;
        }
        if (_sendEngineCommand(line))
        {
            _discord = line;
        }
    }

    // The engine subprocess restarted, forgetting the last presence command:
    // re-send the current state regardless of whether it changed since.
    public void EngineRestarted()
    {
        _discord = "";
        UpdateDiscord();
    }

    private void SendPresence()
    {
        if (!_channel.Connected)
        {
            return;
        }

        var message = new JsonObject { ["t"] = "presence", ["game"] = _game ?? "" };
        if (_matchStart is { } at)
        {
            message["match"] = at;
        }
        _channel.Send(message);
    }

    private void SetPresence(string? member, bool online, string game)
    {
        if (member == null || !_members.TryGetValue(member, out SquadMemberState? existing))
        {
            return;
        }
        _members[member] = existing with { Online = online, Game = online ? game : "" };
    }

    private static IReadOnlyList<SquadGroup> ReadGroups(JsonNode? groups)
    {
        return (groups?.AsArray() ?? []).Select(g => new SquadGroup(
            g?["game"]?.GetValue<string>() ?? "",
            g?["members"]?.AsArray().Select(x => x?.GetValue<string>()).OfType<string>().ToList() ?? []
        )).ToList();
    }

    // Engine commands are words split on spaces and lines; a value from the
    // server that goes into one must be a single word.
    private static bool IsCommandWord(string s) =>
        s.Length > 0 && !s.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));

    internal static string EventLabel(string type) => type switch
    {
        "match_end" => "match result",
        "match_start" => "match start",
        "highlight" => "highlight",
        _ => type,
    };

    // A moment we posted and are waiting to see clipped.
    private sealed class OwnMoment(string type, string game, long localMs, long deadline)
    {
        public string Type { get; } = type;
        public string Game { get; } = game;
        public long LocalMs { get; } = localMs;
        public long Deadline { get; } = deadline;
        public bool Done { get; set; }
    }
}
