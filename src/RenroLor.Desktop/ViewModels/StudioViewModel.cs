using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using System.IO;
using System.Linq;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
///     Detection studio: teach RenroLor a game's HUD. Pick a game, draw where a
///     rule should look and prove it by reading a frame of a clip. Rules already
///     shipped can be edited, or set aside for the built-in ones; games that aren't
///     there yet can be added. Everything saves to the user's detection file, and
///     the engine restarts to use it.
///
///     The studio works on a copy of a clip's own frames, separate from the
///     player, so tuning a rule doesn't disturb the rest of the app.
/// </summary>
public sealed class StudioViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly object? _returnTo;
    private readonly DetectionIni _shipped;
    private readonly DetectionIni _user;
    private bool _ownRules;
    private QualityOption _testQuality;
    public ObservableCollection<StudioGameOption> Games { get; } = [];
    public ObservableCollection<StudioRuleViewModel> Rules { get; } = [];
    public ObservableCollection<ClipItemViewModel> Sources { get; } = [];
    public ObservableCollection<RunningProgram> RunningPrograms { get; } = [];

    public System.Collections.Generic.IReadOnlyList<EventOption> Events { get; } =
        EngineSettings.AllEvents.Select(e => new EventOption(e, EventKinds.Label(e), EventKinds.Brush(e))).ToList();

    public ObservableCollection<TrackRowViewModel> Track { get; } = [];
    public ObservableCollection<MarkedClipRow> MarkedResults { get; } = [];

    internal StudioViewModel(MainViewModel main, object? returnTo, string? gameName = null,
        ClipItemViewModel? clip = null, double seconds = 0)
    {
        _main = main;
        _returnTo = returnTo;
        // Only a live app reads the detection files. Otherwise the studio works on the sample
        // rules below and a new set of changes, so nothing on disk is touched.
        _shipped = main.IsLive ? DetectionIni.LoadShipped() : DetectionIni.Parse(SampleIni);
        _user = main.IsLive ? DetectionIni.LoadUser() : DetectionIni.NewChanges();
        // The user's sample rate is saved along with their rules; the built-in one
        // is only the default, so opening the studio doesn't start rewriting it.
        _sampleMs = _user.SampleMs ?? _shipped.SampleMs ?? 250;
        PlayerNames = new PlayerNamesViewModel(AppPaths.EngineSettingsFile);
        ClipKeys = new GameClipKeysViewModel(main.IsLive,
            main.IsLive ? main.SendEngineCommand : null);
        // A rule that needs the player's own name is untestable before it's saved.
        PlayerNames.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PlayerNamesViewModel.HasSavedNames))
                RefreshRules();
        };

        // Test with the engine's own background setting, where there is one.
        var quality = main.IsLive ? EngineSettings.Load(AppPaths.EngineSettingsFile).ReadingQuality : "medium";
        // Qualities[1] is Medium. An unknown saved name gets the same quality a non-live studio
        // uses.
        _testQuality = Qualities.FirstOrDefault(q => q.Name == quality) ?? Qualities[1];

        BackCommand = new RelayCommand(Back);
        AddRuleCommand = new RelayCommand(AddRule, () => _game != null);
        DeleteRuleCommand = new RelayCommand(DeleteRule, () => _selectedRule != null);
        DuplicateRuleCommand = new RelayCommand(DuplicateRule, () => _selectedRule != null);
        DiscardCommand = new RelayCommand(Discard, () => HasUnsaved);
        ToggleFineTuneCommand = new RelayCommand(() => ShowFineTune = !ShowFineTune);
        // A step is a tenth of a second, the same precision FrameSeconds rounds to.
        FrameBackCommand = new RelayCommand(() => StepFrame(-1.0 / 10), () => HasTimeline);
        FrameForwardCommand = new RelayCommand(() => StepFrame(1.0 / 10), () => HasTimeline);
        SecondBackCommand = new RelayCommand(() => StepFrame(-1), () => HasTimeline);
        SecondForwardCommand = new RelayCommand(() => StepFrame(1), () => HasTimeline);
        PreviousMomentCommand = new RelayCommand(() => JumpMoment(-1), () => SourceMoments.Count > 0);
        NextMomentCommand = new RelayCommand(() => JumpMoment(1), () => SourceMoments.Count > 0);
        // Sound rules aren't read off a frame, so there is nothing to test them on here.
        TestCommand = new RelayCommand(() => _ = TestAsync(),
            () => _selectedRule is { IsSound: false } && HasFrameSource && !IsBusy);
        SaveCommand = new RelayCommand(() => _ = SaveAsync(), () => HasUnsaved && !IsBusy);
        LoadFrameCommand = new RelayCommand(() => _ = LoadFrameAsync(),
            () => HasFrameSource && !IsBusy);
        OpenImageCommand = new RelayCommand(() => _ = OpenFileAsync());
        UseBuiltInCommand = new RelayCommand(UseBuiltIn, () => CanUseBuiltIn);
        StartAddGameCommand = new RelayCommand(StartAddGame);
        CancelAddGameCommand = new RelayCommand(() => IsAddingGame = false);
        ConfirmAddGameCommand = new RelayCommand(ConfirmAddGame, () => CanAddGame);
        // Long runs wait for both IsBusy and IsWorking to clear, so a frame load, a test and a
        // scan never overlap.
        TrackCommand = new RelayCommand(() => _ = TrackAsync(),
            () => _selectedRule is { IsSound: false } && HasTimeline && !IsBusy && !IsWorking);
        TestMarkedCommand = new RelayCommand(() => _ = TestMarkedAsync(),
            () => _game != null && !IsBusy && !IsWorking);
        CutSoundCommand = new RelayCommand(() => _ = CutSoundAsync(),
            () => _game != null && HasTimeline && !IsBusy && !IsWorking);
        // The token belongs to whichever of Track or Test marked started last. Before either has
        // run, there is nothing to cancel.
        CancelWorkCommand = new RelayCommand(() => _workCancel?.Cancel());
        SharePackCommand = new RelayCommand(() => _ = SharePackAsync(),
            () => _game != null && !IsBusy);

        // The order matters. Games must exist before one is selected. The clip and time go
        // straight into the fields, because selecting the game runs LoadSources. That reselects
        // the clip by its path, and since it's the same clip, it keeps this time.
        LoadGames();
        _source = clip;
        _frameSeconds = Math.Round(Math.Max(0, seconds), 1);
        // Without a game name, the clip's own game is used. When neither matches, the first game
        // in the list is used.
        SelectedGame = Games.FirstOrDefault(g => string.Equals(g.Name, gameName ?? clip?.Game,
                           StringComparison.OrdinalIgnoreCase))
                       ?? Games.FirstOrDefault();
    }

    public MainViewModel Main => _main;
    public RelayCommand BackCommand { get; }
    public RelayCommand AddRuleCommand { get; }
    public RelayCommand DeleteRuleCommand { get; }
    public RelayCommand TestCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand LoadFrameCommand { get; }
    public RelayCommand OpenImageCommand { get; }
    public RelayCommand UseBuiltInCommand { get; }
    public RelayCommand StartAddGameCommand { get; }
    public RelayCommand CancelAddGameCommand { get; }
    public RelayCommand ConfirmAddGameCommand { get; }
    public RelayCommand TrackCommand { get; }
    public RelayCommand TestMarkedCommand { get; }
    public RelayCommand CutSoundCommand { get; }
    public RelayCommand CancelWorkCommand { get; }
    public RelayCommand SharePackCommand { get; }
    public RelayCommand DuplicateRuleCommand { get; }
    public RelayCommand DiscardCommand { get; }
    public RelayCommand ToggleFineTuneCommand { get; }
    public RelayCommand FrameBackCommand { get; }
    public RelayCommand FrameForwardCommand { get; }
    public RelayCommand SecondBackCommand { get; }
    public RelayCommand SecondForwardCommand { get; }
    public RelayCommand PreviousMomentCommand { get; }
    public RelayCommand NextMomentCommand { get; }
    public PlayerNamesViewModel PlayerNames { get; }

    /// <summary>There's no test without the user's own name for a rule that looks for it.</summary>
    internal bool HasPlayerNames => !_main.IsLive || PlayerNames.HasSavedNames;

    internal int SampleMs => _sampleMs;

    private int _testTab;

    /// <summary>The tab the Test panel is showing; the three run over everything else.</summary>
    public int TestTab
    {
        get => _testTab;
        set
        {
            // Out-of-range tabs are clamped to 0–2, so an index of 5 shows the marked-clips tab.
            if (!Set(ref _testTab, Math.Clamp(value, 0, 2))) return;
            Raise(nameof(IsFrameTab));
            Raise(nameof(IsClipTab));
            Raise(nameof(IsMarkedTab));
        }
    }

    /// <summary>
    /// Each setter acts only on true. A radio button being unchecked therefore never moves the tab.
    /// </summary>
    public bool IsFrameTab { get => _testTab == 0; set { if (value) TestTab = 0; } }
    public bool IsClipTab { get => _testTab == 1; set { if (value) TestTab = 1; } }
    public bool IsMarkedTab { get => _testTab == 2; set { if (value) TestTab = 2; } }

    private bool _showFineTune;

    /// <summary>The rarely-needed knobs. Rarely needed, but there has to be a way.</summary>
    public bool ShowFineTune
    {
        get => _showFineTune;
        set
        {
            if (Set(ref _showFineTune, value))
                Raise(nameof(FineTuneLabel));
        }
    }

    public string FineTuneLabel => _showFineTune ? "Hide fine-tuning" : "Fine-tune: timing, counting once, priority";

    private bool _isWorking;
    private int _workProgress;
    private string? _trackSummary;
    private string? _markedSummary;
    private readonly int _sampleMs;
    private bool _leaving;

    public bool IsWorking
    {
        get => _isWorking;
        private set
        {
            if (!Set(ref _isWorking, value)) return;
            NotifyWorkCommands();
        }
    }

    public int WorkProgress { get => _workProgress; private set => Set(ref _workProgress, value); }

    public bool HasTrack => Track.Count > 0 || _trackSummary != null;
    public string? TrackSummary
    {
        get => _trackSummary;
        private set { if (Set(ref _trackSummary, value)) Raise(nameof(HasTrack)); }
    }

    public string? MarkedSummary
    {
        get => _markedSummary;
        private set { if (Set(ref _markedSummary, value)) Raise(nameof(HasMarkedResults)); }
    }

    public bool HasMarkedResults => _markedSummary != null;

    /// <summary>How many saved clips have had people mark what really happened in them.</summary>
    public int MarkedClipCount => MarkedClips().Count;

    public string TestMarkedTip => MarkedClipCount switch
    {
        0 => "Mark what really happened in some clips first (Check detection in the player), then test the rules on all of them at once",
        1 => "Run every rule, unsaved changes included, over the one clip you've marked and score them",
        _ => $"Run every rule, unsaved changes included, over the {MarkedClipCount} clips you've marked and score them together"
    };

    /// <summary>
    ///     Where Back goes: into the clip being worked on, or back to browsing games.
    /// </summary>
    public string BackLabel => _returnTo is PlayerViewModel ? "Clip" :
        _returnTo is GamesPage ? "Games" : "Back";

    // ---- Games ----

    private StudioGameOption? _game;

    public StudioGameOption? SelectedGame
    {
        get => _game;
        set
        {
            // Null is ignored, so a list clearing its selection never leaves the studio with no
            // game.
            if (value == null || ReferenceEquals(value, _game)) return;
            // Keep this game's unsaved changes to come back to; Save writes them all.
            if (_game != null && HasChanges)
                _drafts[_game.Id] = new GameDraft(_game,
                    [.. Rules.Select(r => r.Rule)], _hudScale);
            // _game has to change first, because LoadRules, LoadSources and the caption all read
            // it.
            Set(ref _game, value);
            LoadRules();
            LoadSources();
            AddRuleCommand.NotifyCanExecuteChanged();
            Raise(nameof(GameCaption));
        }
    }

    public bool UsesOwnRules => _ownRules;
    public bool HasBuiltInRules => _game != null && _shipped.RulesFor(_game.Id).Count > 0;
    /// <summary>
    /// Going back to the built-in rules is offered only when they exist and there is something to
    /// undo: the user's own rules, or unsaved edits.
    /// </summary>
    private bool CanUseBuiltIn => HasBuiltInRules && (_ownRules || HasChanges);

    public string RulesOrigin => _game == null ? "" :
        _ownRules && HasBuiltInRules ? "Your own rules, used instead of the built-in ones." :
        _ownRules ? "Your own rules." :
        HasBuiltInRules ? HasChanges
            ? "Built-in rules, changed. Save to use your version."
            : "Built-in rules. Change any of them and save to make them yours." :
        "No rules yet, so the universal HUD reader reads it: it finds kills, deaths and match results in any HUD, and learns from what you mark in Check detection.";

    // ---- HUD size ----

    private int _hudScale = 100;

    /// <summary>
    ///     How this game's HUD renders against its recordings. Rules are measured as
    ///     fractions of the frame, so a smaller HUD needs a bigger scale for the same
    ///     box. Saved per game in settings.ini; it only matters while running.
    /// </summary>
    public double HudScale
    {
        get => _hudScale;
        set
        {
            // The value snaps to steps of 5 within 50–200. For example, 117 becomes 115 and 30
            // becomes 50. Math.Round rounds halves to even, so 112.5 gives 110.
            var v = (int)Math.Clamp(Math.Round(value / 5) * 5, 50, 200);
            if (v == _hudScale) return;
            _hudScale = v;
            Raise(nameof(HudScale));
            Raise(nameof(HudScaleText));
            // Moving back to the saved value doesn't clear HasChanges. Only Save, Discard or
            // reloading the game does that.
            if (v != _savedHudScale) HasChanges = true;
            // Reads depend on the scale, so earlier results no longer apply.
            Matched = null;
            ReadText = null;
            RegionsChanged();
        }
    }

    public string HudScaleText => $"{_hudScale}%";

    // The per-game hotkeys the engine registers, with this game's labels.
    public GameClipKeysViewModel ClipKeys { get; }

    private int _savedHudScale = 100;

    private static int LoadHudScale(string gameId)
    {
        // A settings file that can't be read counts as 100%.
        try { return HudScales.For(AppPaths.EngineSettingsFile, gameId); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 100; }
    }

    /// <summary>
    /// 125% gives 1.25.
    /// </summary>
    internal double HudFactor => _hudScale / 100.0;
    /// <summary>
    /// Without a frame the size is (0, 0).
    /// </summary>
    internal (double Width, double Height) FrameSize =>
        _frame is { } f ? (f.PixelSize.Width, f.PixelSize.Height) : (0, 0);

    /// <summary>How changed-but-unsaved games are remembered while switching between them.</summary>
    private readonly Dictionary<string, GameDraft> _drafts = [];

    /// <summary>
    /// HudScale is kept with the rules, so switching games doesn't lose an unsaved size.
    /// </summary>
    private sealed record GameDraft(StudioGameOption Game, List<StudioRule> Rules, int HudScale);

    // ---- Rules ----

    private StudioRuleViewModel? _selectedRule;

    /// <summary>
    /// The order matters: index 1 is the fallback quality in the constructor.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<QualityOption> Qualities { get; } =
    [
        new("low", "Low"),
        new("medium", "Medium"),
        new("high", "High"),
        new("ultra", "Ultra")
    ];

    public QualityOption TestQuality
    {
        get => _testQuality;
        set
        {
            // Results are cleared because what a box reads depends on the quality.
            if (value == null || !Set(ref _testQuality, value)) return;
            Matched = null;
            ReadText = null;
        }
    }

    public string GameCaption => _game == null ? "" :
        "Recorded when " + string.Join(" or ", _game.Executables) + " is running · " +
        (Rules.Count == 1 ? "1 rule" : $"{Rules.Count} rules");

    public StudioRuleViewModel? SelectedRule
    {
        get => _selectedRule;
        set
        {
            // Choosing another rule drops every result tied to the last one: the read text, the
            // match and the track.
            if (!Set(ref _selectedRule, value)) return;
            foreach (var rule in Rules) rule.IsSelected = ReferenceEquals(rule, value);
            Raise(nameof(HasSelectedRule));
            ReadText = null;
            Matched = null;
            DeleteRuleCommand.NotifyCanExecuteChanged();
            TestCommand.NotifyCanExecuteChanged();
            NotifyWorkCommands();
            Track.Clear();
            TrackSummary = null;
            RegionsChanged();
        }
    }

    public bool HasSelectedRule => _selectedRule != null;
    public bool HasRules => Rules.Count > 0;

    // ---- Source frames ----

    private ClipItemViewModel? _source;

    public ClipItemViewModel? SelectedSource
    {
        get => _source;
        set
        {
            // Paths are compared, so two view models of the same file count as the same clip. Two
            // nulls also count as the same.
            var sameClip = value?.Path == _source?.Path;
            // The setter stops early only when nothing changed at all. Leaving a picked file, or
            // having no frame yet, still reloads.
            if (!Set(ref _source, value) && _fileSource == null && _frame != null) return;
            if (value == null && _fileSource != null) return; // choosing a file deselects the clip
            _fileSource = null;
            _fileLength = null;
            // A different clip starts at its beginning; the same one keeps your place.
            if (!sameClip) _frameSeconds = 0;
            SourceChanged();
            // Only a live app grabs frames. The sample studio shows a frame it is given.
            if (value != null && _main.IsLive) _ = LoadFrameAsync();
        }
    }

    /// <summary>True when there's something to take a frame from.</summary>
    public bool HasFrameSource => _source != null || _fileSource != null;

    /// <summary>True when the source is one of the game's clips, not a file you picked.</summary>
    public bool IsClipSource => _fileSource == null && _source != null;
    /// <summary>
    /// A picked file gets a timeline only once a grab has reported a length above zero.
    /// </summary>
    public bool HasTimeline => IsClipSource || _fileLength is > 0;

    public string? FileSourceName => _fileSource != null ? Path.GetFileName(_fileSource) : null;
    public bool HasFileSource => _fileSource != null;

    /// <summary>How long the source is, in seconds, as far as it's known.</summary>
    public double SourceDuration => _fileSource == null
        ? _source?.File.Duration?.TotalSeconds ?? _source?.File.Metadata?.Seconds ?? 30
        : _fileLength ?? 0;

    private void SourceChanged()
    {
        Raise(nameof(SelectedSource));
        Raise(nameof(FrameSeconds));
        Raise(nameof(FrameTimeText));
        Raise(nameof(SourceDuration));
        Raise(nameof(SourceMoments));
        Raise(nameof(HasFrameSource));
        Raise(nameof(IsClipSource));
        Raise(nameof(HasTimeline));
        Raise(nameof(FileSourceName));
        Raise(nameof(HasFileSource));
        LoadFrameCommand.NotifyCanExecuteChanged();
        TestCommand.NotifyCanExecuteChanged();
        NotifyWorkCommands();
        NotifyStepCommands();
        Track.Clear();
        TrackSummary = null;
    }

    /// <summary>
    ///     Where in the source the frame is taken from, in seconds. Set to where the
    ///     rule should have fired, so you can check it still matches there: clips are
    ///     stored trimmed, so the event offset is the sensible place to start looking.
    /// </summary>
    public double FrameSeconds
    {
        get => _frameSeconds;
        set
        {
            // The time is rounded to a tenth and never negative, so 12.34 is stored as 12.3.
            if (!Set(ref _frameSeconds, Math.Round(Math.Max(0, value), 1))) return;
            Raise(nameof(FrameTimeText));
            if (!_main.IsLive || !HasTimeline) return;

            // Stepping a video means a decode each tick, so coalesce a held click
            // into one: the picture follows shortly after it stops.
            _frameTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(350),
                DispatcherPriority.Background, (_, _) => { _frameTimer!.Stop(); _ = LoadFrameAsync(); });
            _frameTimer.Stop();
            _frameTimer.Start();
        }
    }

    /// <summary>
    /// The tenths digit is added after the formatted whole, so 12.5 s ends in ".5".
    /// </summary>
    public string FrameTimeText => $"{Format.Duration(TimeSpan.FromSeconds(_frameSeconds))}.{(int)(_frameSeconds * 10) % 10}";

    /// <summary>The clip's detected moments, in time order; a picked file has none.</summary>
    public System.Collections.Generic.IReadOnlyList<MarkerViewModel> SourceMoments
    {
        get
        {
            // A new list is built on every read, so the markers always follow the clip's current
            // events.
            if (_fileSource != null) return new List<MarkerViewModel>();
            return _source?.Events.OrderBy(e => e.Time).Select(e =>
            {
                // The command reads marker when clicked, after it has been assigned. Each jump
                // lands 0.3 s after the moment.
                MarkerViewModel marker = null!;
                marker = new MarkerViewModel(e.Type, e.Time, e.Text,
                    new RelayCommand(() => FrameSeconds = marker.Seconds + 0.3));
                return marker;
            }).ToList() ?? new List<MarkerViewModel>();
        }
    }

    /// <summary>The frame being worked on, the engine's downscaled copy.</summary>
    public Bitmap? Frame
    {
        get => _frame;
        private set
        {
            if (!Set(ref _frame, value)) return;
            Raise(nameof(HasFrame));
            RegionsChanged();
        }
    }

    public bool HasFrame => _frame != null;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            NotifyWorkCommands();
            TestCommand.NotifyCanExecuteChanged();
            SaveCommand.NotifyCanExecuteChanged();
            LoadFrameCommand.NotifyCanExecuteChanged();
        }
    }

    public string? Status { get => _status; private set { if (Set(ref _status, value)) Raise(nameof(HasStatus)); } }
    public bool HasStatus => _status != null;

    public bool StatusIsError { get => _statusIsError; private set => Set(ref _statusIsError, value); }

    /// <summary>What the box around the cursor reads, in the background quality it actually uses.</summary>
    public string? ReadText { get => _readText; private set { if (Set(ref _readText, value)) Raise(nameof(HasReadText)); } }
    public bool HasReadText => _readText != null;

    public bool? Matched { get => _matched; private set { if (Set(ref _matched, value)) { Raise(nameof(IsMatch)); Raise(nameof(IsNoMatch)); } } }
    public bool IsMatch => _matched == true;
    public bool IsNoMatch => _matched == false;

    /// <summary>
    /// Drafts of other games count too, so Save stays enabled after switching away from a changed
    /// game.
    /// </summary>
    public bool HasUnsaved => _hasChanges || _drafts.Count > 0;

    public string UnsavedText
    {
        get
        {
            var games = _drafts.Values.Select(d => d.Game.Name).ToList();
            // The game on screen is named first. Three games read "A, B and C".
            if (_hasChanges && _game != null) games.Insert(0, _game.Name);
            return games.Count switch
            {
                0 => "",
                1 => $"Unsaved changes to {games[0]}",
                _ => $"Unsaved changes to {string.Join(", ", games.Take(games.Count - 1))} and {games[^1]}"
            };
        }
    }

    private void RaiseUnsaved()
    {
        Raise(nameof(HasUnsaved));
        Raise(nameof(UnsavedText));
        SaveCommand.NotifyCanExecuteChanged();
        DiscardCommand.NotifyCanExecuteChanged();
        // Any change to what's unsaved re-arms Back's warning, so a second press only leaves
        // without saving what was just warned about.
        _leaving = false;
    }

    public bool HasChanges
    {
        get => _hasChanges;
        private set
        {
            if (!Set(ref _hasChanges, value)) return;
            RaiseUnsaved();
            UseBuiltInCommand.NotifyCanExecuteChanged();
            Raise(nameof(RulesOrigin));
        }
    }

    public int RegionsVersion { get => _regionsVersion; private set => Set(ref _regionsVersion, value); }

    public bool IsAddingGame { get => _isAddingGame; private set { if (Set(ref _isAddingGame, value)) Raise(nameof(IsNotAddingGame)); } }
    public bool IsNotAddingGame => !_isAddingGame;

    public string NewGameName { get => _newGameName; set { if (Set(ref _newGameName, value ?? "")) ConfirmAddGameCommand.NotifyCanExecuteChanged(); } }
    public string NewGameExe { get => _newGameExe; set { if (Set(ref _newGameExe, value ?? "")) ConfirmAddGameCommand.NotifyCanExecuteChanged(); } }

    private RunningProgram? _newGameProgram;

    /// <summary>The program to fill in from. Fills in the game's name too, if none's given.</summary>
    public RunningProgram? NewGameProgram
    {
        get => _newGameProgram;
        set
        {
            if (!Set(ref _newGameProgram, value) || value == null) return;
            NewGameExe = value.Exe;
            if (NewGameName.Trim().Length == 0) NewGameName = value.Title;
        }
    }
    /// <summary>
    /// An id made from the name must be left, and the program must end in .exe, case ignored.
    /// </summary>
    private bool CanAddGame => GameId(NewGameName).Length > 0 &&
                               NewGameExe.Trim().EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    // ---- Behaviour ----

    private bool _hasChanges;
    private int _regionsVersion;
    private bool _isAddingGame;
    private string _newGameName = "";
    private string _newGameExe = "";
    private DispatcherTimer? _frameTimer;
    private bool _reloadFrame;
    private CancellationTokenSource? _workCancel;

    internal void RuleChanged()
    {
        HasChanges = true;
        Matched = null;
        RefreshRules();
        RegionsChanged();
    }

    private void RefreshRules()
    {
        foreach (var rule in Rules) rule.Refresh();
    }

    /// <summary>Every rule of the game as it is right now, unsaved changes included.</summary>
    internal IReadOnlyList<StudioRule> AllRules => Rules.Select(r => r.Rule).ToList();

    private void RegionsChanged() => RegionsVersion++;

    private void LoadGames()
    {
        Games.Clear();
        foreach (var b in BuiltIn) Games.Add(b);
        // The user's games come before the shipped ones, so DistinctBy keeps the user's version of
        // an id. Ids of built-in games are skipped, because those already have entries.
        foreach (var custom in _user.Games.Concat(_shipped.Games)
                     .Where(g => BuiltIn.All(b => b.Id != g.Id)).DistinctBy(g => g.Id))
            Games.Add(new StudioGameOption(custom.Id, custom.Name, true, custom.Executables));
    }

    private void LoadRules()
    {
        if (_game == null) return;
        // The game's HUD size is read fresh from settings each time it's shown, and becomes the
        // saved value.
        _ownRules = _user.EditedGames.Contains(_game.Id);
        ClipKeys.Load(_game.Id, _game.Name);
        _savedHudScale = _hudScale = _main.IsLive ? LoadHudScale(_game.Id) : 100;

        // The draft is removed when restored, so it's never counted twice by HasUnsaved or saved
        // twice. HasChanges may already be true, and its setter raises nothing then, so
        // RaiseUnsaved is called here directly.
        if (_drafts.Remove(_game.Id, out var draft))
        {
            _hudScale = draft.HudScale;
            Raise(nameof(HudScale));
            Raise(nameof(HudScaleText));
            ShowRules(draft.Rules);
            HasChanges = true;
            RaiseUnsaved();
            return;
        }
        Raise(nameof(HudScale));
        Raise(nameof(HudScaleText));
        // HasChanges may already be false, which is why RaiseUnsaved is called explicitly below.
        ShowRules((_ownRules ? _user : _shipped).RulesFor(_game.Id));
        HasChanges = false;
        RaiseUnsaved();
    }

    /// <summary>Selects a rule by its section name: the player's detect dialog uses this.</summary>
    internal void SelectRule(string section)
    {
        var match = Rules.FirstOrDefault(r =>
            string.Equals(r.Rule.Section, section, StringComparison.OrdinalIgnoreCase));
        if (match != null) SelectedRule = match;
    }

    private void ShowRules(IEnumerable<StudioRule> rules)
    {
        Rules.Clear();
        foreach (var rule in rules) Rules.Add(new StudioRuleViewModel(rule, this));
        // Selecting the first rule also clears the previous rule's results and track.
        SelectedRule = Rules.FirstOrDefault();
        Raise(nameof(HasRules));
        Raise(nameof(GameCaption));
        RaiseOrigin();
        RegionsChanged();
    }

    private void RaiseOrigin()
    {
        Raise(nameof(UsesOwnRules));
        Raise(nameof(HasBuiltInRules));
        Raise(nameof(RulesOrigin));
        UseBuiltInCommand.NotifyCanExecuteChanged();
        SharePackCommand.NotifyCanExecuteChanged();
    }

    private void UseBuiltIn()
    {
        if (_game == null) return;
        // The built-in copy straight from the file, unedited, and saving the game
        // without changes simply drops this user's own version.
        var shipped = DetectionIni.Parse(_shipped.ToString());
        ShowRules(shipped.RulesFor(_game.Id));
        HasChanges = _ownRules; // nothing to change if this game had none of its own
        ShowStatus(_ownRules ? $"These are {_game.Name}'s built-in rules. Save to use them instead of yours." : null);
    }

    private void LoadSources()
    {
        Sources.Clear();
        if (_game == null) return;
        var game = _game.Name;
        // This game's clips come first, then clips with detected moments.
        foreach (var clip in _main.Clips
                     .OrderByDescending(c => string.Equals(c.Game, game, StringComparison.OrdinalIgnoreCase))
                     .ThenByDescending(c => c.Events.Count > 0))
            Sources.Add(clip);

        Raise(nameof(MarkedClipCount));
        Raise(nameof(TestMarkedTip));

        // A picked file stays the source across games.
        if (_fileSource != null) return;
        SelectedSource = Sources.FirstOrDefault(c => c.Path == _source?.Path)
                         ?? Sources.FirstOrDefault(c => string.Equals(c.Game, game, StringComparison.OrdinalIgnoreCase))
                         ?? Sources.FirstOrDefault();
    }

    private void AddRule()
    {
        if (_game == null) return;
        // A new rule starts as a kill rule with nothing to look for. Save refuses it until it has
        // words, an image or a sound.
        var rule = new StudioRuleViewModel(new StudioRule { Game = _game.Id, Event = "kill" }, this);
        Rules.Add(rule);
        SelectedRule = rule;
        Raise(nameof(HasRules));
        Raise(nameof(GameCaption));
        RuleChanged();
    }

    private void DuplicateRule()
    {
        if (_selectedRule == null) return;
        var copy = _selectedRule.Rule.Clone();
        // "" becomes "copy" and "button" becomes "button_copy". Clashes are sorted out by
        // NameSections at save time.
        copy.Suffix = copy.Suffix.Length > 0 ? copy.Suffix + "_copy" : "copy";
        var duplicate = new StudioRuleViewModel(copy, this);
        // The copy goes right after its original.
        Rules.Insert(Rules.IndexOf(_selectedRule) + 1, duplicate);
        SelectedRule = duplicate;
        Raise(nameof(GameCaption));
        RuleChanged();
        ShowStatus($"Copied the rule as \"{duplicate.Name}\". Change it, test it, and save.");
    }

    private void DeleteRule()
    {
        if (_selectedRule == null) return;
        var index = Rules.IndexOf(_selectedRule);
        Rules.Remove(_selectedRule);
        // The same position stays selected where it can. Deleting the last of three selects the
        // new last.
        SelectedRule = Rules.Count > 0 ? Rules[Math.Min(index, Rules.Count - 1)] : null;
        Raise(nameof(HasRules));
        Raise(nameof(GameCaption));
        RuleChanged();
    }

    // ---- Frames ----

    private Bitmap? _frame;
    private bool _isBusy;
    private string? _status;
    private bool _statusIsError;
    private string? _readText;
    private bool? _matched;
    private string? _fileSource;
    private double? _fileLength;
    private double _frameSeconds;
    private readonly FrameCache _frames = new(24);

    /// <summary>
    ///     The source whose frames are shown: a picked file, or else the game clip.
    /// </summary>
    private string? FrameSourcePath => _fileSource ?? _source?.Path;

    /// <summary>
    /// Without a timeline, a file is always read at 0 s.
    /// </summary>
    private double FrameSourceSeconds => HasTimeline ? _frameSeconds : 0;

    private async Task LoadFrameAsync()
    {
        var path = FrameSourcePath;
        if (path == null) return;
        var seconds = FrameSourceSeconds;

        // A cached frame shows at once, even while another grab is running.
        if (_frames.TryGet(path, seconds) is { } cached)
        {
            ShowFrame(cached);
            return;
        }
        // One grab at a time. A request that comes in meanwhile is remembered and run when the
        // current one finishes.
        if (IsBusy) { _reloadFrame = true; return; }
        IsBusy = true;
        try
        {
            var (png, length) = await StudioTools.GrabFrameAsync(path, seconds);
            // A picked file's length comes from whatever frame got taken of it.
            if (path == _fileSource && length is > 0 && _fileLength == null)
            {
                _fileLength = length;
                Raise(nameof(SourceDuration));
                Raise(nameof(HasTimeline));
                NotifyStepCommands();
            }
            var bytes = await File.ReadAllBytesAsync(png);
            _frames.Add(path, seconds, bytes);
            // The source or time may have changed during the await. The frame is still cached, but
            // a fresh load is queued instead of showing a stale picture.
            if (FrameSourcePath == path && FrameSourceSeconds == seconds)
                ShowFrame(bytes);
            else
                _reloadFrame = true;
            ShowStatus(null);
        }
        catch (Exception e) when (e is StudioFailedException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowStatus("Couldn't get the frame: " + e.Message, true);
        }
        finally
        {
            IsBusy = false;
            if (_reloadFrame) { _reloadFrame = false; _ = LoadFrameAsync(); }
        }
    }

    private void ShowFrame(byte[] png)
    {
        using var stream = new MemoryStream(png);
        // The old bitmap is disposed only after Frame points to the new one, so the view never
        // holds a disposed image.
        var old = Frame;
        Frame = new Bitmap(stream);
        old?.Dispose();
    }

    private void StepFrame(double by)
    {
        if (!HasTimeline) return;
        // The time stays within 0 and just short of the end. A step back from 0 stays at 0.
        var value = Math.Round(Math.Clamp(_frameSeconds + by, 0, Math.Max(0, SourceDuration - 0.05)), 1);
        // Setting the field skips the FrameSeconds setter's 350 ms wait. A button step loads at
        // once, and any pending wait is dropped.
        if (!Set(ref _frameSeconds, value, nameof(FrameSeconds))) return;
        Raise(nameof(FrameTimeText));
        _frameTimer?.Stop();
        if (_main.IsLive) _ = LoadFrameAsync();
    }

    private void JumpMoment(int direction)
    {
        // Moments are compared where their markers jump to, 0.3 s after each one.
        var times = SourceMoments.Select(m => Math.Round(m.Seconds + 0.3, 1)).ToList();
        // The 0.05 s margin means sitting on a moment moves to the next one, not the same one.
        // When there is none, -1 leaves the time alone.
        var target = direction > 0
            ? times.Where(t => t > _frameSeconds + 0.05).DefaultIfEmpty(-1).Min()
            : times.Where(t => t < _frameSeconds - 0.05).DefaultIfEmpty(-1).Max();
        if (target >= 0) FrameSeconds = target;
    }

    private void NotifyStepCommands()
    {
        FrameBackCommand.NotifyCanExecuteChanged();
        FrameForwardCommand.NotifyCanExecuteChanged();
        SecondBackCommand.NotifyCanExecuteChanged();
        SecondForwardCommand.NotifyCanExecuteChanged();
        PreviousMomentCommand.NotifyCanExecuteChanged();
        NextMomentCommand.NotifyCanExecuteChanged();
    }

    private async Task OpenFileAsync()
    {
        if (_main.Dialogs is not { } dialogs) return;
        if (await dialogs.PickFrameSourceAsync() is not { } file) return;
        _fileSource = file;
        _fileLength = null;
        _frameSeconds = 0;
        _source = null; // the dropdown shows the file, rather than a different clip
        SourceChanged();
        await LoadFrameAsync();
    }

    private async Task TestAsync()
    {
        if (_selectedRule == null || FrameSourcePath is not { } path) return;

        IsBusy = true;
        try
        {
            var (read, matches) = await StudioTools.ReadAsync(path, FrameSourceSeconds,
                _selectedRule.Rule, _testQuality.Name, _hudScale);
            ReadText = read.Length > 0 ? read : "(nothing readable)";
            // Any match at all counts as matched.
            Matched = matches > 0;
            // Lands on the tab its own result shows in.
            TestTab = 0;
            ShowStatus(_selectedRule.Rule.NeedsPlayer && !HasPlayerNames
                ? $"This rule looks for your in-game name, and none is set: enter it in the rule's settings to test it." : null,
                error: _selectedRule.Rule.NeedsPlayer && !HasPlayerNames);
        }
        catch (Exception e) when (e is StudioFailedException or IOException or System.ComponentModel.Win32Exception)
        {
            ShowStatus("Couldn't test the rule: " + e.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- Saving ----

    /// <summary>
    ///     Saves every game changed this session, not just the one on screen, then
    ///     restarts the engine once to use them.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_game == null) return;

        // Nothing is written if any changed game has a rule with nothing to look for.
        if (FindEmptyRule() is var empty && empty != null)
        {
            // Show the first rule that has nothing to look for.
            SelectedGame = empty.Value.Game;
            SelectedRule = Rules.FirstOrDefault(r => ReferenceEquals(r.Rule, empty.Value.Rule)) ?? SelectedRule;
            ShowStatus("Each rule needs at least one word to look for.", true);
            return;
        }

        // Snapshot first: the draft's rules are the same objects as the ones being swapped back in.
        var pending = Pending().ToList();
        var saved = new List<string>();
        var built = new List<string>();

        foreach (var (game, rules, hudScale) in pending)
        {
            // Swap this game's rules into an editable copy of the user's file, so
            // it saves with the rest and its built-in ones stay where they are.
            if (_main.IsLive && hudScale != (ReferenceEquals(game, _game) ? _savedHudScale : LoadHudScale(game.Id)))
            {
                try
                {
                    HudScales.Save(AppPaths.EngineSettingsFile, game.Id, hudScale);
                    if (ReferenceEquals(game, _game)) _savedHudScale = hudScale;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    ShowStatus("Couldn't save the HUD size: " + e.Message, true);
                    return;
                }
            }
            // Apply writes into _user in memory. The file is written once, after every game.
            if (Apply(_user, game, rules))
                built.Add(game.Name);
            else
                saved.Add(game.Name);
        }
        // Saving may have added or dropped this game's own section.
        _ownRules = _game != null && _user.EditedGames.Contains(_game.Id);
        RaiseOrigin();
        // Every draft is now part of _user, so none should be kept.
        _drafts.Clear();

        // The sample studio writes no file and doesn't restart anything.
        if (!_main.IsLive)
        {
            HasChanges = false;
            RaiseUnsaved();
            return;
        }
        try { _user.SaveToUserFile(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowStatus("Couldn't save: " + e.Message, true);
            return;
        }
        HasChanges = false;
        RaiseUnsaved();

        var parts = new List<string>();
        if (saved.Count > 0) parts.Add($"Saved your rules for {string.Join(", ", saved)}.");
        if (built.Count > 0) parts.Add($"{string.Join(", ", built)} {(built.Count == 1 ? "uses its" : "use their")} built-in rules again.");
        ShowStatus(string.Join(" ", parts) + " The engine is restarting to use them.");
        // One restart covers every game saved.
        await _main.RestartEngineAsync();
    }

    /// <summary>Every changed game, the one on screen included, unsaved changes and all.</summary>
    private IEnumerable<(StudioGameOption Game, List<StudioRule> Rules, int HudScale)> Pending()
    {
        // The game on screen counts only with changes. An unchanged game isn't written.
        if (_game != null && _hasChanges)
            yield return (_game, [.. Rules.Select(r => r.Rule)], _hudScale);
        foreach (var draft in _drafts.Values)
            yield return (draft.Game, draft.Rules, draft.HudScale);
    }

    private (StudioGameOption Game, StudioRule Rule)? FindEmptyRule()
    {
        foreach (var (game, rules, _) in Pending())
        {
            // A rule is empty when it has no words, no image and isn't a sound.
            var empty = rules.FirstOrDefault(r => r.Words.Trim().Length == 0 && r.Image == null && !r.IsSound);
            if (empty != null) return (game, empty);
        }
        return null;
    }

    /// <summary>
    ///     Puts a game's rules into the file, or drops its section when what's left
    ///     is exactly what that game ships as. Returns true then, so the message can
    ///     say the rules are back to their built-in ones rather than just "saved".
    /// </summary>
    private bool Apply(DetectionIni target, StudioGameOption game, List<StudioRule> rules)
    {
        // NameSections renames the suffixes on the objects themselves.
        NameSections(rules);
        var asCustom = game.IsCustom ? new StudioGame(game.Id, game.Name, game.Executables) : null;
        // A custom game always keeps its section. A built-in game's section is dropped when its
        // rules, as text, match what it ships with exactly.
        var builtIn = asCustom == null && DetectionIni.RulesText(rules) == _shipped.RulesText(game.Id);
        if (builtIn)
            target.RemoveGame(game.Id);
        else
            target.SetGame(game.Id, asCustom, rules);
        return builtIn;
    }

    /// <summary>
    ///     Every rule keeps its own section, named after its event where there's
    ///     only the one: a game can have a "kill" rule and a "kill_button" rule, and
    ///     they mustn't write over each other.
    /// </summary>
    internal static void NameSections(IEnumerable<StudioRule> rules)
    {
        // Suffixes only need to be unique within an event. Two kill rules with no suffix become ""
        // and "2". A third becomes "3", skipping any number already taken.
        foreach (var group in rules.GroupBy(r => r.Event))
        {
            var taken = new HashSet<string>();
            foreach (var rule in group)
            {
                rule.Suffix = SectionName(rule.Suffix);
                if (!taken.Add(rule.Suffix))
                {
                    var index = 2;
                    while (!taken.Add(index.ToString(System.Globalization.CultureInfo.InvariantCulture))) index++;
                    rule.Suffix = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }
    }

    /// <summary>What a rule's name becomes in the file: lowercase, with the letters and numbers kept.</summary>
    internal static string SectionName(string name)
    {
        // "Kill  Button!" becomes "kill__button_", then "kill_button". Hyphens and dots are kept.
        var chars = name.Trim().ToLowerInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' ? c : '_').ToArray();
        var cleaned = new string(chars);
        while (cleaned.Contains("__")) cleaned = cleaned.Replace("__", "_");
        return cleaned.Trim('_', '.');
    }

    private void Back()
    {
        // The first Back warns and the second leaves. The sample studio leaves without asking.
        if (HasUnsaved && !_leaving && _main.IsLive)
        {
            _leaving = true;
            ShowStatus(UnsavedText + ". Save them, or press Back again to leave without saving.", true);
            return;
        }
        _main.ShowPage(_returnTo);
    }

    private void Discard()
    {
        // Drafts are cleared and HasChanges reset before LoadRules, so it rebuilds from the files,
        // not from a draft.
        _drafts.Clear();
        HasChanges = false;
        LoadRules();
        ShowStatus(_game == null ? null : $"Put back the saved rules for {_game.Name}.");
    }

    // ---- Adding a game ----

    private void StartAddGame()
    {
        NewGameName = "";
        NewGameExe = "";
        // The field is cleared without the setter, so neither name nor program is filled in. The
        // raise clears the list's selection.
        _newGameProgram = null;
        Raise(nameof(NewGameProgram));
        RunningPrograms.Clear();
        foreach (var running in FindRunningPrograms()) RunningPrograms.Add(running);
        IsAddingGame = true;
    }

    private void ConfirmAddGame()
    {
        if (!CanAddGame) return;
        // Only the file name is kept from a full path.
        var exe = Path.GetFileName(NewGameExe.Trim());
        var game = new StudioGameOption(GameId(NewGameName), NewGameName.Trim(), true, [exe]);

        // A game already listed under the same id is replaced, not listed twice.
        var existing = Games.FirstOrDefault(g => g.Id == game.Id);
        if (existing != null) Games.Remove(existing);
        Games.Add(game);
        IsAddingGame = false;
        SelectedGame = game;
        // Set after SelectedGame, which reset it, so a new game with no rules still counts as
        // unsaved.
        HasChanges = true;
        ShowStatus($"Added {game.Name}. Draw boxes for its moments, then save; it's recorded whenever {exe} runs.");
    }

    // ---- Tracking ----

    private async Task TrackAsync()
    {
        if (_selectedRule is not { IsSound: false } rule || FrameSourcePath is not { } path) return;
        IsWorking = true;
        WorkProgress = 0;
        TestTab = 1;
        Track.Clear();
        TrackSummary = null;
        _workCancel = new CancellationTokenSource();
        ShowStatus("Reading the box all through the clip…");
        try
        {
            // The clip is read every 250 ms. Progress is reported off the UI thread and posted
            // back.
            var reads = await StudioTools.TrackAsync(path, rule.Rule, _testQuality.Name,
                _hudScale, 250, p => Dispatcher.UIThread.Post(() => WorkProgress = p),
                _workCancel.Token);
            foreach (var read in reads)
                Track.Add(new TrackRowViewModel(read.Seconds, read.Text, read.Matches,
                    new RelayCommand(() => FrameSeconds = read.Seconds)));
            var matched = reads.Count(r => r.Matches > 0);
            TrackSummary = reads.Count == 0
                ? "It read nothing anywhere in the clip."
                : $"{reads.Count} changes in what it read; {matched} {(matched == 1 ? "matches" : "match")} the rule. Click one to see that frame.";
            Raise(nameof(HasTrack));
            ShowStatus(null);
        }
        catch (OperationCanceledException)
        {
            ShowStatus(null);
        }
        catch (Exception e) when (e is StudioFailedException or IOException or System.ComponentModel.Win32Exception)
        {
            ShowStatus("Couldn't read the clip: " + e.Message, true);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    ///     Runs the current rules, unsaved changes included, over every clip that
    ///     has had people mark what really happened in it, and scores them.
    /// </summary>
    private async Task TestMarkedAsync()
    {
        if (_game == null) return;
        var clips = MarkedClips();
        MarkedResults.Clear();
        MarkedSummary = null;
        if (clips.Count == 0)
        {
            ShowStatus($"No {_game.Name} clips are marked yet. Open one, use Check detection to mark what really happened, then test here.");
            return;
        }

        IsWorking = true;
        WorkProgress = 0;
        TestTab = 2;
        _workCancel = new CancellationTokenSource();
        ShowStatus(null);

        var quality = _main.IsLive ? EngineSettings.Load(AppPaths.EngineSettingsFile).ReadingQuality : "medium";

        // What's on screen has to count, unsaved changes included: the whole point
        // is checking a rule change before saving it.
        string? draft = null;
        // The scan uses a scratch file only when there is something unsaved and the app is live.
        // Otherwise the engine reads the saved rules, and no HUD scale is passed.
        if (HasUnsaved && _main.IsLive)
        {
            try { draft = WriteDraft(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ShowStatus("Couldn't test your changes: " + e.Message, true);
                IsWorking = false;
                return;
            }
        }

        var hud = _hudScale;

        // Scored as one run rather than by averaging the clips' percentages, with
        // each clip's moments kept apart by a large time offset.
        var marked = new List<ClipEvent>();
        var found = new List<ClipEvent>();

        try
        {
            for (var i = 0; i < clips.Count; i++)
            {
                var clip = clips[i];
                var index = i;
                // Overall progress spreads each clip over its share. For example, the second of
                // three clips at 50% shows (100 + 50) / 3 = 50.
                var timed = await StudioTools.ScanAsync(clip.Path, _game.Name, quality,
                    p => Dispatcher.UIThread.Post(() => WorkProgress = (index * 100 + p) / clips.Count),
                    _workCancel.Token, draft, draft != null ? hud : null);
                var labels = clip.File.Metadata?.Labels ?? [];
                // Each clip and the total are compared with the same tolerance, 2.
                var result = DetectionAccuracy.Compare(labels, timed, 2);
                MarkedResults.Add(new MarkedClipRow(clip.Title, result.Summary,
                    result.Missed.Count + result.Extra.Count == 0,
                    new RelayCommand(() => SelectedSource = clip),
                    MomentRows(clip, result)));

                // Each clip sits 100000 s after the one before, so a moment can never pair with
                // one from another clip. Clip 2 at 12 s becomes 200012.
                const double slot = 100000;
                var offset = i * slot;
                marked.AddRange(labels.Select(l => new ClipEvent { Type = l.Type, Time = l.Time + offset }));
                found.AddRange(timed.Select(e => new ClipEvent { Type = e.Type, Time = e.Time + offset }));
            }
            var total = DetectionAccuracy.Compare(marked, found, 2);
            MarkedSummary = $"{clips.Count} {(clips.Count == 1 ? "clip" : "clips")}" +
                $"{(draft == null ? "" : ", with your unsaved changes")}: {total.Summary}";
        }
        catch (OperationCanceledException)
        {
            ShowStatus(null);
        }
        catch (Exception e) when (e is StudioFailedException or IOException or System.ComponentModel.Win32Exception)
        {
            ShowStatus("Couldn't test the rules: " + e.Message, true);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    ///     The rules as they are right now, unsaved changes included, written to a
    ///     scratch file the clips are tested against.
    /// </summary>
    private string WriteDraft()
    {
        // A copy of the user's file is used, and rules are cloned, so naming sections for the
        // draft leaves _user and the rules on screen as they are.
        var draft = DetectionIni.Parse(_user.ToString());
        foreach (var (game, rules, _) in Pending())
            Apply(draft, game, [.. rules.Select(r => r.Clone())]);
        // The same scratch path is overwritten on every run.
        var path = Path.Combine(AppPaths.DataDir, "Studio", "draft-detection.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, draft.ToString());
        return path;
    }

    /// <summary>What the studio shows for a sample clip, without running detection.</summary>
    internal void ShowSample(Bitmap frame, string read, bool matched)
    {
        // The sample frame goes through the Frame setter, which neither caches nor disposes it.
        Frame = frame;
        ReadText = read;
        Matched = matched;
    }

    /// <summary>Sample data for the seeder's marked-clip and change lists.</summary>
    internal void ShowSampleTools()
    {
        foreach (var (at, text, matches) in new[]
        {
            (10.2, "", 0), (12.0, "ENTERRO ELIMINATED VEX", 1), (13.4, "ENTERRO ELIMlNATED VEX", 1),
            (15.1, "ELIMINATED BY VEX", 0), (17.6, "", 0)
        }) Track.Add(new TrackRowViewModel(at, text, matches, new RelayCommand(() => FrameSeconds = at)));
        TrackSummary = "5 changes in what it read; 2 match the rule. Click one to see that frame.";

        MarkedResults.Add(new MarkedClipRow("3 kills", "Caught 3 of 3 (100%), no false alarms.", true, new RelayCommand(() => { }),
            []));
        MarkedResults.Add(new MarkedClipRow("2 kills, 1 death", "Caught 2 of 3 (66%), 1 false alarm.", false, new RelayCommand(() => { }),
            [new MarkedMomentRow(false, "Kill", 8.4, "Marked, but no rule found it here", new RelayCommand(() => { })),
             new MarkedMomentRow(true, "Death", 21.0, "Not marked. Found by Killfeed reading \"VEX ENTERRO\"", new RelayCommand(() => { }))]));
        MarkedSummary = "2 clips: Caught 5 of 6 (83%), 1 false alarm.";
    }

    /// <summary>Shows one of the Test tabs, for the seeder.</summary>
    internal void ShowSampleTab(int tab) => TestTab = tab;

    /// <summary>
    ///     Every saved clip that has had what really happened marked in it.
    ///     Clips with no detection labels at all yet don't count: until someone
    ///     has looked at what's in one, testing against it says nothing.
    /// </summary>
    private List<ClipItemViewModel> MarkedClips() =>
        _game == null ? [] : _main.Clips.Where(c =>
            string.Equals(c.Game, _game.Name, StringComparison.OrdinalIgnoreCase) &&
            (c.File.Metadata?.Labels?.Count ?? 0) > 0).ToList();

    private async Task CutSoundAsync()
    {
        if (_game == null || FrameSourcePath is not { } path) return;
        var eventName = _selectedRule?.Event ?? "kill";
        IsBusy = true;
        try
        {
            var sounds = Path.Combine(AppPaths.DataDir, "sounds");
            string dest;
            var index = 1;
            // The first free name is used: kill_1, then kill_2, and so on.
            do { dest = Path.Combine(sounds, $"{_game.Id}_{eventName}_{index++}.wav"); }
            while (File.Exists(dest));

            var file = await StudioTools.CutSoundAsync(path, FrameSourceSeconds, dest);

            // A rule of its own, rather than a setting bolted onto an existing one:
            // a sound and an on-screen rule are different ways of finding the same
            // moment, and someone deleting one shouldn't take the other with it.
            var rule = new StudioRule
            {
                Game = _game.Id, Event = eventName, Suffix = "sound"
            };
            rule.SetSetting("sound", file);
            // Sounds only ever back another rule up: on its own a kill sound would
            // record every kill ability in a match, not the kills on the killfeed.
            rule.SetSetting("confirm_only", "true");
            // The sound and the other rules for this event merge within four
            // seconds; raised on those that don't set their own window.
            rule.SetSetting("merge_ms", "4000");
            // Rules for this event that set their own merge window keep it.
            foreach (var rule1 in Rules.Where(r => r.Event == eventName && r.Rule.Setting("merge_ms") == null))
                rule1.Rule.SetSetting("merge_ms", "4000");
            var created = new StudioRuleViewModel(rule, this);
            Rules.Add(created);
            SelectedRule = created;
            Raise(nameof(HasRules));
            Raise(nameof(GameCaption));
            RuleChanged();
            ShowStatus($"Added a rule that listens for the sound at {FrameTimeText}, backing up the other {EventKinds.Label(eventName)} rules. " +
                       "Start the frame just as the sound plays. Save to use it.");
        }
        catch (Exception e) when (e is StudioFailedException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowStatus("Couldn't cut the sound: " + e.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SharePackAsync()
    {
        if (_game == null || _main.Dialogs is not { } dialogs) return;
        var game = _game;
        // Characters a file name can't hold are dropped. If nothing is left, the game's id names
        // the pack.
        var safeName = string.Concat(game.Name.Split(Path.GetInvalidFileNameChars())).Trim();
        if (await dialogs.SavePackAsync((safeName.Length > 0 ? safeName : game.Id) + ".cepack") is not { } path)
            return;
        try
        {
            var learned = Path.Combine(AppPaths.DataDir, "hud_learned.txt");
            // Building and writing the pack works on files, so it runs off the UI thread.
            var pack = await Task.Run(() =>
            {
                var packed = DetectionPacks.Build(game.Id, game.Name, game.Executables,
                    _user, _shipped, learned, StudioTools.FindFile, "", "");
                DetectionPacks.Write(packed, path);
                return packed;
            });
            // The pack is built from the files' rules, so it doesn't carry edits still on screen.
            var unsaved = HasUnsaved ? " Changes you haven't saved aren't in it." : "";
            var warnings = pack.Warnings.Count > 0 ? " " + string.Join("; ", pack.Warnings) + "." : "";
            ShowStatus($"Saved {Path.GetFileName(path)} ({pack.Summary}). Anyone can install it from the Games page or by dropping it on RenroLor.{unsaved}{warnings}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowStatus("Couldn't save the pack: " + e.Message, true);
        }
    }

    /// <summary>A game's id from its name: lowercase, with anything but letters and numbers as underscores.</summary>
    internal static string GameId(string name)
    {
        // "Apex Legends!" becomes "apex_legends". Unlike SectionName, hyphens and dots also become
        // underscores.
        var chars = name.Trim().ToLowerInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray();
        var cleaned = new string(chars);
        while (cleaned.Contains("__")) cleaned = cleaned.Replace("__", "_");
        return cleaned.Trim('_');
    }

    /// <summary>The programs shown when picking a game to add: those with a window.</summary>
    private static IEnumerable<RunningProgram> FindRunningPrograms()
    {
        var self = Environment.ProcessId;
        var programs = new List<RunningProgram>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // The studio itself and programs with no titled window are left out.
                if (process.Id != self && process.MainWindowHandle != 0 && process.MainWindowTitle.Length > 0)
                    programs.Add(new RunningProgram(process.MainWindowTitle, process.ProcessName + ".exe"));
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Already exited, or not allowed to say.
            }
            finally { process.Dispose(); }
        }
        return programs.OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase);
    }

    private void NotifyWorkCommands()
    {
        TrackCommand.NotifyCanExecuteChanged();
        TestMarkedCommand.NotifyCanExecuteChanged();
        SharePackCommand.NotifyCanExecuteChanged();
        CutSoundCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    ///     Every moment in this clip that was marked but not found, or found but
    ///     not marked, in time order; each one jumps to its frame.
    /// </summary>
    private IReadOnlyList<MarkedMomentRow> MomentRows(ClipItemViewModel clip, AccuracyResult result) =>
        result.Missed.Select(m => new MarkedMomentRow(false, EventKinds.Label(m.Type), m.Time,
                "Marked, but no rule found it here",
                new RelayCommand(() => { SelectedSource = clip; FrameSeconds = Math.Round(m.Time + 0.3, 1); })))
            .Concat(result.Extra.Select(e => new MarkedMomentRow(true, EventKinds.Label(e.Type), e.Time,
                FoundByText(e),
                new RelayCommand(() => { SelectedSource = clip; FrameSeconds = Math.Round(e.Time + 0.3, 1); }))))
            .OrderBy(r => r.Seconds).ToList();

    private static string FoundByText(ClipEvent found)
    {
        // Only the rules that counted are listed. Without any, the read text is shown if there is
        // one.
        var by = (found.FoundBy ?? []).Where(w => w.Counted).ToList();
        if (by.Count == 0)
            return found.Text.Length > 0 ? $"Not marked. Read \"{found.Text}\"" : "Not marked";
        return "Not marked. Found by " + string.Join(", ", by.Select(w =>
        {
            var rule = RuleExplainer.Name(new StudioRule { Event = found.Type, Suffix = RuleSuffix(w.Rule) });
            return rule + (w.Text.Length > 0 ? $" reading \"{w.Text}\"" : "");
        }));
    }

    /// <summary>A rule section, "ident.kill" or "kill_button", minus its event.</summary>
    private static string RuleSuffix(string section)
    {
        // The section is split on dots: "x.kill.score_line" gives "score_line". Two parts or fewer
        // give no suffix.
        var parts = section.Split('.');
        return parts.Length <= 2 ? "" : string.Join('.', parts.Skip(2));
    }

    private void ShowStatus(string? text, bool error = false)
    {
        // The error flag is set before the text, so the message appears already styled.
        StatusIsError = error;
        Status = text;
    }

    private static readonly StudioGameOption[] BuiltIn = new[]
    {
        new StudioGameOption("the_finals", "The Finals", false, new[] { "Discovery.exe" }),
        new StudioGameOption("overwatch", "Overwatch", false, new[] { "Overwatch.exe" }),
        new StudioGameOption("battlefield_6", "Battlefield 6", false, new[] { "bf6.exe" }),
        new StudioGameOption("valorant", "Valorant", false, new[] { "VALORANT-Win64-Shipping.exe" }),
        new StudioGameOption("fortnite", "Fortnite", false, new[] { "FortniteClient-Win64-Shipping.exe" }),
        new StudioGameOption("apex_legends", "Apex Legends", false, new[] { "r5apex.exe", "r5apex_dx12.exe" }),
        new StudioGameOption("pubg", "PUBG", false, new[] { "TslGame.exe" }),
        new StudioGameOption("marvel_rivals", "Marvel Rivals", false, new[] { "Marvel-Win64-Shipping.exe" }),
        new StudioGameOption("rainbow_six_siege", "Rainbow Six Siege", false, new[] { "RainbowSix.exe", "RainbowSix_Vulkan.exe", "RainbowSix_DX11.exe" }),
        new StudioGameOption("call_of_duty", "Call of Duty", false, new[] { "cod.exe", "cod24-cod.exe", "cod25-cod.exe" }),
        new StudioGameOption("delta_force", "Delta Force", false, new[] { "DeltaForceClient-Win64-Shipping.exe" }),
        new StudioGameOption("deadlock", "Deadlock", false, new[] { "deadlock.exe", "project8.exe" }),
        new StudioGameOption("halo_infinite", "Halo Infinite", false, new[] { "HaloInfinite.exe" }),
        new StudioGameOption("halo_mcc", "Halo MCC", false, new[] { "MCC-Win64-Shipping.exe", "MCCWinStore-Win64-Shipping.exe" }),
        new StudioGameOption("battlefield_2042", "Battlefield 2042", false, new[] { "BF2042.exe" }),
        new StudioGameOption("battlefield_v", "Battlefield V", false, new[] { "bfv.exe" }),
        new StudioGameOption("battlefield_1", "Battlefield 1", false, new[] { "bf1.exe" }),
        new StudioGameOption("battlefield_4", "Battlefield 4", false, new[] { "bf4.exe", "bf4_x86.exe" }),
        new StudioGameOption("paladins", "Paladins", false, new[] { "Paladins.exe" }),
        new StudioGameOption("splitgate", "Splitgate", false, new[] { "PortalWars2-Win64-Shipping.exe", "PortalWars-Win64-Shipping.exe" }),
        new StudioGameOption("team_fortress_2", "Team Fortress 2", false, new[] { "tf_win64.exe", "tf.exe" }),
        new StudioGameOption("arc_raiders", "ARC Raiders", false, new[] { "PioneerGame.exe" }),
        new StudioGameOption("escape_from_tarkov", "Escape from Tarkov", false, new[] { "EscapeFromTarkov.exe" }),
        new StudioGameOption("helldivers_2", "Helldivers 2", false, new[] { "helldivers2.exe" }),
        new StudioGameOption("deep_rock_galactic", "Deep Rock Galactic", false, new[] { "FSD-Win64-Shipping.exe" }),
        new StudioGameOption("roblox", "Roblox", false, new[] { "RobloxPlayerBeta.exe" }),
        new StudioGameOption("minecraft", "Minecraft", false, new[] { "Minecraft.Windows.exe" })
    };

    /// <summary>
    /// Rules for the sample studio, parsed in place of the shipped file when the app isn't live.
    /// </summary>
    private const string SampleIni =
        "[the_finals.kill]\r\nregion = 0.65, 0.125, 0.33, 0.045\r\nwords = ELIMINATED | KNOCKED OUT\r\nexclude = BY\r\nmerge_ms = 4000\r\npriority = 2\r\n\r\n" +
        "[the_finals.kill.score_line]\r\nregion = 0.30, 0.52, 0.40, 0.24\r\nwords = ELIMINATION {number}\r\nforget_ms = 3000\r\nmerge_ms = 4000\r\n\r\n" +
        "[the_finals.revive]\r\nregion = 0.65, 0.172, 0.33, 0.045\r\nwords = REVIVED\r\n\r\n" +
        "[the_finals.match_end]\r\nregion = 0.25, 0.32, 0.5, 0.2\r\nwords = VICTORY | DEFEAT\r\ncooldown_ms = 60000";
}
