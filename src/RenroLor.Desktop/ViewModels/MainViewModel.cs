/*
 * Central view model of the desktop app: it holds navigation state and every page's view model,
 * builds them all in the constructor and, when live, starts a clip library watcher and an engine
 * host. Engine state changes and events are posted to the UI thread, where OnEngineState and
 * OnEngineEvent update the recording fields, activity feed, notices and game list, and RaiseStatus
 * then refreshes the bound status text. Library rescans run through RefreshClipsAsync into
 * SetClips, which rebuilds the clip, filter and game lists and then starts a records rebuild.
 * DispatcherTimers debounce settings saves, journal refreshes and storage cleanup, so a burst of
 * changes becomes one action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using System.Collections.ObjectModel;

namespace RenroLor.Desktop.ViewModels;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Upper bound on the Activity feed; AddActivity drops the oldest entries beyond this count
    /// after each insert.
    /// </summary>
    private const int MaxActivity = 60;

    /// <summary>How often the player and the editor read the playing position.</summary>
    internal const int PlaybackPollMilliseconds = 80;

    /// <summary>How long the editor waits after the last change before it saves the project.</summary>
    internal const int EditProjectSaveDelayMilliseconds = 1000;
    /// <summary>
    /// Null in a preview, so every engine call goes through ?. and falls back to a "not running"
    /// result or a completed task.
    /// </summary>
    private readonly EngineHost? _engine;
    /// <summary>
    /// Also null in a preview: RefreshClipsAsync returns at once, and ClipsFolder falls back to the
    /// default clips directory.
    /// </summary>
    private readonly ClipLibrary? _library;
    /// <summary>
    /// The toast, settings-save and journal timers stop themselves in their Tick handlers, so each
    /// acts as a one-shot delay that callers restart; the cleanup timer keeps running hourly, and
    /// the long-recording timer ticks every second.
    /// </summary>
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _saveDesktopTimer;
    private readonly DispatcherTimer _journalTimer;
    private readonly DispatcherTimer _cleanupTimer;
    private readonly DispatcherTimer _longRecordingTimer;
    /// <summary>
    /// Start time of the current long recording, or null. It is set only from the engine's
    /// LongRecordingStarted event, not from the toggle command, so the UI shows a long recording
    /// only once the engine has reported one.
    /// </summary>
    private DateTime? _longRecordingSince;
    private string _recordHotkey;

    /// <summary>
    /// The current page can be a page with no nav entry (player, editor, studio); the selected nav
    /// item then stays on the last top-level page.
    /// </summary>
    private NavItem _selectedNav;
    private object _currentPage;
    private EngineState _engineState = EngineState.Stopped;
    private string? _engineProblem;
    private string? _detectedGame;
    /// <summary>
    /// The last RecordingStarted event, cleared on RecordingStopped and whenever the engine leaves
    /// Running; IsRecording also checks the engine state.
    /// </summary>
    private RecordingStarted? _recording;
    /// <summary>
    /// Set by GameAway and cleared by GameBack, and reset to false whenever a recording starts or
    /// stops.
    /// </summary>
    private bool _gameAway;
    private string _hotkey;
    private int _clipSeconds;
    private int _bufferSeconds;
    /// <summary>
    /// AllGames, FavoritesFilter or a game name taken from Filters; SetClips puts it back to
    /// AllGames when its entry disappears.
    /// </summary>
    private string _filter = AllGames;
    private bool _showAllGames;
    /// <summary>
    /// Stays Unknown until a scan finishes; until then GamesStat shows the supported count rather
    /// than the installed count.
    /// </summary>
    private GameScan _gameScan = GameScan.Unknown;
    private string _search = "";
    private string? _toast;
    private bool _toastIsError;
    private long _libraryBytes;
    private int _clipsToday;
    private bool _isSharing;
    private bool _showMatches;
    private string? _freeSpace;
    /// <summary>
    /// Raw scan result from the last SetClips, kept as input for cleanup planning and for records
    /// and journal rebuilds.
    /// </summary>
    private IReadOnlyList<ClipFile> _files = [];
    public const string AllGames = "All clips";
    public const string FavoritesFilter = "Favorites";

    /// <summary>
    /// Cleanup first waits ten minutes after startup or after the last rules change, then repeats
    /// every hour.
    /// </summary>
    private static readonly TimeSpan CleanupDelay = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Decides which detected moments become on-screen notices; reset whenever a recording starts
    /// or stops and when the engine leaves Running.
    /// </summary>
    private readonly MomentNotices _notices = new();
    /// <summary>
    /// Incremented by each RefreshRecordsAsync call: if builds 1 and 2 overlap and build 1 finishes
    /// last, its number no longer matches 2 and its result is thrown away.
    /// </summary>
    private int _recordsGeneration;

    public IReadOnlyList<NavItem> Nav { get; }
    public HomePage Home { get; }
    public ClipsPage ClipsPage { get; }
    public GamesPage GamesPage { get; }
    public RecordsViewModel Records { get; }
    public JournalViewModel Journal { get; }
    public SquadViewModel Squad { get; }
    public CloudViewModel Cloud { get; }
    public TeamViewModel Team { get; }
    public SettingsViewModel Settings { get; }
    public PlanViewModel Plan { get; }
    public FriendsViewModel Friends { get; }
    public InviteViewModel Invite { get; }
    public UpdatesViewModel Updates { get; }
    public NotificationsViewModel Notifications { get; }
    internal DesktopSettings DesktopSettings { get; }

    public ObservableCollection<ActivityItem> Activity { get; } = [];
    /// <summary>
    /// Holds at most four moment entries, the same items that are inserted into Activity.
    /// </summary>
    public ObservableCollection<ActivityItem> RecentMoments { get; } = [];
    public bool HasRecentMoments => RecentMoments.Count > 0;
    public ObservableCollection<ClipItemViewModel> Clips { get; } = [];
    /// <summary>
    /// The first four entries of Clips, in the order the library scan returned them.
    /// </summary>
    public ObservableCollection<ClipItemViewModel> RecentClips { get; } = [];
    public ObservableCollection<ClipItemViewModel> FilteredClips { get; } = [];
    public ObservableCollection<MatchViewModel> Matches { get; } = [];
    /// <summary>
    /// Index 0 is always AllGames: SetClips only removes entries from index 1 up, keeps
    /// FavoritesFilter at index 1 while any clip is starred, and appends game names after.
    /// </summary>
    public ObservableCollection<string> Filters { get; } = [AllGames, FavoritesFilter];
    public ObservableCollection<GameItemViewModel> Games { get; } = [];

    public RelayCommand SaveClipCommand { get; }
    public RelayCommand ToggleLongRecordingCommand { get; }
    public RelayCommand OpenClipsFolderCommand { get; }
    public RelayCommand OpenLogCommand { get; }
    public RelayCommand RestartEngineCommand { get; }
    public RelayCommand OpenClipCommand { get; }
    public RelayCommand OpenStudioCommand { get; }
    public RelayCommand ShowClipCommand { get; }
    public RelayCommand DeleteClipCommand { get; }
    public RelayCommand ShareClipCommand { get; }
    public RelayCommand CopyLinkCommand { get; }
    public RelayCommand CopyClipCommand { get; }
    public RelayCommand FavoriteClipCommand { get; }
    public RelayCommand ShowClipsGridCommand { get; }
    public RelayCommand ShowMatchesCommand { get; }
    public RelayCommand ImportClipCommand { get; }
    public RelayCommand ImportPackCommand { get; }
    public RelayCommand ToggleSidePanelCommand { get; }
    public RelayCommand ShowMainWindowCommand { get; }
    public RelayCommand GoToCommand { get; }
    public RelayCommand OpenNoticeSettingsCommand { get; }

    /// <summary>True when the engine runs against the real clip library, rather than a preview.</summary>
    internal bool IsLive { get; }
    /// <summary>
    /// Assigned by the view after construction; clipboard, picker and import paths do nothing or
    /// report failure while it is null.
    /// </summary>
    internal IAppDialogs? Dialogs { get; set; }
    internal event Action? SidePanelToggleRequested;
    internal event Action? ShowMainWindowRequested;
    /// <summary>
    /// Carries a short text to show over the game; raised for claimed moments and for stats overlay
    /// toggles while recording.
    /// </summary>
    internal event Action<string>? GameNoticeRequested;
    internal event Action<string, string>? NoticeRequested;
    internal event Action? StatsOverlayChanged;

    /// <summary>Shows the overlay only while there is something to show: a recording that is not the desktop.</summary>
    internal bool StatsOverlayWanted =>
        DesktopSettings.StatsOverlay.On && IsRecording && _recording!.Label != "Desktop" && !_gameAway;

    public StatsOverlayViewModel StatsOverlay { get; }

    /// <param name="live">False for a preview: no engine, clip library, network or clean-up.</param>
    public MainViewModel(bool live)
    {
        IsLive = live;
        // A preview passes a null path instead of the real settings file.
        DesktopSettings = DesktopSettings.Load(live ? AppPaths.DesktopSettingsFile : null);
        Version = "v" + UpdateFeed.CurrentVersion.ToString(3);
        // These engine settings provide the first hotkeys and clip lengths; RestartEngineAsync
        // reapplies them from Settings and engine events update them while running.
        var engine = live ? EngineSettings.Load(AppPaths.EngineSettingsFile) : new EngineSettings();
        _hotkey = engine.SaveHotkey;
        _recordHotkey = engine.RecordHotkey;
        _clipSeconds = engine.ClipSeconds;
        _bufferSeconds = engine.BufferSeconds;
        _showMatches = DesktopSettings.ShowMatches;
        _showAllGames = DesktopSettings.ShowAllGames;

        // ShowToast restarts this timer, so a toast hides four seconds after the most recent call,
        // not the first.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast = null; };
        // Fires one second after the last SaveDesktopSettingsSoon call, so many quick changes
        // produce one write.
        _saveDesktopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _saveDesktopTimer.Tick += (_, _) => { _saveDesktopTimer.Stop(); SaveDesktopSettings(); };
        // JournalNoted events restart this, so the records rebuild waits for a two-second pause in
        // notes.
        _journalTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _journalTimer.Tick += (_, _) => { _journalTimer.Stop(); _ = RefreshRecordsAsync(); };
        // After the first ten-minute wait the interval becomes an hour and the timer keeps
        // running; OnStorageRulesChanged puts it back to the ten-minute wait.
        _cleanupTimer = new DispatcherTimer { Interval = CleanupDelay };
        _cleanupTimer.Tick += (_, _) => { _cleanupTimer.Interval = CleanupInterval; _ = CleanUpAsync(); };
        // Ticks every second while a long recording runs so its elapsed-time text stays current.
        _longRecordingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _longRecordingTimer.Tick += (_, _) => RaiseLongRecording();

        // Notices are kept in notices.json only when live; their setting changes go through the
        // debounced save.
        Notifications = new NotificationsViewModel(DesktopSettings,
            live ? Path.Combine(AppPaths.DataDir, "notices.json") : null, SaveDesktopSettingsSoon);
        Notifications.Opened += OpenNotice;

        // Both commands are enabled while the engine is Starting or Running; RaiseStatus
        // re-queries them after every state change.
        SaveClipCommand = new RelayCommand(SaveClip, () => IsEngineRunning);
        ToggleLongRecordingCommand = new RelayCommand(ToggleLongRecording, () => IsEngineRunning);
        OpenClipsFolderCommand = new RelayCommand(() =>
        {
            // Creating the folder first lets it open even before any clip has been saved.
            Directory.CreateDirectory(ClipsFolder);
            Shell.Open(ClipsFolder);
        });
        OpenLogCommand = new RelayCommand(() =>
        {
            if (File.Exists(AppPaths.EngineLogFile)) Shell.Open(AppPaths.EngineLogFile);
            else ShowToast("The engine hasn't written a log yet.");
        });
        RestartEngineCommand = new RelayCommand(() => _ = RestartEngineAsync());
        // Commands with a parameter ignore anything that isn't a ClipItemViewModel, so a null or
        // mismatched binding does nothing.
        OpenClipCommand = new RelayCommand(p => { if (p is ClipItemViewModel clip) OpenPlayer(clip); });
        OpenStudioCommand = new RelayCommand(p =>
        {
            // The parameter "add" opens Studio with no game and starts adding one; any other
            // string opens Studio on that game; a non-string opens it with no game.
            var studio = OpenStudio(p as string is { } game and not "add" ? game : null);
            if (p is "add") studio.StartAddGameCommand.Execute(null);
        });
        ShowClipCommand = new RelayCommand(p => { if (p is ClipItemViewModel clip) Shell.ShowInFolder(clip.Path); });
        DeleteClipCommand = new RelayCommand(p => { if (p is ClipItemViewModel clip) DeleteClip(clip); });
        ShareClipCommand = new RelayCommand(p => { if (p is ClipItemViewModel clip) _ = ShareClipAsync(clip); });
        CopyLinkCommand = new RelayCommand(p => { if (p is ClipItemViewModel clip) _ = Cloud.CopyLinkAsync(clip); });
        CopyClipCommand = new RelayCommand(p => { if (p is ClipItemViewModel clip) CopyClip(clip); });
        FavoriteClipCommand = new RelayCommand(p => { if (p is ClipItemViewModel clip) ToggleFavorite(clip); });
        ShowClipsGridCommand = new RelayCommand(() => ShowMatches = false);
        ShowMatchesCommand = new RelayCommand(() => ShowMatches = true);
        ImportClipCommand = new RelayCommand(() => _ = ImportClipAsync(null));
        ImportPackCommand = new RelayCommand(() => _ = ImportPackAsync(null));
        ToggleSidePanelCommand = new RelayCommand(() => SidePanelToggleRequested?.Invoke());
        ShowMainWindowCommand = new RelayCommand(() => ShowMainWindowRequested?.Invoke());
        // Takes a Page value and maps it to its view model; OpenNotice routes page targets through
        // this command as well.
        GoToCommand = new RelayCommand(p => { if (p is Page page) ShowPage(PageFor(page)); });
        OpenNoticeSettingsCommand = new RelayCommand(() =>
        {
            Notifications.IsOpen = false;
            ShowPage(Settings);
        });

        // Passed as a delegate, so the server URL is read from settings each time it is needed
        // rather than fixed here.
        string Server() => Online.ServerUrl(DesktopSettings);
        Plan = new PlanViewModel(Path.Combine(AppPaths.DataDir, "license.json"), DesktopSettings, Server);
        // Every plan check may raise a renewal notice; a lapse raises a subscription notice whose
        // "plan" target opens Settings.
        Plan.Checked += CheckRenewal;
        Plan.Lapsed += reason => Notify(NoticeKind.Subscription, "Your plan has ended",
            reason ?? "RenroLor is back on the Free plan.", "plan");
        // The updater gets delegates to stop the engine before installing and restart it after,
        // and a zip picker that yields null while there are no dialogs.
        Updates = new UpdatesViewModel(DesktopSettings, live)
        {
            PickZip = () => Dialogs?.PickZipAsync() ?? Task.FromResult<string?>(null),
            StopEngine = StopEngineAsync,
            StartEngine = RestartEngineAsync,
        };
        Updates.UpdateFound += release => Notify(NoticeKind.Update, $"RenroLor {release.Version} is out",
            "Install it from Settings › Updates.", "updates");
        // Settings holds the engine settings that RestartEngineAsync reads back, and sends raw
        // engine command lines through SendEngineCommand.
        Settings = new SettingsViewModel(engine, DesktopSettings, RestartEngineAsync)
        {
            EngineCommand = SendEngineCommand,
            Plan = Plan,
            Updates = Updates,
            Notifications = Notifications,
            Feedback = new FeedbackViewModel(DesktopSettings, Server, SaveDesktopSettingsSoon, live ? AppPaths.EngineLogFile : null),
        };
        // Dialogs is still null here, so the brand editor gets a lambda that reads it only when
        // called.
        Settings.Brand = new BrandEditorViewModel(DesktopSettings.Brand, () => Dialogs!, Settings.OnBrandChanged);
        Settings.StatsOverlayChanged += () => StatsOverlayChanged?.Invoke();
        Settings.StorageRulesChanged += OnStorageRulesChanged;
        Settings.CleanUpNowRequested += () => _ = CleanUpAsync();
        Settings.SidePanelHotkeyChanged += _ => Raise(nameof(SidePanelHotkey));
        StatsOverlay = new StatsOverlayViewModel();

        Home = new HomePage(this);
        ClipsPage = new ClipsPage(this);
        GamesPage = new GamesPage(this);
        Records = new RecordsViewModel(this);
        Journal = new JournalViewModel(this) { OpenClip = OpenJournalClip, LogPlayerKills = LogJournalPlayerKills };
        Cloud = new CloudViewModel(this, DesktopSettings);
        Squad = new SquadViewModel(this, DesktopSettings);
        // Uses the clip window from the loaded engine settings; RestartEngineAsync sets it again
        // from the edited settings.
        Squad.SetClipWindow(engine.ClipBeforeSeconds, engine.ClipAfterSeconds);
        Team = new TeamViewModel(this);
        // In a preview the invite view gets no new-install flag and no save delegate; its copy
        // delegate shows the done text only when the clipboard copy succeeds.
        Invite = new InviteViewModel(DesktopSettings, Server, Plan, live ? DesktopSettings.WasNew : null,
            copy: async (text, done) =>
            {
                if (Dialogs is { } dialogs && await dialogs.CopyTextAsync(text)) ShowToast(done);
            },
            notify: text => Notify(NoticeKind.Friends, "Invites", text, "friends"),
            save: live ? SaveDesktopSettingsSoon : null);
        Friends = new FriendsViewModel(this, DesktopSettings);

        // The list order is the sidebar order; Home, the first entry, is selected at start and
        // PageFor maps each entry to its view model.
        Nav =
        [
            new NavItem(Page.Home, "Home", Icon("IconHome")),
            new NavItem(Page.Clips, "Clips", Icon("IconClips")),
            new NavItem(Page.Squad, "Squad", Icon("IconSquad")),
            new NavItem(Page.Friends, "Friends", Icon("IconFriends")),
            new NavItem(Page.Records, "Records", Icon("IconTrophy")),
            new NavItem(Page.Journal, "Journal", Icon("IconJournal")),
            new NavItem(Page.Games, "Games", Icon("IconGames")),
            new NavItem(Page.Cloud, "Cloud", Icon("IconCloud")),
            new NavItem(Page.Team, "Team", Icon("IconTeam")),
            new NavItem(Page.Settings, "Settings", Icon("IconSettings")),
        ];
        _selectedNav = Nav[0];
        _currentPage = Home;

        // Runs in previews too; everything after the early return is live only.
        Settings.EnforceResolution();
        if (!live) return;

        // Import folders are watched alongside the engine output folder, so imported clips appear
        // in the same list.
        _library = new ClipLibrary { ExtraFolders = DesktopSettings.ImportFolders };
        // The handler posts the rescan to the UI thread, whatever thread raised Changed.
        _library.Changed += () => Dispatcher.UIThread.Post(() => _ = RefreshClipsAsync());
        _library.Watch(engine.OutputDir);
        // Both engine callbacks are posted to the UI thread, so OnEngineState and OnEngineEvent
        // may touch bound collections directly.
        _engine = new EngineHost(
            (state, message) => Dispatcher.UIThread.Post(() => OnEngineState(state, message)),
            e => Dispatcher.UIThread.Post(() => OnEngineEvent(e)));
        // After the start, clips and records load in the background and OnStorageRulesChanged sets
        // the cleanup preview and arms the first cleanup.
        _engine.Start();
        _ = RefreshClipsAsync();
        _ = RefreshRecordsAsync();
        Updates.OnStarted();
        OnStorageRulesChanged();
        if (OperatingSystem.IsWindows()) InstallInfo.Refresh();
    }

    /// <summary>
    /// Setting null or the item already selected does nothing; selecting Team in a live build
    /// reloads it every time.
    /// </summary>
    public NavItem SelectedNav
    {
        get => _selectedNav;
        set
        {
            if (value is null || !Set(ref _selectedNav, value)) return;
            CurrentPage = PageFor(value.Page);

            if (value.Page == Page.Team && IsLive) _ = Team.LoadAsync();
        }
    }

    /// <summary>
    /// Any page not listed, Page.Home included, maps to the Home page.
    /// </summary>
    private object PageFor(Page page) => page switch
    {
        Page.Clips => ClipsPage,
        Page.Squad => Squad,
        Page.Friends => Friends,
        Page.Records => Records,
        Page.Journal => Journal,
        Page.Cloud => Cloud,
        Page.Team => Team,
        Page.Games => GamesPage,
        Page.Settings => Settings,
        _ => Home
    };

    public object CurrentPage
    {
        get => _currentPage;
        private set => Set(ref _currentPage, value);
    }

    /// <summary>Switch to a page, from the menu or from the clip list.</summary>
    internal void ShowPage(object page)
    {
        // Reverse lookup works because PageFor returns the same instances every time. The field is
        // set directly, bypassing the SelectedNav setter, so no second page change or Team load
        // happens; player, editor and studio pages match no entry and leave the selection as it
        // was.
        var nav = Nav.FirstOrDefault(n => PageFor(n.Page) == page);
        if (nav is not null) Set(ref _selectedNav, nav, nameof(SelectedNav));
        CurrentPage = page;
    }

    internal void PausePlayback()
    {
        // Only the page currently shown can be playing, so the other page types need no pausing.
        if (CurrentPage is PlayerViewModel player) player.Pause();
        if (CurrentPage is EditorViewModel editor) editor.Pause();
        if (CurrentPage is SquadPlayerViewModel autoPlay) autoPlay.Pause();
    }

    /// <summary>Opens the Settings page scrolled to the RenroLor brand.</summary>
    internal void ShowBrandSettings()
    {
        // Pausing first keeps a playing clip from running on behind Settings.
        PausePlayback();
        ShowPage(Settings);
        // Once the page's view is made and laid out, so it hears the request.
        Dispatcher.UIThread.Post(Settings.ShowBrand, DispatcherPriority.Background);
    }

    /// <summary>
    ///     A clip saved while the panel was closed, or from the taskbar: load it and open its page, so
    ///     "Open Clip" on the notification does what it says.
    /// </summary>
    internal async Task OpenSavedClipAsync(string path, string toast)
    {
        // The rescan comes first so the new file is in Clips; if no clip matches the path, only
        // the toast shows.
        await RefreshClipsAsync();
        ShowToast(toast);

        var clip = Clips.FirstOrDefault(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
        if (clip is not null) OpenPlayer(clip);
    }

    /// <summary>Open a renrolor:// link: an invite code, or a squad invite.</summary>
    internal void OpenLink(string link)
    {
        // Only absolute URIs with the renrolor scheme are handled; anything else is ignored.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != "renrolor")
            return;

        var path = (uri.Host + uri.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries);

        // The trailing slice pattern ignores any further segments; the captured code is unescaped
        // before use.
        if (path is ["squad", "join", var invite, ..])
        {
            ShowPage(Squad);
            Squad.PrefillInvite(Uri.UnescapeDataString(invite));
        }
        else if (path is ["invite", var code, ..])
        {
            ShowPage(Friends);
            Invite.PrefillCode(Uri.UnescapeDataString(code));
        }
        else if (CloudViewModel.ReadSignInLink(uri) is (var id, var token))
        {
            ShowPage(Cloud);
            Cloud.CompleteGoogleSignIn(id, token);
        }
    }

    /// <summary>
    ///     Opening a clip from inside the player replaces it, and going back afterwards returns to where the
    ///     player was opened from, rather than stepping through one player after another.
    /// </summary>
    internal PlayerViewModel OpenPlayer(ClipItemViewModel clip)
    {
        // From Clips, player A returns to Clips; opening clip B inside A gives B A's return page,
        // Clips. An editor opened from a player passes on that player's return page, and an editor
        // opened from anywhere else passes on the page it came from.
        var returnTo = CurrentPage switch
        {
            PlayerViewModel player => player.ReturnTo,
            EditorViewModel { ReturnTo: PlayerViewModel player } => player.ReturnTo,
            EditorViewModel { ReturnTo: var editor } => editor,
            var current => current
        };
        // A player has no nav entry, so ShowPage leaves the sidebar selection on the page it came
        // from.
        var player2 = new PlayerViewModel(this, clip, returnTo);
        ShowPage(player2);
        // Clicking a clip in a sidebar opens it in the app, which isn't hidden out of the way.
        ShowMainWindowRequested?.Invoke();

        return player2;
    }

    /// <summary>Opens the editor for a clip, unless the clip is too short to edit.</summary>
    internal EditorViewModel? OpenEditor(ClipItemViewModel clip, object returnTo,
        double? start = null, double? end = null)
    {
        // Length comes from the file's duration, else the metadata seconds, else 0; anything under
        // half a second is refused, including a clip of unknown length.
        var length = clip.File.Duration?.TotalSeconds ?? clip.File.Metadata?.Seconds ?? 0;
        if (length < 0.5)
        {
            ShowToast("This clip is too short to edit.", isError: true);
            return null;
        }

        var editor = new EditorViewModel(this, clip, returnTo, start, end);
        ShowPage(editor);

        return editor;
    }

    /// <summary>Opens Studio, for a game or at a moment in a clip.</summary>
    internal StudioViewModel OpenStudio(string? gameName = null, ClipItemViewModel? clip = null, double seconds = 0)
    {
        // Studio gets the current page as the page to go back to.
        var studio = new StudioViewModel(this, CurrentPage, gameName, clip, seconds);
        ShowPage(studio);

        return studio;
    }

    public bool IsSharing
    {
        get => _isSharing;
        private set => Set(ref _isSharing, value);
    }

    /// <summary>
    /// False when there is no engine, as in a preview, as well as when the engine reports the
    /// command was not sent.
    /// </summary>
    internal bool SendEngineCommand(string line) => _engine?.SendCommand(line) ?? false;

    /// <summary>The title of the live recording.</summary>
    internal string? RecordingLabel => IsRecording ? _recording!.Label : null;

    /// <summary>What the side panel shows about the squad.</summary>
    public string? SquadStatus => Squad.SidebarText;
    public bool HasSquadStatus => SquadStatus is not null;
    internal void RaiseSquadStatus()
    {
        Raise(nameof(SquadStatus));
        Raise(nameof(HasSquadStatus));
    }

    public string SidePanelHotkey => DesktopSettings.SidePanelHotkey;
    public string ClipsFolder => _library?.Folder ?? AppPaths.DefaultClipsDir;

    /// <summary>
    /// Both parts are needed: a recording event alone does not count while the engine isn't
    /// Running.
    /// </summary>
    public bool IsRecording => _recording is not null && _engineState == EngineState.Running;
    public bool IsEngineRunning => _engineState is EngineState.Starting or EngineState.Running;
    public bool HasEngineProblem => _engineProblem is not null;
    public string? EngineProblem => _engineProblem;

    /// <summary>
    /// Order matters: a game away is checked before long recording, so a paused long recording
    /// reads PAUSED; states other than Running fall through to their own labels.
    /// </summary>
    public string StatusEyebrow => _engineState switch
    {
        EngineState.Running when IsRecording && _gameAway => "PAUSED · GAME NOT FOUND",
        EngineState.Running when IsLongRecording => "LIVE · LONG RECORDING " + LongRecordingTime,
        EngineState.Running when IsRecording => "LIVE · REPLAY BUFFER ON",
        EngineState.Running => "ENGINE READY",
        EngineState.Starting => "STARTING",
        EngineState.Missing => "ENGINE NOT FOUND",
        EngineState.Unsupported => "WINDOWS ONLY",
        _ => "ENGINE STOPPED"
    };

    /// <summary>
    /// A desktop recording has its own wording; other recordings are named by their label.
    /// </summary>
    public string StatusTitle => _engineState switch
    {
        EngineState.Running when IsRecording && _recording!.Label == "Desktop" => "Recording your desktop",
        EngineState.Running when IsRecording => "Recording " + _recording!.Label,
        EngineState.Running when _detectedGame is not null => _detectedGame + " detected",
        EngineState.Running => "Waiting for a game",
        EngineState.Starting => "Starting the engine…",
        _ => "Not recording"
    };

    public string StatusDetail
    {
        get
        {
            // An engine problem message overrides every other detail.
            if (_engineProblem is not null) return _engineProblem;
            if (IsRecording && _gameAway)
                return "Another window is in front, so only a Game Not Found card is recorded until you're back in " + _recording!.Label + ".";
            if (IsRecording)
            {
                var r = _recording!;
                // For example 1920×1080 · 60 fps, then codec, bitrate and encoder, all as reported
                // in the RecordingStarted event.
                return $"{r.Width}×{r.Height} · {r.Fps} fps · {r.Codec} {r.Mbps} Mbps · {r.Encoder}";
            }

            return _engineState == EngineState.Running
                ? "Launch a supported game and recording starts on its monitor by itself."
                : "Clips can't be saved until the engine is running.";
        }
    }

    /// <summary>
    /// The brush is looked up by resource key in the priority recording, running, starting, idle;
    /// Gray is used if the key isn't found.
    /// </summary>
    public IBrush StatusBrush => (IBrush?)(Application.Current!.FindResource(
        IsRecording ? "RecordBrush"
        : _engineState == EngineState.Running ? "SuccessBrush"
        : _engineState == EngineState.Starting ? "WarnBrush"
        : "IdleBrush")) ?? Brushes.Gray;

    /// <summary>
    /// Long recording is checked first; IsLongRecording already requires IsRecording, so it never
    /// shows when the engine has stopped.
    /// </summary>
    public string SidebarStatus => IsLongRecording ? "Long recording " + LongRecordingTime :
        IsRecording ? "Recording" :
        _engineState switch
        {
            EngineState.Starting => "Starting…",
            EngineState.Running => "Engine ready",
            _ => "Engine stopped"
        };

    /// <summary>
    /// Example: Hotkey "F9" and ClipSeconds 30 give "F9 saves the last 30 s".
    /// </summary>
    public string SaveHint => $"{Hotkey} saves the last {ClipSeconds} s";

    /// <summary>True while a whole-session recording is running, started by the hotkey or the footer button.</summary>
    public bool IsLongRecording => _longRecordingSince is not null && IsRecording;

    /// <summary>How long it's been running, shown on the button rather than as a separate thing to read.</summary>
    public string LongRecordingTime => _longRecordingSince is { } since ? Format.Duration(DateTime.Now - since) : "";

    public string LongRecordingButton => IsLongRecording
        ? "Stop · " + LongRecordingTime
        : "Long recording";

    public string LongRecordingHint => IsLongRecording
        ? RecordHotkey + " stops it. Moments are still marked."
        : RecordHotkey + " records until pressed again";

    /// <summary>
    /// LongRecordingHint includes this hotkey, so a change raises every long-recording property.
    /// </summary>
    public string RecordHotkey
    {
        get => _recordHotkey;
        private set { if (Set(ref _recordHotkey, value)) RaiseLongRecording(); }
    }
    /// <summary>
    /// Each setter raises the derived text that reads it only when the value actually changed.
    /// </summary>
    public string Hotkey { get => _hotkey; private set { if (Set(ref _hotkey, value)) Raise(nameof(SaveHint)); } }
    public int ClipSeconds { get => _clipSeconds; private set { if (Set(ref _clipSeconds, value)) Raise(nameof(SaveHint)); } }
    public int BufferSeconds { get => _bufferSeconds; private set { if (Set(ref _bufferSeconds, value)) Raise(nameof(BufferText)); } }
    public string BufferText => $"{BufferSeconds} s";

    public int ClipsToday { get => _clipsToday; private set => Set(ref _clipsToday, value); }
    public string LibrarySize => Format.Bytes(_libraryBytes);
    public int ClipCount => Clips.Count;
    public string GamesSupported => Games.Count.ToString();
    /// <summary>
    /// Shows installed games once a scan is known, else the number of supported games.
    /// </summary>
    public string GamesStat => _gameScan.Known ? GamesInstalled.ToString() : GamesSupported;
    public bool HasClips => Clips.Count > 0;
    public bool HasNoClips => Clips.Count == 0;
    public bool HasFilteredClips => FilteredClips.Count > 0;
    public bool HasMatches => Matches.Count > 0;

    /// <summary>
    /// The choice is persisted through the debounced save, and ShowClipsGrid is raised as its
    /// inverse.
    /// </summary>
    public bool ShowMatches
    {
        get => _showMatches;
        set
        {
            if (!Set(ref _showMatches, value)) return;
            Raise(nameof(ShowClipsGrid));
            DesktopSettings.ShowMatches = value;
            SaveDesktopSettingsSoon();
        }
    }

    public bool ShowClipsGrid => !_showMatches;
    public string StorageText =>
        _freeSpace is null ? LibrarySize : LibrarySize + " · " + _freeSpace + " free";
    /// <summary>
    /// Null becomes AllGames; any change refilters the clips and matches.
    /// </summary>
    public string Filter
    {
        get => _filter;
        set { if (Set(ref _filter, value ?? AllGames)) ApplyFilter(); }
    }
    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) ApplyFilter(); }
    }
    public string? Toast
    {
        get => _toast;
        private set { if (Set(ref _toast, value)) Raise(nameof(HasToast)); }
    }
    public bool HasToast => _toast is not null;
    public bool ToastIsError { get => _toastIsError; private set => Set(ref _toastIsError, value); }

    public string Version { get; }

    /// <summary>
    /// Stopping and starting the timer gives each new toast the full four seconds.
    /// </summary>
    public void ShowToast(string text, bool isError = false)
    {
        ToastIsError = isError;
        Toast = text;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    public Task StopEngineAsync() => _engine?.StopAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Pulls the edited settings from Settings before the restart, so the hotkey, clip lengths,
    /// squad clip window and watched folder update at once; in a preview there is no engine and
    /// nothing happens.
    /// </summary>
    internal async Task RestartEngineAsync()
    {
        if (_engine is null) return;

        var settings = Settings.ToEngineSettings();
        Hotkey = settings.SaveHotkey;
        RecordHotkey = settings.RecordHotkey;
        ClipSeconds = settings.ClipSeconds;
        BufferSeconds = settings.BufferSeconds;
        Squad.SetClipWindow(settings.ClipBeforeSeconds, settings.ClipAfterSeconds);
        _library?.Watch(settings.OutputDir);
        Raise(nameof(ClipsFolder));

        await _engine.RestartAsync();
    }

    /// <summary>
    /// A false result from the engine, or no engine, gives an error toast; success is shown later
    /// through the LongRecordingStarted event.
    /// </summary>
    private void ToggleLongRecording()
    {
        if (_engine?.ToggleLongRecording() ?? false) return;

        ShowToast("The engine isn't running, so nothing can be recorded.", isError: true);
    }

    private void RaiseLongRecording()
    {
        Raise(nameof(IsLongRecording));
        Raise(nameof(LongRecordingTime));
        Raise(nameof(LongRecordingButton));
        Raise(nameof(LongRecordingHint));
        Raise(nameof(StatusEyebrow));
        Raise(nameof(SidebarStatus));
    }

    /// <summary>
    /// The one-second timer runs only while a start time is set; RaiseLongRecording refreshes all
    /// the texts that read it.
    /// </summary>
    private void SetLongRecording(DateTime? since)
    {
        _longRecordingSince = since;
        if (since is null) _longRecordingTimer.Stop();
        else _longRecordingTimer.Start();
        RaiseLongRecording();
    }

    /// <summary>
    /// A successful save is reported later by the engine's ClipSaved event, not here.
    /// </summary>
    private void SaveClip()
    {
        if (_engine?.SaveClip() ?? false) return;

        ShowToast("The engine isn't running, so there's nothing to save.", isError: true);
    }

    /// <summary>
    /// Only on Windows with a nonzero window handle from Dialogs; everywhere else this returns
    /// false and callers fall back.
    /// </summary>
    private bool CopyToClipboard(string path)
    {
        if (OperatingSystem.IsWindows() && Dialogs?.WindowHandle is { } hwnd and not 0)
            return Win32.CopyFilesToClipboard(hwnd, [path]);

        return false;
    }

    private void CopyClip(ClipItemViewModel clip)
    {
        if (!CopyToClipboard(clip.Path))
        {
            ShowToast("Couldn't put the clip on the clipboard.", isError: true);
            return;
        }

        // The limit is in decimal megabytes: with ShareLimitMb 10 the threshold is 10,000,000
        // bytes, so a 12,000,000-byte clip gets the warning.
        var limitMb = DesktopSettings.ShareLimitMb;
        ShowToast(clip.File.Bytes > limitMb * 1_000_000L
            ? $"Clip copied ({clip.Size}). That's over {limitMb} MB, so for Discord use Share instead."
            : "Clip copied. Paste it into Discord, a chat or a folder.");
    }

    private async Task ShareClipAsync(ClipItemViewModel clip)
    {
        // IsSharing allows one share copy at a time; the finally block clears it on success and
        // failure alike.
        if (IsSharing)
        {
            ShowToast("Still making the last share copy…");
            return;
        }

        IsSharing = true;
        var limitMb = DesktopSettings.ShareLimitMb;
        try
        {
            ShowToast($"Making a copy under {limitMb} MB…");
            // Progress<int> runs its handler on the context it was created on, here the UI thread,
            // so each percentage update can show a toast.
            var progress = new Progress<int>(p => ShowToast($"Making a copy under {limitMb} MB… {p}%"));

            var (path, megabytes) = await ClipSharing.MakeShareCopyAsync(clip.Path, limitMb, progress);

            AddActivity(ActivityKind.Clip, $"Made a {megabytes:0.0} MB share copy of a {clip.Game} clip");

            // When the clipboard copy is not possible, the file is shown in its folder instead.
            if (CopyToClipboard(path))
                ShowToast($"Copied a {megabytes:0.0} MB version. Paste it into Discord with Ctrl+V.");
            else
            {
                ShowToast($"Saved a {megabytes:0.0} MB version to share.");
                Shell.ShowInFolder(path);
            }
        }
        catch (ShareFailedException error)
        {
            ShowToast(error.Message, isError: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowToast("Couldn't make the share copy: " + error.Message, isError: true);
        }
        finally
        {
            IsSharing = false;
        }
    }

    /// <summary>A file handed to the app or dropped on it: a detection pack installs, anything else is a clip.</summary>
    internal Task ImportFileAsync(string path) => DetectionPacks.IsPackFile(path) ? ImportPackAsync(path) : ImportClipAsync(path);

    /// <summary>Bring in another player's clip.</summary>
    internal async Task ImportClipAsync(string? path)
    {
        // Dialogs is needed even when a path is given, because the destination folder is always
        // picked.
        if (Dialogs is null) return;

        path ??= await Dialogs.PickClipAsync();
        if (path is null || !File.Exists(path)) return;

        // Already in the library, so there is nothing to import.
        var known = Clips.FirstOrDefault(c => string.Equals(c.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        if (known is not null)
        {
            OpenPlayer(known);
            return;
        }

        // The suggested folder is the first remembered import folder that still exists, else
        // "Shared with me" inside the clips folder.
        var fallback = DesktopSettings.ImportFolders.FirstOrDefault(Directory.Exists)
            ?? Path.Combine(ClipsFolder, "Shared with me");
        var folder = await Dialogs.PickFolderAsync("Choose where to keep this clip", fallback);
        if (folder is null) return;

        string imported;
        try
        {
            // Copies off the UI thread; only file and access errors are caught.
            imported = await Task.Run(() => ClipSharing.Import(path, folder));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ShowToast("Couldn't import the clip: " + error.Message, isError: true);
            return;
        }

        // The folder is remembered before the rescan, so it is already in ExtraFolders and the
        // scan can find the imported file.
        RememberImportFolder(folder);
        await RefreshClipsAsync();

        var clip = Clips.FirstOrDefault(c => string.Equals(c.Path, imported, StringComparison.OrdinalIgnoreCase));
        // TrimEnd keeps a trailing separator from emptying the name: "D:\Clips\Shared\" gives
        // "Shared".
        ShowToast("Clip added to " + Path.GetFileName(folder.TrimEnd('\\', '/')));
        AddActivity(ActivityKind.Clip, "Imported " + Path.GetFileName(imported));
        if (clip is not null) OpenPlayer(clip);
    }

    /// <summary>
    ///     Install a detection pack someone else made, then restart the engine so it reads it.
    /// </summary>
    internal async Task ImportPackAsync(string? path)
    {
        // A given path works without dialogs; without a path a picker is needed.
        if (Dialogs is null && path is null) return;

        path ??= await Dialogs!.PickPackAsync();
        if (path is null || !File.Exists(path)) return;

        // The preview refuses only after a file was chosen, so the user sees why nothing was
        // installed.
        if (!IsLive)
        {
            ShowToast("Detection packs can't be installed in the preview.", isError: true);
            return;
        }

        DetectionPack pack;
        bool rulesKept;
        try
        {
            pack = await Task.Run(() => DetectionPacks.Read(path));
            // Reading and installing run off the UI thread; Install reports whether the user's own
            // rules for that game were set aside.
            rulesKept = await Task.Run(() => DetectionPacks.Install(pack,
                DetectionIni.LoadUser(), AppPaths.DataDir));
        }
        catch (Exception error) when (error is PackException or IOException or UnauthorizedAccessException)
        {
            ShowToast("Couldn't install " + Path.GetFileName(path) + ": " + error.Message, isError: true);
            return;
        }

        // An empty author leaves out the "by" part.
        var by = pack.Manifest.Author.Length > 0 ? " by " + pack.Manifest.Author : "";
        ShowToast($"Installed the detection pack for {pack.Manifest.Name}{by}: {pack.Summary}."
                  + (rulesKept ? " Your own rules for it were saved in detection.before-pack.ini." : ""));
        AddActivity(ActivityKind.Info, "Installed the detection pack for " + pack.Manifest.Name);
        foreach (var warning in pack.Warnings) AddActivity(ActivityKind.Warning, "Detection pack: " + warning);

        // detection.ini is only read when the engine starts.
        await RestartEngineAsync();
    }

    /// <summary>
    /// Keeps a most-recent-first list without duplicates, compared case-insensitively, capped at
    /// eight: [A, B] after picking b becomes [b, A].
    /// </summary>
    private void RememberImportFolder(string folder)
    {
        var folders = DesktopSettings.ImportFolders;
        folders.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
        folders.Insert(0, folder);
        if (folders.Count > 8) folders.RemoveRange(8, folders.Count - 8);

        // New clips in any of them show up just like clips in the main library.
        if (_library is not null) _library.ExtraFolders = [.. folders];
        // Saved at once rather than through the debounced save.
        SaveDesktopSettings();
    }

    /// <summary>Called by save-on-change settings: a burst of toggling becomes one write.</summary>
    internal void SaveDesktopSettingsSoon()
    {
        // Restarting the timer on each call pushes the write to one second after the last call.
        _saveDesktopTimer.Stop();
        _saveDesktopTimer.Start();
    }

    /// <summary>Called when leaving Settings: there is no reason to wait out the delay once.</summary>
    internal void SaveDesktopSettingsNow()
    {
        _saveDesktopTimer.Stop();
        SaveDesktopSettings();
    }

    private void SaveDesktopSettings()
    {
        // A preview never writes settings.
        if (!IsLive) return;
        try
        {
            DesktopSettings.Save();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Settings are not worth a dialog; the next change writes them again.
        }
    }

    /// <summary>
    /// File, access and cancellation failures become an error toast; the wording on success depends
    /// on the platform.
    /// </summary>
    private void DeleteClip(ClipItemViewModel clip)
    {
        try
        {
            Shell.Delete(clip.Path);
            ShowToast(OperatingSystem.IsWindows() ? "Moved to the Recycle Bin" : "Clip deleted");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            ShowToast("Couldn't delete the clip: " + error.Message, isError: true);
        }
    }

    /// <summary>
    /// Any state other than Running ends everything tied to a session: recording, detected game,
    /// long recording, live match, notices and squad state, and UpdateGames clears the running
    /// flags.
    /// </summary>
    private void OnEngineState(EngineState state, string? message)
    {
        _engineState = state;
        _engineProblem = message;
        if (state != EngineState.Running)
        {
            _recording = null;
            _detectedGame = null;
            SetLongRecording(null);
            Records.StartLiveMatch(null);
            _notices.Reset();
            Squad.OnEngineStopped();
            UpdateGames();
        }
        // A state message is also logged as an error in the activity feed.
        if (message is not null) AddActivity(ActivityKind.Error, message);
        RaiseStatus();
    }

    /// <summary>
    /// Squad sees every event first; after the switch the games and all status text are always
    /// refreshed, so each case only updates fields.
    /// </summary>
    private void OnEngineEvent(EngineEvent e)
    {
        Squad.OnEngineEvent(e);
        switch (e)
        {
            case EngineStarted:
                AddActivity(ActivityKind.Info, "Engine started");
                break;
            case SupportedGames { Names: var names }:
                SetSupportedGames(names);
                break;
            // The engine can report an output folder other than the one in settings, so the
            // library switches to watching it.
            case ClipsFolder folder:
                _library?.Watch(folder.Path);
                Raise(nameof(ClipsFolder));
                break;
            case SaveHotkey keys:
                Hotkey = keys.Hotkey;
                ClipSeconds = keys.ClipSeconds;
                break;
            case GameDetected game:
                _detectedGame = game.Game;
                AddActivity(ActivityKind.Info, game.Game + " detected");
                break;
            case GameClosed game:
                if (_detectedGame == game.Game) _detectedGame = null;
                AddActivity(ActivityKind.Info, game.Game + " closed");
                break;
            case RecordingStarted recording:
                _recording = recording;
                _gameAway = false;
                // A desktop recording starts no live match.
                Records.StartLiveMatch(recording.Label == "Desktop" ? null : recording.Label);
                _notices.Reset();
                AddActivity(ActivityKind.Recording,
                    $"Recording {recording.Label} at {recording.Width}×{recording.Height}, {recording.Fps} fps");
                break;
            case RecordingStopped:
                _recording = null;
                _gameAway = false;
                SetLongRecording(null);
                Records.StartLiveMatch(null);
                _notices.Reset();
                // A finished recording can change the records, so they are rebuilt.
                _ = RefreshRecordsAsync();
                break;
            case RecordHotkey keys:
                RecordHotkey = keys.Hotkey;
                break;
            case GameAway:
                _gameAway = true;
                break;
            case GameBack:
                _gameAway = false;
                break;
            case LongRecordingStarted started:
                // The start time is the local clock when the event arrives, used only for the
                // elapsed-time display.
                SetLongRecording(DateTime.Now);
                AddActivity(ActivityKind.Recording, "Long recording started in " + started.Game);
                ShowToast("Long recording · " + RecordHotkey + " to stop");
                break;
            case LongRecordingStopped stopped:
                SetLongRecording(null);
                // A null reason is a normal stop with a save still to come; a reason means it
                // stopped early and shows as an error.
                ShowToast(stopped.Reason is null ? "Saving the long recording…" : "Long recording stopped: " + stopped.Reason,
                    isError: stopped.Reason is not null);
                break;
            case LongRecordingSaved { Path: var path, Seconds: var seconds, Megabytes: var megabytes }:
                // Megabytes are turned into bytes with 1024 × 1024, so 1.5 becomes 1,572,864 bytes
                // before formatting.
                Notify(NoticeKind.Clip, "Long recording saved",
                    Format.Duration(TimeSpan.FromSeconds(seconds)) + " · " + Format.Bytes((long)(megabytes * 1024 * 1024)),
                    ClipTarget(path), $"Saved a {Format.Duration(TimeSpan.FromSeconds(seconds))} long recording ({Format.Bytes((long)(megabytes * 1024 * 1024))})",
                    ActivityKind.Clip);
                _ = RefreshClipsAsync();
                break;
            case ScoreboardRead read:
                Records.SetLiveScoreboard(read.Game, read.Stats);
                break;
            case JournalNoted { Game: var game, Note: var note }:
                // Only these four notes become moment activity; every note restarts the journal
                // debounce.
                if (note is "extracted" or "died" or "failed" or "left")
                    AddActivity(ActivityKind.Moment, JournalNoted.Describe(note) + " in " + game);
                OnJournalNoted();
                break;
            // This case must come before the general ClipSaved case, since both patterns match a
            // clip saved event.
            case ClipSaved { Path: var saved } when ClipMetadataFile.ReadSidecar(saved)?.Trigger == "squad":
                // A squad clip gets no notice, but the library list is still reloaded.
                _ = RefreshClipsAsync();
                break;
            case ClipSaved { Path: var path, Seconds: var seconds, Megabytes: var megabytes }:
                var sidecar = ClipMetadataFile.ReadSidecar(path);
                var title = sidecar?.Title;
                // A game recording's label prefixes the notice; a desktop recording or no
                // recording adds nothing.
                var by = _recording?.Label is { } label and not "Desktop" ? label + " · " : "";
                // With no title, 30.4 s and 45.67 MB while recording a game called X, the text is
                // "X · 30 s · 45.7 MB".
                Notify(NoticeKind.Clip, "Clip saved",
                    string.IsNullOrEmpty(title) ? $"{by}{seconds:0} s · {megabytes:0.0} MB" : $"{by}{title} · {seconds:0} s",
                    ClipTarget(path), $"Saved a {seconds:0} s clip ({megabytes:0.0} MB)", ActivityKind.Clip);
                _ = RefreshClipsAsync();
                break;
            case MomentDetected moment:
                AddActivity(ActivityKind.Moment, EventKinds.Label(moment.Type) + " in " + moment.Game);

                // The best kill count is read before the moment is added, so the notice logic can
                // compare the live count with the earlier record.
                var before = Records.BestKills(moment.Game);
                Records.AddLiveMoment(moment.Game, moment.Type);
                // A notice shows only when the notice logic claims the moment, game notifications
                // are on, moment notices are allowed and a recording is running.
                if (_notices.OnMoment(moment.Type, DateTime.UtcNow, Records.LiveKillCount, before) is { } claimed
                    && DesktopSettings.GameNotifications && Notifications.Allows(NoticeKind.Moment) && IsRecording)
                    GameNoticeRequested?.Invoke(claimed);
                break;
        }

        UpdateGames();
        RaiseStatus();
    }

    /// <summary>
    /// The same names in the same order change nothing; otherwise the list is rebuilt and install
    /// flags are reapplied from a new scan, or from the last scan in a preview.
    /// </summary>
    internal void SetSupportedGames(IEnumerable<string> names)
    {
        var names2 = names.ToList();
        if (names2.SequenceEqual(Games.Select(g => g.Name))) return;

        Games.Clear();
        foreach (var name in names2) Games.Add(new GameItemViewModel(name, Palettes.IndexFor(name)));
        UpdateGames();
        Raise(nameof(GamesSupported));

        // Find out which of the supported games are actually installed.
        if (IsLive)
            _ = ScanGamesAsync();
        else
            ApplyGameScan(_gameScan);
    }

    /// <summary>
    /// Each game's executables come from the built-in list, else the user's detection.ini, else
    /// none; a failed scan leaves the previous scan in place.
    /// </summary>
    private async Task ScanGamesAsync()
    {
        var user = DetectionIni.LoadUser().Games
            .ToDictionary(g => g.Name, g => g.Executables, StringComparer.OrdinalIgnoreCase);
        var targets = Games
            .Select(g => new GameTarget(g.Name, GameLibrary.Executables.GetValueOrDefault(g.Name) ?? user.GetValueOrDefault(g.Name) ?? []))
            .ToList();
        GameScan scan;
        try
        {
            scan = await Task.Run(() => GameLibrary.Scan(targets));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return;
        }
        ApplyGameScan(scan);

        // Box art for every supported game, and for the games of the clips in the library.
        try
        {
            // Art is loaded for supported games and for games of library clips, skipping empty
            // names; failures are ignored.
            await GameArt.LoadAsync(
                Games.Select(g => g.Name).Concat(Clips.Select(c => c.Game)).Where(n => n.Length > 0),
                scan, DesktopSettings.GameArtOnline);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    internal void ApplyGameScan(GameScan scan)
    {
        _gameScan = scan;
        foreach (var game in Games)
        {
            var install = scan.Find(game.Name);
            // A game not found in the scan gets no store.
            game.IsInstalled = scan.IsInstalled(game.Name);
            game.Store = install?.Store;
        }
        UpdateShownGames();
    }

    public bool ShowAllGames
    {
        get => _showAllGames;
        set
        {
            if (!Set(ref _showAllGames, value)) return;
            DesktopSettings.ShowAllGames = value;
            SaveDesktopSettingsSoon();
            UpdateShownGames();
        }
    }

    /// <summary>
    /// The games the games page shows: the installed ones, a game that's running
    /// right now even if it's installed somewhere we didn't search, or everything.
    /// </summary>
    private void UpdateShownGames()
    {
        // A game shows if all games are wanted, it is installed, or it is running now. The list is
        // rebuilt only when membership or order differs, compared by reference, but the counts are
        // raised either way.
        var shown = Games.Where(g => ShowAllGames || g.IsInstalled || g.IsRunning).ToList();
        if (!shown.SequenceEqual(ShownGames))
        {
            ShownGames.Clear();
            foreach (var game in shown) ShownGames.Add(game);
        }
        Raise(nameof(GamesInstalled));
        Raise(nameof(GamesInstalledText));
        Raise(nameof(HiddenGamesText));
        Raise(nameof(HasHiddenGames));
        Raise(nameof(GamesStat));
    }

    public ObservableCollection<GameItemViewModel> ShownGames { get; } = [];

    public int GamesInstalled => Games.Count(g => g.IsInstalled);

    public string GamesInstalledText => _gameScan.Known
        ? $"Installed, of {Games.Count} supported"
        : "Games detected automatically";

    /// <summary>
    /// Stays false until a scan is known, so the "show hidden" option only appears after one.
    /// </summary>
    public bool HasHiddenGames => _gameScan.Known && Games.Any(g => !g.IsInstalled);
    public string HiddenGamesText
    {
        get
        {
            // For example, three supported games not installed give "Show the 3 supported games
            // that aren't installed".
            var count = Games.Count(g => !g.IsInstalled);
            return count == 1
                ? "Show the 1 supported game that isn't installed"
                : $"Show the {count} supported games that aren't installed";
        }
    }

    private void UpdateGames()
    {
        // The shown games include a running one, so that list is redone when the running game changes.
        var membershipChanged = false;
        foreach (var game in Games)
        {
            // Compared before the assignment: if the detected game becomes A, game A's old false
            // differs from the new true, so the shown games are redone.
            membershipChanged |= game.IsRunning != (game.Name == _detectedGame);
            game.IsRunning = game.Name == _detectedGame;
            game.IsRecording = IsRecording && _recording!.Label == game.Name;
            // Clip counts match game names case-insensitively.
            game.ClipCount = Clips.Count(c => string.Equals(c.Game, game.Name, StringComparison.OrdinalIgnoreCase));
        }
        if (membershipChanged) UpdateShownGames();
    }

    internal void Notify(NoticeKind kind, string title, string text, string? target = null, string? activity = null,
        ActivityKind activityKind = ActivityKind.Info)
    {
        // The activity line is logged whether or not this kind of notice is allowed.
        if (activity is not null) AddActivity(activityKind, activity);

        // Every notice is added to the list; the pop-up and the desktop notice follow only when
        // its kind is allowed.
        var notice = Notifications.Add(kind, title, text, target);
        if (!Notifications.Allows(kind)) return;

        Notifications.PopUp(notice);

        // While recording, the desktop notice only shows if game notifications are on.
        if (!IsRecording || DesktopSettings.GameNotifications) NoticeRequested?.Invoke(title, text);
    }

    /// <summary>
    /// The "clip:" prefix lets OpenNotice tell a clip path from a page name.
    /// </summary>
    private static string ClipTarget(string path) => "clip:" + path;

    /// <summary>Open what a notice is about: the clip, where there is one, or its page.</summary>
    private void OpenNotice(NoticeItem notice)
    {
        // "clip:C:\x.mp4" yields "C:\x.mp4" after the five-character prefix; a clip in the library
        // opens, a file outside it is shown in its folder, and unknown targets only bring up the
        // window.
        switch (notice.Target)
        {
            case { } path when path.StartsWith("clip:", StringComparison.Ordinal):
                var filePath = path["clip:".Length..];
                var clip = Clips.FirstOrDefault(c => string.Equals(c.Path, filePath, StringComparison.OrdinalIgnoreCase));
                if (clip is not null) OpenPlayer(clip);
                else if (File.Exists(filePath)) Shell.ShowInFolder(filePath);
                else ShowToast("That clip isn't in your library anymore.", isError: true);
                break;
            case "friends":
                GoToCommand.Execute(Page.Friends);
                break;
            case "squad":
                GoToCommand.Execute(Page.Squad);
                break;
            case "cloud":
                GoToCommand.Execute(Page.Cloud);
                break;
            case "plan" or "updates":
                GoToCommand.Execute(Page.Settings);
                break;
        }

        ShowMainWindowRequested?.Invoke();
    }

    /// <summary>One notice when a paid plan has got close to its renewal date, once per renewal date.</summary>
    private void CheckRenewal()
    {
        // Only a plan with a renewal date gets a notice.
        if (Plan.Renews is not { } renews) return;

        var renewal = RenewalNotice.For(renews, Plan.RenewalEnding, Plan.Info.Label,
            DateTimeOffset.Now, DesktopSettings.Notices.RenewalNoticed);
        // The renewal date is stored in milliseconds and passed back on later checks, so the same
        // renewal date raises one notice.
        if (renewal is not (var title, var details)) return;

        DesktopSettings.Notices.RenewalNoticed = renews.ToUnixTimeMilliseconds();
        SaveDesktopSettingsSoon();
        Notify(NoticeKind.Subscription, title, details, "plan", details);
    }

    /// <summary>
    /// Switching the feed to notices marks them all read; ActivityShowsAll is its inverse for the
    /// other tab's binding.
    /// </summary>
    public bool ActivityShowsNotices
    {
        get => _activityShowsNotices;
        set
        {
            if (!Set(ref _activityShowsNotices, value)) return;
            Raise(nameof(ActivityShowsAll));
            if (value) Notifications.MarkAllRead();
        }
    }

    public bool ActivityShowsAll { get => !_activityShowsNotices; set => ActivityShowsNotices = !value; }

    private bool _activityShowsNotices;

    /// <summary>
    /// Newest entries go first; a moment is also added to RecentMoments, which keeps four.
    /// </summary>
    internal void AddActivity(ActivityKind kind, string text, DateTime? time = null)
    {
        var item = new ActivityItem(time ?? DateTime.Now, kind, text);
        Activity.Insert(0, item);
        while (Activity.Count > MaxActivity) Activity.RemoveAt(Activity.Count - 1);

        if (kind != ActivityKind.Moment) return;

        RecentMoments.Insert(0, item);
        while (RecentMoments.Count > 4) RecentMoments.RemoveAt(RecentMoments.Count - 1);
        Raise(nameof(HasRecentMoments));
    }

    /// <summary>
    /// The scan runs on the thread pool and SetClips then runs on the UI thread.
    /// </summary>
    internal async Task RefreshClipsAsync()
    {
        if (_library is null) return;

        var scanned = await Task.Run(_library.Scan);

        // Touch the observable clip list only from the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() => SetClips(scanned));
    }

    /// <summary>
    /// Rebuilds Clips in scan order, reusing view models by path, then the recent clips, filters,
    /// storage figures, filtered lists and game counts, and finally starts a records rebuild.
    /// </summary>
    internal void SetClips(IReadOnlyList<ClipFile> files)
    {
        // Keep the same view model for a clip that is still on disk, so its loaded
        // thumbnail survives a rescan instead of flashing back to the gradient.
        var existing = Clips.ToDictionary(c => c.Path, StringComparer.OrdinalIgnoreCase);

        Clips.Clear();
        foreach (var file in files)
        {
            if (existing.TryGetValue(file.Path, out var clip)) clip.File = file;
            else
            {
                clip = new ClipItemViewModel(file, Palettes.IndexFor(file.Game), this);
                _ = LoadThumbnailAsync(clip);
            }

            Clips.Add(clip);
        }

        RecentClips.Clear();
        foreach (var clip in Clips.Take(4)) RecentClips.Add(clip);

        var games = Clips.Select(c => c.Game).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList();
        // Walking from the end down to index 1 keeps indexes valid while removing and never
        // touches AllGames; Favorites is handled below.
        for (var i = Filters.Count - 1; i >= 1; i--)
        {
            if (Filters[i] != FavoritesFilter && !games.Contains(Filters[i], StringComparer.OrdinalIgnoreCase))
                Filters.RemoveAt(i);
        }
        foreach (var game in games)
        {
            // New game names are appended in sorted order; existing entries keep their place.
            if (!Filters.Contains(game)) Filters.Add(game);
        }
        if (Clips.Any(c => c.IsFavorite))
        {
            if (!Filters.Contains(FavoritesFilter)) Filters.Insert(1, FavoritesFilter);
        }
        else if (Filters.Remove(FavoritesFilter) && _filter == FavoritesFilter)
        {
            _filter = AllGames;
            Raise(nameof(Filter));
        }
        // Falls back if the selected game no longer has clips.
        if (!Filters.Contains(_filter)) Filter = AllGames;

        _files = files;
        // _files must be set first, since the cleanup preview plans from it.
        Settings.CleanupPreview = DescribeCleanup();

        _libraryBytes = files.Sum(f => f.Bytes);
        _freeSpace = IsLive ? FreeSpace(ClipsFolder) : null;
        // Counts clips created on today's local date.
        ClipsToday = files.Count(f => f.Created.Date == DateTime.Today);

        ApplyFilter();
        UpdateGames();

        Raise(nameof(LibrarySize));
        Raise(nameof(StorageText));
        Raise(nameof(ClipCount));
        Raise(nameof(HasClips));
        Raise(nameof(HasNoClips));

        _ = RefreshRecordsAsync();
    }

    /// <summary>Recordings shown in preview builds; a live build reads them from disk instead.</summary>
    internal IReadOnlyList<Timeline>? SampleTimelines { get; set; }

    /// <summary>
    /// The file list and a copy of the kill log are taken before any await, so later changes don't
    /// affect this build; a preview builds synchronously from SampleTimelines.
    /// </summary>
    internal async Task RefreshRecordsAsync()
    {
        var files = _files;
        var logged = new Dictionary<string, int>(DesktopSettings.JournalPlayerKills);
        var generation = ++_recordsGeneration;

        if (!IsLive)
        {
            Records.SetBook(PlayerRecords.Build(SampleTimelines, files));
            Journal.SetBook(Services.Journal.Build(SampleTimelines ?? [], logged, files));
            return;
        }

        var (book, books) = await Task.Run(() =>
        {
            var timelines = Timeline.LoadAll(Timeline.Folder);
            return (PlayerRecords.Build(timelines, files), Services.Journal.Build(timelines, logged, files));
        });

        if (generation != _recordsGeneration) return; // a newer scan has overtaken this one.
        Records.SetBook(book);
        Journal.SetBook(books);
    }

    /// <summary>Open a run's clip, if it was kept.</summary>
    private void OpenJournalClip(ClipFile file)
    {
        var clip = Clips.FirstOrDefault(c => string.Equals(c.Path, file.Path, StringComparison.OrdinalIgnoreCase));
        if (clip is not null) OpenPlayer(clip);
    }

    /// <summary>
    /// The change can be negative: 2 logged kills plus -2 gives 0, which removes the run's entry.
    /// </summary>
    private void LogJournalPlayerKills(string runId, int by)
    {
        var total = DesktopSettings.JournalPlayerKills.GetValueOrDefault(runId) + by;
        if (total == 0) DesktopSettings.JournalPlayerKills.Remove(runId);
        else DesktopSettings.JournalPlayerKills[runId] = total;
        SaveDesktopSettingsSoon();

        _ = RefreshRecordsAsync();
    }

    /// <summary>
    /// Restarts the two-second wait so a burst of notes gives one rebuild.
    /// </summary>
    private void OnJournalNoted()
    {
        _journalTimer.Stop();
        _journalTimer.Start();
    }

    private static async Task LoadThumbnailAsync(ClipItemViewModel clip)
    {
        // Requests a 480 size thumbnail; a null result leaves the clip without one.
        var image = await Thumbnails.LoadAsync(clip.Path, 480);
        if (image is not null)
        {
            await Dispatcher.UIThread.InvokeAsync(() => clip.Thumbnail = image);
        }
    }

    private void ApplyFilter()
    {
        FilteredClips.Clear();
        foreach (var clip in Clips)
        {
            // Favorites keeps only starred clips; a game filter matches the game
            // case-insensitively; AllGames passes everything.
            if (_filter == FavoritesFilter ? !clip.IsFavorite
                : _filter != AllGames && !string.Equals(clip.Game, _filter, StringComparison.OrdinalIgnoreCase))
                continue;

            // A non-empty search must appear in the title, the time text or the summary, ignoring
            // case.
            if (_search.Length > 0 &&
                !clip.Title.Contains(_search, StringComparison.OrdinalIgnoreCase) &&
                !clip.When.Contains(_search, StringComparison.OrdinalIgnoreCase) &&
                !clip.Summary.Contains(_search, StringComparison.OrdinalIgnoreCase))
                continue;

            FilteredClips.Add(clip);
        }

        Matches.Clear();
        // Grouping works on files, so this lookup maps each grouped file back to its existing view
        // model; a match of files A and B gets A's and B's view models.
        var byPath = FilteredClips.ToDictionary(c => c.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var match in MatchGrouping.Group(FilteredClips.Select(c => c.File)))
        {
            Matches.Add(new MatchViewModel(match, match.Clips.Select(f => byPath[f.Path]).ToList()));
        }

        Raise(nameof(HasFilteredClips));
        Raise(nameof(HasMatches));
    }

    /// <summary>Star a clip, keeping it out of the storage limit.</summary>
    private void ToggleFavorite(ClipItemViewModel clip)
    {
        // Flips the star in the sidecar; if the write fails, the flag is flipped back and nothing
        // else changes.
        var metadata = clip.File.Metadata ?? new ClipMetadata
        {
            // No sidecar (a hand added clip) - create one for it.
            Game = clip.Game,
            Trigger = "hotkey",
            Seconds = clip.File.Duration?.TotalSeconds ?? 0
        };
        metadata.Favorite = !clip.IsFavorite;

        try
        {
            ClipMetadataFile.WriteSidecar(clip.Path, metadata);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            metadata.Favorite = !metadata.Favorite;
            ShowToast("Couldn't star the clip: " + error.Message, isError: true);
            return;
        }

        // Replaces the clip's file record with one that carries the new metadata.
        clip.File = clip.File with { Metadata = metadata };
        ShowToast(metadata.Favorite ? "Added to favorites. Favorites are never cleaned up."
            : "Removed from favorites");

        // Re-set the list so the Favorites filter appears or goes away.
        SetClips([.. _files.Select(f => string.Equals(f.Path, clip.Path, StringComparison.OrdinalIgnoreCase) ? clip.File : f)]);

        // The cloud page is told of every star change that was written.
        Cloud.OnFavoriteChanged(clip);
    }

    /// <summary>
    /// Updates the clip and _files without rebuilding the lists, so filters and matches reflect it
    /// only on the next SetClips.
    /// </summary>
    internal void ClipMetadataChanged(ClipItemViewModel clip, ClipMetadata metadata)
    {
        clip.File = clip.File with { Metadata = metadata };
        _files = [.. _files.Select(f => string.Equals(f.Path, clip.Path, StringComparison.OrdinalIgnoreCase) ? clip.File : f)];
    }

    /// <summary>Cut a clip down to its highlight, saving the result beside the original rather than over it.</summary>
    internal async Task<ClipItemViewModel?> TrimClipAsync(ClipItemViewModel clip, double start, double end)
    {
        string path;
        try
        {
            // The trimmed copy is written beside the original; failures show a toast and return
            // null.
            path = await ClipEditing.TrimAsync(clip.Path, start, end);
        }
        catch (EditFailedException error)
        {
            ShowToast(error.Message, isError: true);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowToast("Couldn't trim the clip: " + error.Message, isError: true);
            return null;
        }

        await RefreshClipsAsync();
        AddActivity(ActivityKind.Clip, "Trimmed a " + clip.Game + " clip to " + Format.Duration(TimeSpan.FromSeconds(end - start)));
        ShowToast("Trimmed copy saved next to the original");

        // Null if the rescan did not find the new path.
        return Clips.FirstOrDefault(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Plans from the last scanned files, the clips and import folders and the two storage rules.
    /// </summary>
    private IReadOnlyList<ClipFile> PlanCleanup() => StorageCleanup.Plan(_files, ClipsFolder, DesktopSettings.ImportFolders,
        DateTime.Now, DesktopSettings.DeleteAfterDays, DesktopSettings.MaxLibraryGb);

    /// <summary>What the next cleanup would remove, in words, so the player can see it before it happens.</summary>
    private string? DescribeCleanup()
    {
        // Both rules at zero or below means cleanup is off, so there is no preview.
        if (DesktopSettings.DeleteAfterDays <= 0 && DesktopSettings.MaxLibraryGb <= 0) return null;

        var plan = PlanCleanup();
        return plan.Count == 0
            ? "Nothing to clean up right now. Starred clips are always kept."
            : (plan.Count == 1 ? "1 clip" : $"{plan.Count} clips") + " (" + Format.Bytes(plan.Sum(c => c.Bytes)) +
              ") will be removed at the next cleanup. Star any you want to keep.";
    }

    /// <summary>
    /// The preview text updates at once, while the actual cleanup waits out the ten-minute delay; a
    /// preview never starts the timer.
    /// </summary>
    private void OnStorageRulesChanged()
    {
        Settings.CleanupPreview = DescribeCleanup();

        // Limit changes come in a flurry while a slider is being dragged, so the cleanup waits ten minutes.
        _cleanupTimer.Stop();
        _cleanupTimer.Interval = CleanupDelay;
        if (IsLive) _cleanupTimer.Start();
    }

    /// <summary>
    /// Plans again at run time from the latest files; deletion runs off the UI thread and the list
    /// is rescanned only when something was removed.
    /// </summary>
    private async Task CleanUpAsync()
    {
        if (!IsLive) return;

        var plan = PlanCleanup();
        if (plan.Count == 0) return;

        var (removed, bytes) = await Task.Run(() => StorageCleanup.Delete(plan));
        if (removed == 0) return;

        AddActivity(ActivityKind.Info, $"Storage cleanup removed {(removed == 1 ? "1 old clip" : $"{removed} old clips")} ({Format.Bytes(bytes)})");
        await RefreshClipsAsync();
    }

    private static string? FreeSpace(string folder)
    {
        try
        {
            // Free space is read for the drive root of the full folder path; no root or a failed
            // read gives null and hides the free-space text.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return string.IsNullOrEmpty(root) ? null : Format.Bytes(new DriveInfo(root).AvailableFreeSpace);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Replay events through the same path the engine feeds live.</summary>
    internal void SimulateEngine(EngineState state, params EngineEvent[] events)
    {
        // Runs the same handlers the engine callbacks use, with no state message.
        OnEngineState(state, null);
        foreach (var e in events) OnEngineEvent(e);
    }

    /// <summary>
    /// Raises every status property and re-queries both engine commands; the overlay event fires
    /// too, since its visibility depends on recording state.
    /// </summary>
    private void RaiseStatus()
    {
        Raise(nameof(IsRecording));
        Raise(nameof(IsEngineRunning));
        Raise(nameof(HasEngineProblem));
        Raise(nameof(EngineProblem));
        Raise(nameof(StatusEyebrow));
        Raise(nameof(StatusTitle));
        Raise(nameof(StatusDetail));
        Raise(nameof(StatusBrush));
        Raise(nameof(SidebarStatus));
        RaiseLongRecording();

        SaveClipCommand.NotifyCanExecuteChanged();
        ToggleLongRecordingCommand.NotifyCanExecuteChanged();

        StatsOverlayChanged?.Invoke();
    }

    /// <summary>The tray item, so it can be on or off without opening Settings.</summary>
    internal void ToggleStatsOverlay()
    {
        // Toggles through Settings and then reads the new state back from the desktop settings.
        Settings.StatsOverlayOn = !DesktopSettings.StatsOverlay.On;
        // Say what happened, on screen: a tray click has no other way of confirming it.
        if (IsRecording)
            GameNoticeRequested?.Invoke(DesktopSettings.StatsOverlay.On ? "Stats overlay on" : "Stats overlay off");
    }

    /// <summary>
    /// Icons are looked up by resource key in the application's resources.
    /// </summary>
    private static StreamGeometry Icon(string key) => (StreamGeometry?)Application.Current!.FindResource(key)!;

    /// <summary>
    /// In a live build, sign-off is waited on for at most two seconds before the engine and library
    /// are disposed.
    /// </summary>
    public void Dispose()
    {
        Squad.Dispose();
        if (IsLive) Friends.SignOffAsync().Wait(TimeSpan.FromSeconds(2));

        _engine?.Dispose();
        _library?.Dispose();
    }
}
