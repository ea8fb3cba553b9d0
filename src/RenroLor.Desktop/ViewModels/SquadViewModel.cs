/*
 * Runs the squad page: making, joining and leaving a squad, the member list, the shared library of
 * moments, and sending this PC's views up to it. Requests go through RunAsync, which shows the
 * busy state and turns service errors into a message. A successful create or join stores the squad
 * in settings, then Connect builds a SquadConnection and a SquadSync whose events rebuild the
 * member list, schedule a debounced library reload and queue uploads. Engine events are passed on
 * to the sync. Uploads run one at a time from a queue keyed by moment id, and large views are held
 * back while recording until recording stops. Watching and highlights gather up to four views,
 * downloading others' views into a cache that is pruned at startup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Squad;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// The Squad page: making or joining a squad, its members, and the shared library of moments
/// seen from each member's view.
/// </summary>
public sealed partial class SquadViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Cached downloads whose last-access time is older than this are deleted by CleanCache when
    /// the page starts live.
    /// </summary>
    static readonly TimeSpan KeepCache = TimeSpan.FromDays(7);
    /// <summary>
    /// Cap on the views GatherAsync returns for one moment, so the player and the highlight work
    /// from at most four.
    /// </summary>
    const int MaxTiles = 4;

    private readonly MainViewModel _main;
    private readonly DesktopSettings _desktop;
    private readonly DispatcherTimer _tick;
    private readonly DispatcherTimer _libraryTimer;

    /// <summary>
    /// Made together with _api in Connect and cleared together in DisposeSync; null means not
    /// connected, and most squad actions return early then.
    /// </summary>
    private SquadSync? _sync;
    /// <summary>
    /// When null, library loads, uploads and stars do nothing, and RunAsync makes a one-off
    /// SquadApi instead.
    /// </summary>
    private SquadApi? _api;

    private bool _busy;
    private string? _message;
    private bool _messageIsError;
    private string _playerName;
    private string _squadNameInput = "";
    private string _inviteInput = "";
    /// <summary>
    /// The sign-in token in readable form for requests; settings keep only the protected copy made
    /// by Online.Protect.
    /// </summary>
    private string _token = "";

    private string? _uploadStatus;
    private bool _uploadRunning;
    /// <summary>
    /// Views waiting to be sent, drained one at a time by RunUploadsAsync.
    /// </summary>
    private readonly Queue<LocalView> _uploads = new();
    /// <summary>
    /// Moment ids of every view queued, held or being sent, so the same moment is not queued twice
    /// until its attempt ends.
    /// </summary>
    private readonly HashSet<string> _queued = new();
    /// <summary>
    /// Views too large to send while recording; ReleaseHeldUploads moves them back to the queue
    /// once recording stops.
    /// </summary>
    private readonly List<LocalView> _held = new();

    /// <summary>
    /// Clip window in seconds, kept here so a SquadSync made later by Connect starts with the
    /// current values.
    /// </summary>
    private int _before = 10, _after = 5;
    /// <summary>
    /// Cursor for the next library page; null means no more pages, which also disables
    /// LoadMoreCommand.
    /// </summary>
    private long? _next;

    public bool HasMore => _next is not null;
    private bool _libraryLoading;
    private string? _libraryMessage;
    private bool _confirmLeave;
    private bool _makingHighlight;

    /// <summary>
    /// SaveShareMoments does nothing until this is set, so setting the toggles from saved settings
    /// in the constructor does not write those settings back.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<SquadMemberRow> Members { get; } = [];
    public ObservableCollection<SquadMomentRow> Moments { get; } = [];
    public ObservableCollection<EventToggle> ShareMoments { get; } = [];

    internal SquadViewModel(MainViewModel main, DesktopSettings desktop)
    {
        _main = main;
        _desktop = desktop;
        // With no saved name the operating-system user name is offered as the starting name.
        _playerName = Settings.PlayerName.Length > 0 ? Settings.PlayerName : Environment.UserName;
        // Outside live mode the index is given no file path.
        Index = new SquadViewIndex(main.IsLive ? Path.Combine(AppPaths.DataDir, "squad", "views.json") : null);

        // Commands that send requests are disabled while IsBusy; its setter re-checks them
        // whenever it changes.
        CreateCommand = new RelayCommand(() => _ = CreateAsync(), () => !IsBusy);
        JoinCommand = new RelayCommand(() => _ = JoinAsync(), () => !IsBusy);
        CopyInviteCommand = new RelayCommand(() => _ = CopyAsync(InviteCode, "Invite code copied. Squadmates paste it on their Squad page."));
        CopyInviteLinkCommand = new RelayCommand(() => _ = CopyAsync(InviteLink, "Invite link copied. Opening it on a PC with RenroLor joins the squad."));
        NewInviteCommand = new RelayCommand(() => _ = NewInviteAsync(), () => !IsBusy && IsOwner);
        // Only shows the confirmation; the leave request is sent by ConfirmLeaveCommand.
        LeaveCommand = new RelayCommand(() => ConfirmLeave = true);
        CancelLeaveCommand = new RelayCommand(() => ConfirmLeave = false);
        ConfirmLeaveCommand = new RelayCommand(() => _ = LeaveAsync(), () => !IsBusy);
        RenameCommand = new RelayCommand(() => _ = RenameAsync(), () => !IsBusy);
        RefreshLibraryCommand = new RelayCommand(() => _ = LoadLibraryAsync(more: false));
        LoadMoreCommand = new RelayCommand(() => _ = LoadLibraryAsync(more: true), () => HasMore);

        // The six moment kinds a member can choose to share; each toggle calls SaveShareMoments as
        // its callback.
        foreach (var kind in new[] { "kill", "assist", "revive", "death", "highlight", "match_end" })
            ShareMoments.Add(new EventToggle(kind, EventKinds.Label(kind), SaveShareMoments));
        // Each toggle starts on when its kind is among the saved share list.
        foreach (var toggle in ShareMoments) toggle.IsOn = Settings.ShareMoments.Contains(toggle.Name);

        _loaded = true;

        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Drives SquadSync.Tick once a second; started in Connect and stopped in DisposeSync.
        _tick.Tick += (_, _) => _sync?.Tick();
        _libraryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // One-shot timer: each tick stops it before reloading, so a reload runs 1.5 s after the
        // last RefreshLibrarySoon call.
        _libraryTimer.Tick += (_, _) => { _libraryTimer.Stop(); _ = LoadLibraryAsync(more: false); };

        // Outside live mode the cache is not pruned and no connection is made.
        if (!main.IsLive) return;
        // Cache pruning touches the disk, so it runs on a pool thread instead of the UI thread.
        Task.Run(CleanCache);
        if (Settings.InSquad) Connect();
    }

    internal SquadSettings Settings => _desktop.Squad;
    internal SquadViewIndex Index { get; }

    internal static string CacheDir => Path.Combine(AppPaths.DataDir, "squad", "cache");

    public RelayCommand CreateCommand { get; }
    public RelayCommand JoinCommand { get; }
    public RelayCommand CopyInviteCommand { get; }
    public RelayCommand CopyInviteLinkCommand { get; }
    public RelayCommand NewInviteCommand { get; }
    public RelayCommand LeaveCommand { get; }
    public RelayCommand CancelLeaveCommand { get; }
    public RelayCommand ConfirmLeaveCommand { get; }
    public RelayCommand RenameCommand { get; }
    public RelayCommand RefreshLibraryCommand { get; }
    public RelayCommand LoadMoreCommand { get; }

    public bool InSquad => Settings.InSquad;
    public bool NotInSquad => !Settings.InSquad;
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Set returns false when the value is unchanged, and then no command is re-checked.
            if (!Set(ref _busy, value)) return;
            CreateCommand.NotifyCanExecuteChanged();
            JoinCommand.NotifyCanExecuteChanged();
            NewInviteCommand.NotifyCanExecuteChanged();
            ConfirmLeaveCommand.NotifyCanExecuteChanged();
            RenameCommand.NotifyCanExecuteChanged();
        }
    }

    public string? Message
    {
        get => _message;
        private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); }
    }
    public bool HasMessage => _message is not null;
    public bool MessageIsError
    {
        get => _messageIsError;
        private set => Set(ref _messageIsError, value);
    }

    public string PlayerName
    {
        get => _playerName;
        // Null becomes an empty string so the Trim calls in CheckName and the requests never see
        // null.
        set => Set(ref _playerName, value ?? "");
    }
    public string SquadNameInput
    {
        get => _squadNameInput;
        set => Set(ref _squadNameInput, value ?? "");
    }
    public string InviteInput
    {
        get => _inviteInput;
        set => Set(ref _inviteInput, value ?? "");
    }

    public string ServerAddress
    {
        get => _desktop.OnlineServer;
        set
        {
            // The address is compared trimmed, so adding spaces around the same address does not
            // save settings or raise changes.
            if (_desktop.OnlineServer == (value ?? "").Trim()) return;
            _desktop.OnlineServer = (value ?? "").Trim();
            _main.SaveDesktopSettingsSoon();
            Raise(nameof(ServerAddress));
            Raise(nameof(NeedsServer));
        }
    }
    /// <summary>
    /// Shown as the hint when no built-in server is configured.
    /// </summary>
    public string ServerHint => Online.BuiltInServer.Length > 0 ? Online.BuiltInServer : "https://renrolor.<you>.workers.dev";
    public bool NeedsServer => Online.ServerUrl(_desktop).Length == 0;

    public string SquadName => Settings.SquadName.Length > 0 ? Settings.SquadName : "Your squad";
    public string InviteCode => _sync?.Info?.Invite ?? "";
    public bool HasInvite => InviteCode.Length > 0;
    public string InviteLink => HasInvite ? Online.ServerUrl(_desktop) + "/s/" + InviteCode : "";
    /// <summary>
    /// True only when this PC's member id is in the sync's member list with the owner flag; false
    /// when not connected.
    /// </summary>
    public bool IsOwner => _sync?.Members.FirstOrDefault(m => m.Id == Settings.MemberId)?.Owner == true;
    public bool IsConnected => _sync?.Connected == true;
    public string ConnectionText => _sync is null ? "Not connected" : _sync.Connected ? "Connected" : "Connecting…";
    public string MembersCaption
    {
        get
        {
            var total = _sync?.Members.Count ?? 0;
            if (total == 0) return "";
            var online = _sync?.Members.Count(m => m.Online) ?? 0;
            // Three members with one online gives "3 members · 1 online"; one member gives "1
            // member · …".
            return $"{total} {(total == 1 ? "member" : "members")} · {online} online";
        }
    }
    public string TogetherTitle
    {
        get
        {
            var with = _sync?.PlayingWithMe() ?? Array.Empty<SquadMemberState>();
            if (with.Count == 0) return "Not playing together right now";
            // Two squadmates named A and B in game G give "Playing G with A and B", via Names.
            return "Playing " + _sync!.Game + " with " + Names(with.Select(m => m.Name).ToList());
        }
    }
    public string TogetherDetail => (_sync?.PlayingWithMe().Count ?? 0) > 0
        ? "Every moment you share is saved from their view too, and theirs from yours."
        : "Squadmates recording the same game, and starting the same match, are linked by themselves.";
    public bool IsTogether => (_sync?.PlayingWithMe().Count ?? 0) > 0;

    /// <summary>
    /// Empty when the squad info reports no storage limit, so the line is hidden.
    /// </summary>
    public string StorageText =>
        _sync?.Info is { } info && info.StorageLimit > 0
            ? $"{Format.Bytes(info.StorageUsed)} of {Format.Bytes(info.StorageLimit)} used by the shared library"
            : "";

    /// <summary>
    /// Radio-button trio: setters act only on true, since the group also sets the others false, and
    /// SetUploads raises all three.
    /// </summary>
    public bool UploadsHighlights { get => Settings.Uploads == "highlights"; set { if (value) SetUploads("highlights"); } }
    public bool UploadsAll { get => Settings.Uploads == "all"; set { if (value) SetUploads("all"); } }
    public bool UploadsOff { get => Settings.Uploads == "off"; set { if (value) SetUploads("off"); } }
    /// <summary>
    /// The default arm covers "highlights" and any other stored value.
    /// </summary>
    public string UploadsCaption => Settings.Uploads switch
    {
        "all" => "Every view of yours goes up to the shared library as it's saved.",
        "off" => "Your views stay on this PC. Squadmates can't ask for them.",
        _ => "Highlights, match results and starred clips go up by themselves. Others go up when a squadmate asks.",
    };

    public bool JoinOnDiscord
    {
        get => Settings.JoinOnDiscord;
        set
        {
            if (Settings.JoinOnDiscord == value) return;
            Settings.JoinOnDiscord = value;
            _main.SaveDesktopSettingsSoon();
            _sync?.UpdateDiscord();
            Raise(nameof(JoinOnDiscord));
        }
    }

    public string? UploadStatus
    {
        get => _uploadStatus;
        private set { if (Set(ref _uploadStatus, value)) Raise(nameof(IsUploading)); }
    }
    public bool IsUploading => _uploadStatus is not null;

    public string? LibraryMessage
    {
        get => _libraryMessage;
        private set { if (Set(ref _libraryMessage, value)) Raise(nameof(HasLibraryMessage)); }
    }
    public bool HasLibraryMessage => _libraryMessage is not null;
    public bool HasMoments => Moments.Count > 0;
    public string MomentCountText => PlayerRecords.Plural(Moments.Count, "moment");
    public bool HasNoMoments => Moments.Count == 0 && !_libraryLoading;

    public bool ConfirmLeave
    {
        get => _confirmLeave;
        private set { if (Set(ref _confirmLeave, value)) Raise(nameof(NotConfirmingLeave)); }
    }
    public bool NotConfirmingLeave => !_confirmLeave;
    /// <summary>
    /// When not connected the count falls back to 1, so the warning about deleting the squad is
    /// shown.
    /// </summary>
    public string LeaveWarning => (_sync?.Members.Count ?? 1) <= 1
        ? "You're the only one in it, so the squad and its shared library are deleted. Your views stay on this PC."
        : "Your views stay on this PC, but the ones you sent leave the shared library. You can join again with an invite.";

    public bool IsMakingHighlight
    {
        get => _makingHighlight;
        private set => Set(ref _makingHighlight, value);
    }

    /// <summary>The clip length, so a moment stored by the engine is found without a fixture.</summary>
    internal void SetClipWindow(int before, int after)
    {
        // Stored for any sync made later and copied onto the current one right away.
        _before = before;
        _after = after;
        if (_sync is null) return;
        _sync.BeforeSeconds = before;
        _sync.AfterSeconds = after;
    }

    internal void OnEngineEvent(EngineEvent e)
    {
        // Events that arrive while not connected are dropped.
        if (_sync is null) return;
        switch (e)
        {
            case EngineStarted:
                _sync.EngineRestarted();
                break;
            case RecordingStarted started:
                _sync.OnRecordingStarted(started.Label);
                break;
            case RecordingStopped:
                _sync.OnRecordingStopped();
                // A stopped recording lets the large views held back during it be sent.
                ReleaseHeldUploads();
                break;
            case MomentDetected m:
                _sync.OnMomentDetected(m.Type, m.Game, m.Text);
                break;
            case MomentTime t:
                _sync.OnMomentTime(t.Type, t.UnixMs);
                break;
            case ClipSaved clip:
                _sync.OnClipSaved(clip.Path);
                break;
            case SquadViewSaved view:
                _sync.OnSquadViewSaved(view.Moment, view.Path);
                break;
            case SquadViewSkipped skipped:
                // Skipped views are only logged; the sync is not told.
                _main.AddActivity(ActivityKind.Warning, "A squad view couldn't be saved: " + skipped.Reason);
                break;
        }
    }

    internal void OnEngineStopped()
    {
        // The engine stopping counts as the recording stopping, so held uploads are released here
        // too.
        _sync?.OnRecordingStopped();
        ReleaseHeldUploads();
    }

    /// <summary>Someone opened a squad invite link: fills it in for joining rather than
    /// joining at once.</summary>
    internal void PrefillInvite(string invite)
    {
        // Only fills in the invite; the user still checks the name and presses Join.
        if (InSquad) { Message = "You're already in a squad. Leave it first to join another."; MessageIsError = true; return; }
        InviteInput = invite;
        Message = "Check your name, then press Join.";
        MessageIsError = false;
    }

    /// <summary>Joining a friend's squad with the invite from their profile.</summary>
    internal async Task JoinFromFriendAsync(string invite, string name, string friend)
    {
        if (InSquad) { Message = "You're already in a squad. Leave it first to join another."; MessageIsError = true; return; }
        if (PlayerName.Trim().Length == 0)
            PlayerName = name.Trim().Length > 32 ? name.Trim()[..32] : name.Trim();
        InviteInput = invite;
        // JoinAsync reports failures through Message rather than throwing, so success is read from
        // InSquad afterwards.
        await JoinAsync();
        if (InSquad) _main.ShowToast("Joined " + friend + "'s squad");
    }

    private async Task CreateAsync()
    {
        if (!CheckName()) return;
        await RunAsync(async api =>
        {
            // The service answers with the sign-in token and the squad info that Joined stores.
            var (token, squad) = await api.CreateAsync(PlayerName.Trim(), Online.DeviceId(_desktop), SquadNameInput.Trim());
            Joined(token, squad);
            _main.AddActivity(ActivityKind.Info, "Made the squad " + squad.Name);
        });
    }

    private async Task JoinAsync()
    {
        if (!CheckName()) return;
        // An empty invite is refused before any request is made.
        if (InviteInput.Trim().Length == 0) { Fail("Paste the invite code or link a squadmate sent you."); return; }
        await RunAsync(async api =>
        {
            var (token, squad) = await api.JoinAsync(InviteInput.Trim(), PlayerName.Trim(), Online.DeviceId(_desktop));
            Joined(token, squad);
            _main.AddActivity(ActivityKind.Info, "Joined the squad " + squad.Name);
        });
    }

    private bool CheckName()
    {
        var name = PlayerName.Trim();
        // The trimmed name must have 1 to 32 characters.
        if (name.Length is > 0 and <= 32) return true;
        Fail("Pick a name of up to 32 characters, so squadmates know who you are.");
        return false;
    }

    private void Joined(string token, SquadInfo squad)
    {
        // Settings are filled and saved at once before connecting, so a restart reconnects to the
        // same squad.
        Settings.SquadId = squad.Id;
        Settings.SquadName = squad.Name;
        Settings.MemberId = squad.You;
        Settings.PlayerName = PlayerName.Trim();
        Settings.Token = Online.Protect(token);
        _main.SaveDesktopSettingsNow();
        // Both inputs are cleared in one statement after joining.
        InviteInput = SquadNameInput = "";
        Message = null;
        // The view index is emptied so views recorded for any earlier squad are not linked to this
        // one.
        Index.Clear();
        // The plain token is handed over directly; settings hold only the protected form.
        Connect(token);
        RaiseSquad();
    }

    private async Task LeaveAsync()
    {
        // The confirmation closes before the request, whatever its outcome.
        ConfirmLeave = false;
        // API, squad id and token are captured before the await, so the request targets the squad
        // being left.
        var api = _api;
        var squadId = Settings.SquadId;
        var token = _token;
        IsBusy = true;
        // If the service says we are already not a member, leaving continues locally; any other
        // service or network error stops here and keeps the local membership.
        try { if (api is not null) await api.LeaveAsync(squadId, token); }
        catch (SquadException e) when (!e.NotAMember) { Fail("Couldn't leave the squad: " + e.Message); return; }
        catch (SquadException) { /* Already gone from the squad: carry on leaving here. */ }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        { Fail("Couldn't reach the squad service: " + e.Message); return; }
        finally { IsBusy = false; }
        _main.AddActivity(ActivityKind.Info, "Left the squad " + SquadName);
        // Disconnect clears settings, index, queues, moments and members.
        Disconnect();
        Message = "You left the squad.";
        MessageIsError = false;
    }

    private async Task NewInviteAsync()
    {
        await RunAsync(async api =>
        {
            // The new invite is put into the sync's info, and RaiseSquad then shows the new code
            // and link.
            var refreshed = await api.RotateInviteAsync(Settings.SquadId, _token);
            _sync?.UpdateInfo(refreshed);
            _main.ShowToast("New invite code made. The old one no longer works.");
        });
    }

    private async Task RenameAsync()
    {
        // No request when the name fails CheckName or matches the saved one.
        if (!CheckName() || PlayerName.Trim() == Settings.PlayerName) return;
        await RunAsync(async api =>
        {
            await api.RenameAsync(Settings.SquadId, _token, PlayerName.Trim());
            Settings.PlayerName = PlayerName.Trim();
            _main.SaveDesktopSettingsSoon();
            _main.ShowToast("Name changed");
        });
    }

    /// <summary>Runs a request against the squad service, showing the busy state and any error.</summary>
    private async Task RunAsync(Func<SquadApi, Task> work)
    {
        // Without a server address no request is made and the user is asked to add one.
        var server = Online.ServerUrl(_desktop);
        if (server.Length == 0) { Fail("Add the address of RenroLor's online service first."); return; }
        IsBusy = true;
        Message = null;
        // Before connecting, as on create or join, there is no _api, so a one-off SquadApi for the
        // server is used.
        try { await work(_api ?? new SquadApi(server)); }
        catch (SquadException e)
        {
            // A not-a-member answer while in a squad means this PC was removed or the squad is
            // gone, so it disconnects instead of showing the raw error.
            if (e.NotAMember && InSquad) { OnRejected(); return; }
            Fail(e.Message);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        { Fail("Couldn't reach the squad service: " + e.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Error flag is set before the text, so the message appears already styled as an error.
    /// </summary>
    private void Fail(string text) { MessageIsError = true; Message = text; }

    // ------------------------------------------------------------------
    // Connection to the squad
    // ------------------------------------------------------------------

    private void Connect(string? token = null)
    {
        // Any earlier sync is torn down first, so only one sync and one tick timer ever run.
        DisposeSync();
        // On startup no token is passed, so the stored protected token is read back.
        token ??= Online.Unprotect(Settings.Token);
        var server = Online.ServerUrl(_desktop);
        // A token that can't be read or a missing server stops the connection with a message
        // saying which.
        if (string.IsNullOrEmpty(token) || server.Length == 0)
        {
            Fail(server.Length == 0
                ? "Add the address of RenroLor's online service to connect to your squad."
                : "This PC's squad sign-in couldn't be read. Leave the squad and join again.");
            return;
        }
        _token = token;
        _api = new SquadApi(server);
        var channel = new SquadConnection(server, Settings.SquadId, token);
        // The sync gets the engine command sender and the clip reader, and posts its callbacks
        // through the UI dispatcher.
        var sync = new SquadSync(Settings, channel, Index,
            _main.SendEngineCommand,
            ReadClip,
            now: null,
            post: a => Dispatcher.UIThread.Post(a))
        {
            Server = server,
            BeforeSeconds = _before,
            AfterSeconds = _after,
        };
        // Member, connection and invite changes all rebuild the member list and raise every squad
        // property.
        sync.Changed += RaiseSquad;
        sync.LibraryChanged += RefreshLibrarySoon;
        sync.Activity += text => _main.AddActivity(ActivityKind.Info, text);
        // Member joins and leaves are raised as squad notices.
        sync.MembersChanged += text => _main.Notify(NoticeKind.Squad, "Squad", text, "squad");
        sync.UploadWanted += QueueUpload;
        // The sync's own rejection leads to the same disconnect and message as a rejected request.
        sync.Rejected += OnRejected;
        _sync = sync;
        sync.Start();
        // A recording already running when connecting is reported so the sync tracks it from the
        // start.
        var recording = _main.RecordingLabel;
        if (recording is not null) sync.OnRecordingStarted(recording);
        _tick.Start();
        RefreshLibrarySoon();
        // Own views from the last day that should have gone up by themselves are sent on connect.
        foreach (var view in Index.Views.Where(v => !v.Uploaded
            && SquadPlan.UploadsByItself(Settings.Uploads, v.Type, false)
            && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - v.MomentAt < 86_400_000))
            QueueUpload(view);
    }

    /// <summary>
    /// Shows a squad's moments from the given channel without an account or a server connection.
    /// </summary>
    internal void ConnectForPreview(ISquadChannel channel, IEnumerable<SquadMoment> moments)
    {
        // Preview uses no API, so library loads, uploads and stars do nothing; the engine sender
        // always reports true and the clip reader finds nothing.
        DisposeSync();
        _token = "preview";
        var sync = new SquadSync(Settings, channel, Index, _ => true, _ => null, now: null,
            post: null) { Server = Online.ServerUrl(_desktop) };
        sync.Changed += RaiseSquad;
        _sync = sync;
        sync.Start();
        Moments.Clear();
        // The given moments replace the list directly instead of coming from a library load.
        foreach (var moment in moments) Moments.Add(new SquadMomentRow(moment, this));
        RaiseLibrary();
        RaiseSquad();
    }

    /// <summary>The current squad sync, or null when not connected.</summary>
    internal SquadSync? Sync => _sync;

    private void OnRejected()
    {
        // The name is read before Disconnect, which calls Settings.Leave.
        var name = SquadName;
        Disconnect();
        Fail("You're no longer in " + name + ". You may have been removed, or the squad was deleted. Join again with a new invite.");
    }

    private void Disconnect()
    {
        // The sync is disposed first so no more events arrive while the rest is cleared.
        DisposeSync();
        Settings.Leave();
        Index.Clear();
        _uploads.Clear();
        _queued.Clear();
        _held.Clear();
        Moments.Clear();
        Members.Clear();
        // Without a squad there is no next page.
        _next = null;
        // Saved at once so leaving is kept even if the app closes soon after.
        _main.SaveDesktopSettingsNow();
        RaiseSquad();
        RaiseLibrary();
    }

    private void DisposeSync()
    {
        _tick.Stop();
        _sync?.Dispose();
        _sync = null;
        _api = null;
    }

    private static LocalClip? ReadClip(string path)
    {
        // Clips with no metadata or a zero start time give null, so the sync can't place them in
        // time.
        var meta = ClipMetadataFile.Read(path);
        return meta is { UtcStart: > 0 }
            ? new LocalClip(path, meta.UtcStart, meta.Seconds, meta.Trigger, meta.Favorite)
            : null;
    }

    private void SetUploads(string policy)
    {
        // Choosing the current policy again saves nothing.
        if (Settings.Uploads == policy) return;
        Settings.Uploads = policy;
        _main.SaveDesktopSettingsSoon();
        Raise(nameof(UploadsHighlights));
        Raise(nameof(UploadsAll));
        Raise(nameof(UploadsOff));
        Raise(nameof(UploadsCaption));
    }

    private void SaveShareMoments()
    {
        if (!_loaded) return;
        // The saved list holds the names of the toggles that are on, in toggle order.
        Settings.ShareMoments = ShareMoments.Where(t => t.IsOn).Select(t => t.Name).ToList();
        _main.SaveDesktopSettingsSoon();
    }

    private async Task CopyAsync(string text, string done)
    {
        if (text.Length == 0) return;
        // With no dialog service, or when copying fails, an error toast is shown instead.
        if (_main.Dialogs is { } dialogs && await dialogs.CopyTextAsync(text)) _main.ShowToast(done);
        else _main.ShowToast("Couldn't put it on the clipboard.", isError: true);
    }

    private void RaiseSquad()
    {
        // Ids of members playing with me, used to mark their rows; empty when not connected.
        var with = _sync?.PlayingWithMe().Select(m => m.Id).ToHashSet() ?? [];
        // Ownership is read once, since it only gates the remove action on each row.
        var owner = IsOwner;
        Members.Clear();
        if (_sync is { } sync)
        {
            // You first, then squadmates online, then the ones who've gone.
            foreach (var member in sync.Members
                .OrderByDescending(m => m.Id == Settings.MemberId)
                .ThenByDescending(m => m.Online)
                .ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
                Members.Add(new SquadMemberRow(member, member.Id == Settings.MemberId, with.Contains(member.Id),
                    sync.IsUnlinked(member.Id), owner && member.Id != Settings.MemberId, this));
        }
        Raise(nameof(InSquad));
        Raise(nameof(NotInSquad));
        Raise(nameof(SquadName));
        Raise(nameof(InviteCode));
        Raise(nameof(HasInvite));
        Raise(nameof(InviteLink));
        Raise(nameof(IsOwner));
        Raise(nameof(IsConnected));
        Raise(nameof(ConnectionText));
        Raise(nameof(MembersCaption));
        Raise(nameof(TogetherTitle));
        Raise(nameof(TogetherDetail));
        Raise(nameof(IsTogether));
        Raise(nameof(StorageText));
        Raise(nameof(LeaveWarning));
        NewInviteCommand.NotifyCanExecuteChanged();
        // The main view model refreshes its squad status, which includes SidebarText.
        _main.RaiseSquadStatus();
    }

    /// <summary>The sidebar line, refreshed along with everything else here.</summary>
    internal string? SidebarText
    {
        get
        {
            if (_sync is null) return null;
            var together = _sync.PlayingWithMe().Count;
            // Two squadmates in the same game give "With 2 squadmates"; null when none, or when
            // not connected.
            return together <= 0 ? null : $"With {together} squadmate{(together == 1 ? "" : "s")}";
        }
    }

    /// <summary>
    /// Does nothing when not connected.
    /// </summary>
    internal void Unlink(SquadMemberRow row, bool undo) => _sync?.Unlink(row.Id, undo);

    internal async Task RemoveAsync(SquadMemberRow row)
    {
        await RunAsync(async api =>
        {
            // Only the toast is shown here; the member list changes when the sync reports it.
            await api.RemoveAsync(Settings.SquadId, _token, row.Id);
            _main.ShowToast(row.Name + " was removed from the squad");
        });
    }

    // ------------------------------------------------------------------
    // Library
    // ------------------------------------------------------------------

    /// <summary>Coalesces bursts of changes into one reload of the library.</summary>
    private void RefreshLibrarySoon()
    {
        // Stop then Start restarts the 1.5 s countdown, so a burst of changes leads to a single
        // reload.
        _libraryTimer.Stop();
        _libraryTimer.Start();
    }

    private async Task LoadLibraryAsync(bool more)
    {
        var api = _api;
        // Skips when not connected, already loading, or asked for more with no cursor left.
        if (api is null || !InSquad || _libraryLoading || (more && _next is null)) return;
        _libraryLoading = true;
        try
        {
            // The first page is asked for with no cursor, later pages with the saved one.
            var (page, next) = await api.LibraryAsync(Settings.SquadId, _token, more ? _next : null);
            // If the connection changed during the await the answer belongs to another connection
            // and is dropped.
            if (!ReferenceEquals(api, _api)) return;
            // A fresh load replaces the list; loading more appends to it.
            if (!more) Moments.Clear();
            foreach (var moment in page) Moments.Add(new SquadMomentRow(moment, this));
            _next = next;
            LibraryMessage = null;
        }
        catch (SquadException e)
        {
            // A not-a-member answer disconnects, as in RunAsync.
            if (e.NotAMember) OnRejected();
            else LibraryMessage = e.Message;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            LibraryMessage = "Couldn't load the shared library: " + e.Message;
        }
        finally
        {
            _libraryLoading = false;
            // Raised after clearing the loading flag, since HasNoMoments depends on it.
            RaiseLibrary();
        }
    }

    private void RaiseLibrary()
    {
        Raise(nameof(HasMoments));
        Raise(nameof(MomentCountText));
        Raise(nameof(HasNoMoments));
        Raise(nameof(HasMore));
        LoadMoreCommand.NotifyCanExecuteChanged();
    }

    internal string MemberId => Settings.MemberId;

    internal string? LocalPath(string moment, SquadView view)
    {
        // Own views are looked up in the index; others' views in the download cache; null when the
        // file is missing.
        if (view.Mine)
        {
            var path = Index.Find(moment)?.Path;
            return path is not null && File.Exists(path) ? path : null;
        }
        var cached = CachePath(moment, view.Member);
        return File.Exists(cached) ? cached : null;
    }

    /// <summary>
    /// Moment "abc" and member "xyz" give "abc_xyz.mp4" in the cache folder.
    /// </summary>
    private static string CachePath(string moment, string member) => Path.Combine(CacheDir, moment + "_" + member + ".mp4");

    /// <summary>Up to four views of one moment, downloading the ones not yet on this PC.</summary>
    internal async Task<IReadOnlyList<(SquadView View, string Path)>> GatherAsync(SquadMomentRow row)
    {
        var found = new List<(SquadView, string)>();
        var api = _api;
        // The moment's author comes first, then own views; ToList takes a snapshot before any
        // awaits.
        foreach (var view in row.Moment.Views.OrderByDescending(v => v.Member == row.Moment.By).ThenByDescending(v => v.Mine).ToList())
        {
            // Stops once four views are found.
            if (found.Count == MaxTiles) break;
            if (LocalPath(row.Id, view) is { } local) { found.Add((view, local)); continue; }
            // Own views only count when on disk, and others' views can only be downloaded after
            // being uploaded.
            if (view.Mine || !view.Uploaded || api is null) continue;
            var file = CachePath(row.Id, view.Member);
            try
            {
                _main.ShowToast("Getting " + view.Name + "'s view…");
                // A download that returns false is skipped without a message.
                if (await api.DownloadAsync(Settings.SquadId, _token, row.Id, view.Member, "video", file))
                    found.Add((view, file));
            }
            catch (Exception e) when (e is SquadException or HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
            { _main.AddActivity(ActivityKind.Warning, "Couldn't download " + view.Name + "'s view: " + e.Message); }
        }
        return found;
    }

    internal async Task WatchAsync(SquadMomentRow row)
    {
        var views = await GatherAsync(row);
        if (views.Count == 0)
        { _main.ShowToast("None of the views can be played yet. Ask your squad to send theirs.", isError: true); return; }
        // The current page is handed to the player view model along with the gathered views.
        _main.ShowPage(new SquadPlayerViewModel(_main, this, row, views, _main.CurrentPage));
    }

    /// <summary>Cuts a squad highlight from the gathered views; the result is saved among your clips.</summary>
    internal async Task MakeHighlightAsync(SquadMomentRow row)
    {
        // Only one highlight is made at a time.
        if (IsMakingHighlight) { _main.ShowToast("Still making the last highlight…"); return; }
        // The montage runs through the engine executable, so Windows and the exe next to the app
        // are required.
        if (!OperatingSystem.IsWindows() || !File.Exists(AppPaths.EngineExe))
        { _main.ShowToast("Making a highlight needs renrolor.exe next to the app.", isError: true); return; }
        IsMakingHighlight = true;
        try
        {
            var gathered = await GatherAsync(row);
            // Maps each member to the local file of their view, so each part can name its source
            // file.
            var paths = gathered.ToDictionary(v => v.View.Member, v => v.Path);
            // The lead, tail and replay values are seconds handed to SquadPlan.Highlight with the
            // moment's time and author.
            var parts = SquadPlan.Highlight(gathered.Select(v => v.View).ToList(), row.Moment.By,
                row.Moment.At, lead: 6, tail: 2.5, replayLead: 2.5, replayTail: 1.5);
            if (parts.Count == 0)
            { _main.ShowToast("None of the views show the moment, so there's nothing to cut.", isError: true); return; }

            var output = HighlightPath(row);
            var args = new List<string> { "--montage", output };
            foreach (var part in parts)
            {
                args.Add("--part");
                // Each part is "path|from|to" with two decimals in the invariant culture, so 12.5
                // s is "12.50" with a dot whatever the user's locale.
                args.Add(paths[part.View.Member] + "|" + part.From.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + part.To.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            args.Add("--moment");
            args.Add(row.Id);

            _main.ShowToast("Making the squad highlight…");
            string? saved = null;
            // Progress events are posted to the UI thread as toasts, and the saved path is taken
            // from the HighlightSaved event.
            var (code, error) = await EngineCommand.RunAsync(args, e =>
            {
                if (e is MontageProgress p) Dispatcher.UIThread.Post(() =>
                    _main.ShowToast($"Making the squad highlight… {p.Percent}%"));
                if (e is HighlightSaved h) saved = h.Path;
            });
            // Success needs both a zero exit code and a reported saved path.
            if (code != 0 || saved is null)
            { _main.ShowToast(error ?? "The highlight couldn't be made.", isError: true); return; }

            _main.AddActivity(ActivityKind.Clip, $"Made a squad highlight of {row.Title.ToLowerInvariant()} from {parts.Count} views");
            await _main.OpenSavedClipAsync(saved, "Squad highlight saved with your clips");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { _main.ShowToast("Couldn't make the highlight: " + e.Message, isError: true); }
        finally { IsMakingHighlight = false; }
    }

    private string HighlightPath(SquadMomentRow row)
    {
        // The game name becomes the folder and file prefix; a moment with no game uses "Squad".
        var game = SafeName(row.Moment.Game.Length > 0 ? row.Moment.Game : "Squad");
        var when = DateTimeOffset.FromUnixTimeMilliseconds(row.Moment.At).LocalDateTime;
        var folder = Path.Combine(_main.ClipsFolder, game);
        Directory.CreateDirectory(folder);
        var name = $"{game}_{when:yyyy-MM-dd_HH-mm-ss}_squad";
        var path = Path.Combine(folder, name + ".mp4");
        // Existing names get a counter from 2, so a clash gives "…_squad_2.mp4", then
        // "…_squad_3.mp4".
        for (var i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{name}_{i}.mp4");
        return path;
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters, ':' and '|' become '_', so "A|B" becomes "A_B"; '|' also
        // separates the fields of a part argument.
        var cleaned = new string(name.Select(c => invalid.Contains(c) || c is ':' or '|' ? '_' : c).ToArray()).Trim();
        // A name that is empty after cleaning falls back to "Squad".
        return cleaned.Length == 0 ? "Squad" : cleaned;
    }

    /// <summary>Asks the squadmates whose views aren't in the library yet to send them.</summary>
    internal void Ask(SquadMomentRow row)
    {
        var sync = _sync;
        if (sync is null || !sync.Connected) { _main.ShowToast("Not connected to the squad right now.", isError: true); return; }
        // Only others' views that have not been uploaded are asked for.
        var missing = row.Moment.Views.Where(v => !v.Mine && !v.Uploaded).ToList();
        // Each request goes out through the sync, one per member.
        foreach (var view in missing) sync.Want(row.Id, view.Member);
        _main.ShowToast(missing.Count == 0
            ? "Every view is already in the library."
            : "Asked " + Names(missing.Select(v => v.Name).ToList()) + " to send their view. It shows here once it's up.");
    }

    internal async Task StarAsync(SquadMomentRow row)
    {
        if (_api is null) return;
        // The star flips at once and is flipped back if the request fails.
        var wasStarred = row.IsStarred;
        row.IsStarred = !wasStarred;
        try
        {
            await _api.StarAsync(Settings.SquadId, _token, row.Id, !wasStarred);
            // Starring your own view that hasn't gone up queues it when the upload policy sends
            // views on request.
            if (!wasStarred && Index.Find(row.Id) is { Uploaded: false } own
                && SquadPlan.UploadsOnRequest(Settings.Uploads))
                QueueUpload(own);
        }
        catch (Exception e) when (e is SquadException or HttpRequestException or TaskCanceledException)
        {
            row.IsStarred = wasStarred;
            _main.ShowToast("Couldn't star it: " + e.Message, isError: true);
        }
    }

    private void QueueUpload(LocalView view)
    {
        // Dedupes by moment id; a view already queued, held or sending is ignored.
        if (!_queued.Add(view.Moment)) return;
        _uploads.Enqueue(view);
        // A worker starts only when none is running; a running one picks the new view up from the
        // queue.
        if (!_uploadRunning) _ = RunUploadsAsync();
    }

    /// <summary>Sends the large views that were held back while recording.</summary>
    private void ReleaseHeldUploads()
    {
        if (_held.Count == 0) return;
        // Held views still have their _queued entry, so nothing queues them again before they are
        // sent.
        foreach (var view in _held) _uploads.Enqueue(view);
        _held.Clear();
        if (!_uploadRunning) _ = RunUploadsAsync();
    }

    private async Task RunUploadsAsync()
    {
        _uploadRunning = true;
        try
        {
            // Views are sent one at a time in queue order.
            while (_uploads.TryDequeue(out var view))
            {
                var api = _api;
                // Stops once disconnected; the views left in the queue are cleared by Disconnect.
                if (api is null || !InSquad) break;
                // A view whose file is gone is dropped and can be queued again later.
                if (!File.Exists(view.Path)) { _queued.Remove(view.Moment); continue; }
                // While recording, files larger than the upload limit in MB times 980,000 bytes
                // are held; continue skips the _queued removal so they stay marked.
                if (_main.IsRecording && new FileInfo(view.Path).Length > Settings.UploadLimitMb * 980_000L)
                { _held.Add(view); continue; }
                UploadStatus = "Sending your view of a " + SquadSync.EventLabel(view.Type) + " to the squad…";
                try
                {
                    await UploadAsync(api, view);
                    // Marked uploaded so Connect does not send it again.
                    Index.MarkUploaded(view.Moment);
                    RefreshLibrarySoon();
                }
                catch (Exception e) when (e is SquadException or ShareFailedException
                    or HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
                { _main.AddActivity(ActivityKind.Warning, "Couldn't send a squad view: " + e.Message); }
                // Removed after each attempt, success or failure, so a failed view can be queued
                // again.
                _queued.Remove(view.Moment);
            }
        }
        finally
        {
            // Cleared however the loop ends, so the next QueueUpload starts a new worker.
            _uploadRunning = false;
            UploadStatus = null;
        }
    }

    private async Task UploadAsync(SquadApi api, LocalView view)
    {
        // A share copy within the upload limit is made and sent; its progress reports are ignored.
        var outputPath = (await ClipSharing.MakeShareCopyAsync(view.Path, Settings.UploadLimitMb, new Progress<int>(_ => { }))).Item1;
        await api.UploadAsync(Settings.SquadId, _token, view.Moment, "video", outputPath, "video/mp4");

        // The picture shown for the moment in the library.
        var thumb = await ThumbnailFile.MakeAsync(view.Path, 480);
        if (thumb is null) return;
        // A failed thumbnail upload is ignored, and the temporary thumbnail is deleted either way.
        try { await api.UploadAsync(Settings.SquadId, _token, view.Moment, "thumb", thumb, "image/png"); }
        catch (SquadException) { /* A missing thumbnail doesn't fail the upload. */ }
        finally { ThumbnailFile.Delete(thumb); }
    }

    private static void CleanCache()
    {
        try
        {
            if (!Directory.Exists(CacheDir)) return;
            foreach (var file in Directory.EnumerateFiles(CacheDir))
                if (DateTime.UtcNow - File.GetLastAccessTimeUtc(file) > KeepCache) File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// ["A", "B", "C"] gives "A, B and C"; one name is returned as it is; none gives "".
    /// </summary>
    internal static string Names(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    public void Dispose()
    {
        // The library timer is stopped so no reload starts after disposal; DisposeSync stops the
        // tick timer and the sync.
        _libraryTimer.Stop();
        DisposeSync();
    }
}
