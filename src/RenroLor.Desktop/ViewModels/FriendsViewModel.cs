using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Cloud;
using RenroLor.Desktop.Services.Squad;

namespace RenroLor.Desktop.ViewModels;

/// <summary>Friend codes, the friends list, and asking someone to be friends. Server-kept: each
/// person has one short friend code, asking for someone's code sends a request, accepting makes it
/// two-way. The list refreshes on a heartbeat; seeing who came online raises an alert.</summary>
public sealed class FriendsViewModel : ObservableObject {
    readonly MainViewModel _main;
    readonly DesktopSettings _desktop;
    readonly DispatcherTimer _timer;
    readonly static TimeSpan Heartbeat = TimeSpan.FromSeconds(60);
    bool _busy;
    string? _message;
    bool _messageIsError;
    bool _loaded;
    /// <summary>Everyone's state as we last saw it; the announcements are the difference.</summary>
    Dictionary<string, FriendSeen>? _seen;
    HashSet<string>? _sentBefore;

    internal FriendsViewModel(MainViewModel main, DesktopSettings desktop) {
        _main = main;
        _desktop = desktop;
        // Re-evaluated whenever AddInput or IsBusy changes, which keeps Add disabled during any
        // non-quiet call.
        AddCommand = new RelayCommand(() => { _ = AddAsync(); }, () => !IsBusy && AddInput.Trim().Length > 0);
        RefreshCommand = new RelayCommand(() => { _ = RefreshAsync(); });
        CopyCodeCommand = new RelayCommand(() => _ = _main.Cloud.CopyAsync(FriendCode, "Friend code copied"));
        CopyUsernameCommand = new RelayCommand(() => _ = _main.Cloud.CopyAsync(MyHandleText, "Username copied"), () => MyHandleText.Length > 0);
        GoToCloudCommand = new RelayCommand(() => _main.GoToCommand.Execute(Page.Cloud));

        main.Cloud.AccountChanged += OnAccountChanged;
        // Turning the friend alerts off must clear the badge even before the next heartbeat lands.
        main.Notifications.KindChanged += kind => { if (kind is NoticeKind.Friends) Raise(nameof(FriendNotices)); };

        // When not live, no timer is created, so nothing polls the server.
        if (!main.IsLive) return;          // screenshots / tests don't touch the network
        _timer = new DispatcherTimer { Interval = Heartbeat };
        _timer.Tick += (_, _) => _ = TickAsync();
        _timer.Start();
        // Fires once right away; otherwise the first presence post and fetch would wait a full
        // heartbeat.
        _ = TickAsync();
    }

    /// <summary>The sign-in box - the friends page is useless without an account.</summary>
    public InviteViewModel Inviting => _main.Invite;
    public bool SignedIn => _main.Cloud.SignedIn;
    public bool NotSignedIn => !SignedIn;

    public RelayCommand AddCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand CopyCodeCommand { get; }
    public RelayCommand CopyUsernameCommand { get; }
    public RelayCommand GoToCloudCommand { get; }

    public ObservableCollection<FriendRow> Friends { get; } = new();
    public ObservableCollection<FriendRow> Received { get; } = new();
    public ObservableCollection<FriendRow> Sent { get; } = new();

    /// <summary>
    /// Null becomes "", so AddInput.Trim() in the command's CanExecute never sees null.
    /// </summary>
    public string AddInput { get => _addInput; set { if (Set(ref _addInput, value ?? "")) AddCommand.NotifyCanExecuteChanged(); } }
    string _addInput = "";

    /// <summary>Your own short code, for someone to type in. Empty until signed in.</summary>
    public string FriendCode { get => _friendCode; private set { if (Set(ref _friendCode, value)) Raise(nameof(HasFriendCode)); } }
    string _friendCode = "";
    public bool HasFriendCode => _friendCode.Length > 0;

    /// <summary>The account's chosen username (no "@"), shown as "@handle". Empty until they pick one.</summary>
    public string MyHandleText {
        get { var h = _main.Cloud.Account?.Handle; return h is { Length: > 0 } ? "@" + h : ""; }
    }

    public bool HasMyHandle => MyHandleText.Length > 0;

    /// <summary>What to tell the friend you searched for - or that you have no username to be found
    /// by yet, so the empty box has someone to blame and a way out.</summary>
    public string MyHandleCaption =>
        HasMyHandle
            ? "Friends see you by this name, the same one on your cloud profile and clips. Change it on the Cloud page."
            : "Pick a username on the Cloud page so friends can find you by name.";

    // ── What you tell your crew. ───────────────────────────────
    /// <summary>Friend requests arriving and yours being accepted - the Friends tab and a tray ping.</summary>
    public bool FriendNotices { get => _main.Notifications.IsKindOn(NoticeKind.Friends); set { _main.Notifications.SetKind(NoticeKind.Friends, value); Raise(); } }

    /// <summary>Your crew's squad code travels with your name - friends see it, and Join squad goes
    /// straight in. Turning it off pulls the code at once and clears whatever friends already saw.</summary>
    public bool ShareSquad {
        get => _desktop.ShareSquadWithFriends;
        set {
            // An unchanged value skips the save and the presence post.
            if (_desktop.ShareSquadWithFriends == value) return;
            _desktop.ShareSquadWithFriends = value;
            _main.SaveDesktopSettingsSoon();
            Raise();
            // Does nothing while signed out; the setting itself is still saved.
            _ = SendPresenceAsync();   // one tick puts it - or takes it off - at once
        }
    }

    public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) AddCommand.NotifyCanExecuteChanged(); } }
    public string? Message { get => _message; private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); } }
    public bool HasMessage => _message is not null;

    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    public int OnlineCount => Friends.Count(f => f.Online);
    public string FriendsCaption => Friends.Count == 0 ? "" : $"{Friends.Count} friends · {OnlineCount} online";
    public bool HasFriends => Friends.Count > 0;
    public bool HasNoFriends => Friends.Count == 0;
    public bool HasReceived => Received.Count > 0;
    public bool HasSent => Sent.Count > 0;

    // ── Plumbing ────────────────────────────────────────────────

    string Game { get {
        var label = _main.RecordingLabel;
        // A "Desktop" label counts as not playing, so an empty game is posted.
        return label is null or "Desktop" ? "" : label;   // no "live" recording ⇒ nothing to show
    } }

    /// <summary>The squad code NOW - null unless sharing is on and the player is in a squad. This is
    /// read live rather than stored, so leaving the squad stops advertising it on the next ping
    /// instead of dangling until something else happens.</summary>
    string? Invite => ShareSquad && _main.Squad.InSquad && _main.Squad.InviteCode.Length > 0 ? _main.Squad.InviteCode : null;

    /// <summary>Fills the page with made-up people for the screenshot harness - no account, no
    /// network, exactly the rows a real signed-in player would see.</summary>
    internal void ShowSample(string code, IEnumerable<FriendRow> friends, IEnumerable<FriendRow> received) {
        FriendCode = code;
        Friends.Clear(); foreach (var f in friends) Friends.Add(f);
        Received.Clear(); foreach (var f in received) Received.Add(f);
        // ObservableCollection changes do not raise the derived counts and flags, so they are
        // raised here by hand.
        RaiseLists();
    }

    /// <summary>
    /// Durations are turned into start times counted back from now. For example, onlineFor of 5
    /// minutes shows "Online · 5 min".
    /// </summary>
    internal FriendRow SampleFriend(string account, string name, string handle, bool online, string game, string invite,
        TimeSpan? onlineFor = null, TimeSpan? playingFor = null) =>
        new(account, name, handle, online, game, invite, FriendState.Friends, this,
            onlineFor is null ? null : DateTimeOffset.UtcNow - onlineFor.Value,
            playingFor is null ? null : DateTimeOffset.UtcNow - playingFor.Value);

    internal FriendRow SampleRequest(string account, string name, string handle) =>
        new(account, name, handle, false, "", null, FriendState.Received, this);

    void OnAccountChanged() {
        Raise(nameof(SignedIn)); Raise(nameof(NotSignedIn));
        Raise(nameof(MyHandleText)); Raise(nameof(HasMyHandle)); Raise(nameof(MyHandleCaption));
        CopyUsernameCommand.NotifyCanExecuteChanged();
        // Whose list is this now? A fresh sign-in fetches; signing out clears at once rather than
        // leaving the previous account's friends on screen.
        if (!SignedIn) { _loaded = false; _seen = null; _sentBefore = null; Friends.Clear(); Received.Clear(); Sent.Clear(); FriendCode = ""; RaiseLists(); return; }
        // A sign-in kicks off the first fetch - without it nothing lands until the next tick.
        if (!_loaded && _main.IsLive) _ = TickAsync();
    }

    async Task TickAsync() {
        if (!SignedIn) return;
        await SendPresenceAsync();
        await RefreshAsync(quiet: true);
    }

    async Task SendPresenceAsync() {
        var api = _main.Cloud.Api;
        if (api is null || !SignedIn) return;
        var body = new JsonObject { ["game"] = Game };
        if (Invite is { } invite) body["invite"] = invite;
        try {
            await api.CallAsync(HttpMethod.Post, $"/v1/accounts/{_desktop.Cloud.AccountId}/presence", _main.Cloud.Token, body);
        } catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>Called on shutdown - so your friends see you go now, not a minute later.</summary>
    internal async Task SignOffAsync() {
        var api = _main.Cloud.Api;
        if (api is null || !SignedIn) return;
        try { await api.CallAsync(HttpMethod.Delete, $"/v1/accounts/{_desktop.Cloud.AccountId}/presence", _main.Cloud.Token); }
        catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException) { }
    }

    Task RefreshAsync() => RefreshAsync(quiet: false);

    /// <summary>A quiet fetch - the heartbeat's, which is constant - never shows the busy spinner
    /// and leaves the message alone.</summary>
    async Task RefreshAsync(bool quiet) {
        if (_main.Cloud.Api is null || !SignedIn) return;
        await CallAsync(HttpMethod.Get, "", null, quiet);
    }

    async Task AddAsync() {
        var input = AddInput.Trim();
        // Eight characters of letters and digits is how we give friend codes away - so a type-in that
        // looks like one is a code, and anything else is a username. A username holds letters, digits
        // and underscores only (3-20), so an "@"-prefixed or 3-7-character entry is never a code.
        var bare = input.Replace("-", "").Replace(" ", "");
        // The original input, dashes and spaces included, is what gets sent as the code.
        // "ABCD-1234" strips to 8 letters and digits and goes as a code. An 8-character username
        // with no underscore also matches, so it is looked up by name only when typed with "@".
        var body = bare.Length == 8 && !input.StartsWith('@') && bare.All(char.IsLetterOrDigit)
            ? new JsonObject { ["code"] = input }
            : new JsonObject { ["handle"] = input };
        if (await CallAsync(HttpMethod.Post, "", body)) {
            AddInput = "";
            // Apply has already run on the reply here, so these counts are the fresh lists. With
            // both empty, no message is shown.
            Message = Sent.Count > 0 || Friends.Count > 0
                ? "Friend request sent. They'll see it on their Friends page."
                : null;
            MessageIsError = false;
        }
    }

    internal Task AcceptAsync(FriendRow row) => CallAsync(HttpMethod.Post, $"/{row.Account}/accept", null);
    internal Task RemoveAsync(FriendRow row) => CallAsync(HttpMethod.Delete, $"/{row.Account}", null);

    /// <summary>Join the squad a friend is in - for the player with no crew of their own to meet at.</summary>
    internal async Task JoinAsync(FriendRow row) {
        // JoinCommand already disables itself through CanJoin; this also covers direct calls.
        if (row.Invite is not { } invite) return;
        // A blank squad player name falls back to the account name.
        var name = _main.Squad.PlayerName.Trim().Length > 0 ? _main.Squad.PlayerName : _main.Cloud.AccountName;
        await _main.Squad.JoinFromFriendAsync(invite, name, row.DisplayName);
        // Where the connection happens - the friends page has nothing to say about it.
        _main.GoToCommand.Execute(Page.Squad);
    }
    /// <summary>
    /// Someone with no handle is copied by display name instead.
    /// </summary>
    internal Task CopyUsernameAsync(FriendRow row) => _main.Cloud.CopyAsync(row.HandleText.Length > 0 ? row.HandleText : row.Name, "Username copied");

    async Task<bool> CallAsync(HttpMethod method, string path, JsonObject? body, bool quiet = false) {
        var api = _main.Cloud.Api;
        if (api is null) return false;
        if (!quiet) IsBusy = true;
        try {
            // Every successful reply goes through Apply, so accept, remove and add refresh the
            // lists as a fetch does. A null reply leaves them untouched.
            Apply(await api.CallAsync(method, $"/v1/accounts/{_desktop.Cloud.AccountId}/friends{path}", _main.Cloud.Token, body));
            // POST replies keep the current message so AddAsync can set its own. Any other
            // successful call clears a leftover error.
            if (!quiet && method != HttpMethod.Post) Message = null;
            return true;
        } catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException) {
            // Quiet heartbeat failures show nothing and leave an earlier message in place; the
            // next tick retries.
            if (!quiet) { Message = ex.Message; MessageIsError = true; }
            return false;
        } finally { if (!quiet) IsBusy = false; }
    }

    void Apply(JsonNode? reply) {
        if (reply is null) return;
        _loaded = true;
        // A reply without "friendCode" keeps the code already shown rather than blanking it.
        FriendCode = reply["friendCode"]?.GetValue<string>() ?? FriendCode;
        // Order matters: Announce reads Friends straight after it is filled, and AnnounceRequests
        // compares the Sent accounts remembered from the previous reply against the new Friends
        // before replacing that memory.
        Fill(Friends, reply["friends"], FriendState.Friends);
        Announce();
        Fill(Received, reply["received"], FriendState.Received);
        Fill(Sent, reply["sent"], FriendState.Sent);
        AnnounceRequests();
        // Same reason: the counts and flags depend on the lists just refilled.
        RaiseLists();
    }

    // ── The requests you alert on, wherever the request came from ───
    void AnnounceRequests() {
        var n = _desktop.Notices;
        foreach (var who in FriendAlerts.NewRequests(n.AnnouncedRequests,
                     Received.Select(r => (r.Account, r.DisplayName))))
            _main.Notify(NoticeKind.FriendRequest, "Friend request", $"{who} wants to be friends", "friends",
                $"{who} sent you a friend request");

        // Stores the current pending accounts, so a request that drops off the list and later
        // comes back alerts again.
        var received = Received.Select(r => r.Account).ToList();   // remember, so it alerts once
        // SequenceEqual is order-sensitive and Received is sorted by online state and then name,
        // so a reorder of the same people also counts as a change and saves.
        if (!received.SequenceEqual(n.AnnouncedRequests)) { n.AnnouncedRequests = received; _main.SaveDesktopSettingsSoon(); }

        // Someone you asked said yes.
        if (_sentBefore is { } before)
            foreach (var who in FriendAlerts.Accepted(before, Friends.Select(f => (f.Account, f.DisplayName))))
                _main.Notify(NoticeKind.FriendRequest, "Request accepted", $"{who} is your friend now", "friends",
                    $"{who} accepted your friend request");
        // Overwritten only after the comparison above; on the first reply of a session it is null,
        // so nobody is reported as having accepted.
        _sentBefore = Sent.Select(r => r.Account).ToHashSet();
    }

    void Fill(ObservableCollection<FriendRow> list, JsonNode? rows, FriendState state) {
        // A missing key gives an empty array, which empties that list on screen.
        var array = rows?.AsArray() ?? [];
        var parsed = array.Select(n => new FriendRow(
            n?["account"]?.GetValue<string>() ?? "", n?["name"]?.GetValue<string>() ?? "", n?["handle"]?.GetValue<string>(),
            n?["online"]?.GetValue<bool>() ?? false, n?["game"]?.GetValue<string>() ?? "", n?["invite"]?.GetValue<string>(), state, this,
            Time(n?["onlineSince"]), Time(n?["gameSince"]))).ToList();
        // Friends who are on first - you came back to play, not to stare at an offline wall.
        var rows2 = parsed.OrderByDescending(f => f.Online)
                          .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                          .ToList();
        list.Clear();
        foreach (var row in rows2) list.Add(row);
    }

    /// <summary>The server sends epochs in milliseconds; missing or malformed just means no timer.</summary>
    static DateTimeOffset? Time(JsonNode? ms) =>
        ms is JsonValue v && v.TryGetValue<long>(out var value) && value > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(value)
            : null;

    void Announce() {
        // Keyed by the account id, which survives a handle change.
        var now = Friends.ToDictionary(f => f.Account, f => new FriendSeen(f.DisplayName, f.Online, f.Game));
        var before = _seen;
        _seen = now;
        // A null snapshot means a first fetch, or the first after a sign-out, so the people
        // already online are not announced.
        if (before is null) return;   // the first fetch of the session sets the baseline
        foreach (var msg in FriendAlerts.Changes(before, now))
            _main.Notify(NoticeKind.Friends, "Friends", msg, "friends", msg);
    }

    void RaiseLists() {
        Raise(nameof(OnlineCount)); Raise(nameof(FriendsCaption));
        Raise(nameof(HasFriends)); Raise(nameof(HasNoFriends));
        Raise(nameof(HasReceived)); Raise(nameof(HasSent));
    }
}

/// <summary>What we last saw of a friend: their display name, whether they're online and what they
/// play - the snapshot whose change between fetches is what the announcement is.</summary>
internal sealed record FriendSeen(string Name, bool Online, string Game);

/// <summary>The announcements for a changed friends list - pure, so the rules are testable without a
/// network, a clock or a window.</summary>
internal static class FriendAlerts {
    /// <summary>What to say about each person whose snapshot changed: someone coming online, or
    /// moving on to a different game (not going offline, and not renaming themselves). Names are the
    /// freshly-seen ones.</summary>
    public static IReadOnlyList<string> Changes(
        IReadOnlyDictionary<string, FriendSeen> before, IReadOnlyDictionary<string, FriendSeen> now) {
        var messages = new List<string>();
        // Only friends online now are considered, so going offline never produces a message.
        foreach (var (account, seen) in now) if (seen.Online) {
            before.TryGetValue(account, out var was);
            // A friend missing from the earlier snapshot counts as coming online, so a newly added
            // friend who is online gets announced.
            if (was?.Online != true) {
                messages.Add(seen.Game.Length > 0 ? $"{seen.Name} came online · playing {seen.Game}" : $"{seen.Name} came online");
            } else if (seen.Game.Length > 0 && !string.Equals(seen.Game, was.Game, StringComparison.OrdinalIgnoreCase)) {
                messages.Add($"{seen.Name} started playing {seen.Game}");
            }
        }
        return messages;
    }

    /// <summary>The people who've asked since the last look - one alert each while their request
    /// stays pending.</summary>
    public static IReadOnlyList<string> NewRequests(
        IEnumerable<string> announced, IEnumerable<(string Account, string Name)> received) {
        var told = announced.ToHashSet();
        // Rows with an empty account id are never announced. The names returned are display names,
        // which may be a handle.
        return received.Where(r => r.Account.Length > 0 && !told.Contains(r.Account))
                       .Select(r => r.Name).ToList();
    }

    /// <summary>The people in the friends list who were among the requests sent before - which is to
    /// say, the ones who just said yes. Uses the display name they have now.</summary>
    public static IReadOnlyList<string> Accepted(IReadOnlySet<string> sentBefore, IEnumerable<(string Account, string Name)> friends) =>
        friends.Where(f => sentBefore.Contains(f.Account)).Select(f => f.Name).ToList();

    /// <summary>A how-long-it's-been timer: "just now" while it's fresh, minutes and hours after.</summary>
    public static string Since(DateTimeOffset start, DateTimeOffset now) {
        var elapsed = now - start;
        if (elapsed < TimeSpan.FromMinutes(1)) return "just now";
        // For example, 59 min 59 s shows "59 min", and a negative elapsed time from clock skew
        // shows "just now".
        if (elapsed < TimeSpan.FromHours(1)) return $"{(int)elapsed.TotalMinutes} min";
        // For example, 90 minutes shows "1 h 30 min", while exactly 120 minutes shows "2 h".
        if ((int)elapsed.TotalHours is var h and > 0 && elapsed.Minutes is var m && m > 0)
            return $"{h} h {m} min";
        return $"{(int)elapsed.TotalHours} h";
    }
}

public sealed class FriendRow {
    internal FriendRow(string account, string name, string? handle, bool online, string game, string? invite, FriendState state, FriendsViewModel owner,
        DateTimeOffset? onlineSince = null, DateTimeOffset? gameSince = null) {
        OnlineSince = onlineSince;
        GameSince = gameSince;
        Account = account; Name = name; Handle = handle; Online = online; Game = game; Invite = invite; State = state;
        AcceptCommand = new RelayCommand(() => _ = owner.AcceptAsync(this));
        RemoveCommand = new RelayCommand(() => _ = owner.RemoveAsync(this));
        // Rows are immutable and rebuilt on every reply, so CanJoin never changes for a given row
        // and needs no re-notify.
        JoinCommand = new RelayCommand(() => _ = owner.JoinAsync(this), () => CanJoin);
        CopyUsernameCommand = new RelayCommand(() => _ = owner.CopyUsernameAsync(this));
    }

    public string Account { get; }
    public string Name { get; }
    /// <summary>The account's username (no "@") - null for someone who hasn't chosen one yet.</summary>
    public string? Handle { get; }
    public bool Online { get; }
    public string Game { get; }
    public string? Invite { get; }
    public FriendState State { get; }
    /// <summary>When they came online and when they started this game, so the row can show how long.
    /// Null when we don't know (offline / an old server).</summary>
    public DateTimeOffset? OnlineSince { get; }
    public DateTimeOffset? GameSince { get; }

    public RelayCommand AcceptCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand JoinCommand { get; }
    public RelayCommand CopyUsernameCommand { get; }

    public string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";
    /// <summary>The handle with its "@", or empty.</summary>
    public string HandleText => Handle is { Length: > 0 } h ? "@" + h : "";
    /// <summary>What to call them when there's only room for one name: their handle if they have one,
    /// their display name otherwise.</summary>
    public string DisplayName => HandleText is { Length: > 0 } hh ? hh : Name;
    /// <summary>Their display name as a second line under the handle - blank when it would just repeat it.</summary>
    public string SecondaryName => HandleText is { Length: > 0 } && !string.Equals(Name, Handle, StringComparison.OrdinalIgnoreCase) ? Name : "";
    public bool CanJoin => Online && Invite is not null;

    /// <summary>True when they're online and playing something - what the page titles a section "Playing".</summary>
    public bool IsPlaying => Online && Game.Length > 0;

    /// <summary>What "playing / online" looks like now - game + how long + squad, or how long online + squad.</summary>
    public string StatusText => State switch {
        FriendState.Received => "Wants to be friends",
        FriendState.Sent => "Request sent",
        _ when !Online => "Offline",
        _ when Game.Length > 0 => $"Playing {Game}{For(GameSince)}" + (Invite is not null ? " · in a squad" : ""),
        _ => "Online" + For(OnlineSince) + (Invite is not null ? " · in a squad" : ""),
    };

    static string For(DateTimeOffset? since) => since is { } t ? " · " + FriendAlerts.Since(t, DateTimeOffset.UtcNow) : "";
    public string RemoveText => State switch { FriendState.Received => "Decline", FriendState.Sent => "Cancel", _ => "Remove" };
}
