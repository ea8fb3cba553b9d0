/*
 * Backs a settings page that edits two stores at once. Engine settings are staged in fields and
 * written to the engine's file only on Save, while the window's own desktop settings are written
 * as soon as one changes. Engine-bound properties go through Change, which marks HasChanges and
 * clears SavedMessage, and desktop-bound ones go through Set and TrySaveDesktop. Load fills the
 * fields from an engine file without marking changes, SaveAsync validates, writes both files and
 * then awaits the apply callback, and RevertCommand reloads from disk. Audio levels take their own
 * debounced path, and plan changes can re-cap the resolution in the engine file by themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Stats;

namespace RenroLor.Desktop.ViewModels;

// Reads and writes both config files, so Replayly's settings page and the engine's behave the same.
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Settings object shared with the window; each desktop-only setter mutates it and then writes
    /// it through TrySaveDesktop.
    /// </summary>
    private readonly DesktopSettings _desktop;
    /// <summary>
    /// Awaited after a successful save, and after a plan change that rewrote the resolution, so the
    /// engine picks up what is now on disk.
    /// </summary>
    private readonly Func<Task> _applyToEngine;
    /// <summary>
    /// Empty means the default clips folder; OutputDirShown resolves it for display.
    /// </summary>
    private string _outputDir = "";
    private double _bufferSeconds = 60;
    private double _clipSeconds = 30;
    /// <summary>
    /// Value 0 means match the monitor: BufferAdvice turns it into the monitor's refresh rate
    /// clamped to 24 through 120, so a 144 Hz screen counts as 120.
    /// </summary>
    public IReadOnlyList<FpsOption> FpsOptions { get; } =
    [
        new FpsOption(0, "Match monitor (up to 120)"), new FpsOption(30, "30 fps"),
        new FpsOption(60, "60 fps"), new FpsOption(120, "120 fps"),
        new FpsOption(144, "144 fps"), new FpsOption(165, "165 fps"),
        new FpsOption(240, "240 fps")
    ];
    private FpsOption _fps;
    private ResolutionOption _resolution;
    private PlanViewModel? _plan;
    private double _bitrate;
    private string _codec = "auto";
    private bool _voiceClips;
    private string _voicePhrases = "clip that";
    private double _voiceClipSeconds;

    // "low" is the fewest false clips and works with any model; "high" catches voices the little
    // engine otherwise never recognizes, and costs a little CPU and a few more clips by accident.
    private string _voiceSensitivity = "medium";

    /// <summary>
    /// Holds the wait of the latest volume move; each new move cancels it, so only the last move of
    /// a drag writes the file.
    /// </summary>
    private CancellationTokenSource? _levelsPending;
    private string _saveHotkey = "F8";
    private string _recordHotkey = "F9";
    private bool _recordWithoutGame;
    private bool _gameFocus = true;
    private bool _discordPresence = true;
    private bool _detection;
    private bool _universalHud;
    private string _readingQuality = "medium";
    private bool _autoClip;
    private bool _journal;
    private bool _clipLoneDeaths = true;
    private bool _autoHighlights = true;
    private double _clipBeforeSeconds;
    private double _clipAfterSeconds;
    private bool _closeToTray;
    private string _sidePanelHotkey;
    private bool _hasChanges;
    private string? _savedMessage;
    private string? _cleanupPreview;
    private string _statsOverlayHotkey;

    /// <summary>
    /// NeedsPermission is the only state that enables the allow command; SignInAgain follows a
    /// successful permission request.
    /// </summary>
    private enum FrameTimingState { Allowed, NeedsPermission, SignInAgain }

    private FrameTimingState _frameTiming;
    private string? _frameTimingProblem;

    /// <summary>
    /// Order matters: the fps and resolution options, event toggles, audio tracks and MoreClipKeys
    /// must exist before Load, because Load writes into every one of them.
    /// </summary>
    internal SettingsViewModel(EngineSettings engine, DesktopSettings desktop, Func<Task> applyToEngine)
    {
        _desktop = desktop;
        _applyToEngine = applyToEngine;
        // Placeholders so these fields are never null before Load picks the real matches.
        _fps = FpsOptions[0];
        ResolutionOptions = Resolutions.Choices.Select(c => new ResolutionOption(c)).ToList();
        _resolution = ResolutionOptions[0];
        AutoClipEvents = EngineSettings.AllEvents
            .Select(e => new EventToggle(e, EventKinds.Plural(e), () =>
            {
                HasChanges = true;
                SavedMessage = null;
            }))
            .ToList();
        // The keys game, mic, discord and apps are the ones Load and ToEngineSettings use to look
        // up and store volumes and mutes.
        GameTrack = new AudioTrackViewModel("game", "Game", MarkChanged, OnLevelChanged);
        MicTrack = new AudioTrackViewModel("mic", "Microphone", MarkChanged, OnLevelChanged);
        DiscordTrack = new AudioTrackViewModel("discord", "Discord", MarkChanged, OnLevelChanged);
        AppsTrack = new AudioTrackViewModel("apps", "Other apps", MarkChanged, OnLevelChanged);
        AudioTracks = [GameTrack, MicTrack, DiscordTrack, AppsTrack];

        // The first lambda lets MoreClipKeys read the current save and record keys so it can check
        // its extra keys against them; the 60-second default buffer is replaced when Load runs.
        MoreClipKeys = new ClipKeybindsViewModel(
            () => new[] { SaveHotkey, RecordHotkey },
            () => { HasChanges = true; SavedMessage = null; },
            _bufferSeconds);

        Load(engine);
        _closeToTray = desktop.CloseToTray;
        _sidePanelHotkey = desktop.SidePanelHotkey;
        // The command only raises an event; the window that holds the engine's channel does the
        // deleting.
        CleanUpNowCommand = new RelayCommand(() => CleanUpNowRequested?.Invoke());
        _statsOverlayHotkey = desktop.StatsOverlay.Hotkey;
        // Off Windows the state starts as Allowed, so the permission button stays disabled there.
        _frameTiming =
            !OperatingSystem.IsWindows() || FrameTimingAccess.Allowed() ? FrameTimingState.Allowed :
            FrameTimingState.NeedsPermission;
        AllowFrameTimingCommand = new RelayCommand(
            () => AllowFrameTimingAsync(),
            () => _frameTiming == FrameTimingState.NeedsPermission);
        SaveCommand = new RelayCommand(() => SaveAsync(), () => HasChanges);
        // Only the engine file is reloaded; desktop-only settings were saved as they changed and
        // are not rolled back. HasChanges is cleared here by hand because Load never touches it.
        RevertCommand = new RelayCommand(() =>
        {
            Load(EngineSettings.Load(AppPaths.EngineSettingsFile));
            HasChanges = false;
        }, () => HasChanges);
    }

    public RelayCommand SaveCommand { get; }

    public RelayCommand RevertCommand { get; }

    /// <summary>
    /// Sends a named command to the running engine; ApplyLevelsNow uses it with "reload-audio" and
    /// ignores the returned flag.
    /// </summary>
    internal Func<string, bool>? EngineCommand { get; init; }

    public RelayCommand CleanUpNowCommand { get; }

    public RelayCommand AllowFrameTimingCommand { get; }

    public PlanViewModel? Plan
    {
        get => _plan;
        init
        {
            _plan = value;
            if (value is null)
                return;
            // Hooked once when the plan is given, so every later plan change re-runs the
            // plan-dependent checks in OnPlanChangedAsync.
            value.PlanChanged += _ => OnPlanChangedAsync();
        }
    }

    /// <summary>
    /// With no plan view model the page behaves as the free plan.
    /// </summary>
    private Plan CurrentPlan => _plan?.Plan ?? RenroLor.Desktop.Services.Plan.Free;

    private BrandEditorViewModel? _brand;

    public BrandEditorViewModel? Brand
    {
        get => _brand;
        internal set
        {
            _brand = value;
            // A brand editor assigned later is enabled or disabled by the current plan straight
            // away, not only on the next plan change.
            if (value is not null)
                value.IsEnabled = CanBrand;
            Raise(nameof(Brand));
        }
    }

    public bool CanBrand => PlanTools.Branding(CurrentPlan);

    public bool CannotBrand => !CanBrand;

    // The window opens its picker.
    public event Action? ShowBrandRequested;

    internal void ShowBrand() => ShowBrandRequested?.Invoke();

    // Each newly picked file is copied under Brand/mine, named by kind and by when it was loaded,
    // and older copies of the same kind are deleted.
    internal void OnBrandChanged(BrandEditorViewModel editor)
    {
        // Iterates a copy because each kind is removed from NewFiles inside the loop; a kind is
        // removed even when its file is missing, so it is not tried again.
        foreach (var kind in editor.NewFiles.ToList())
        {
            editor.NewFiles.Remove(kind);
            // Any kind other than logo or intro is treated as the outro.
            var picked = kind == "logo" ? editor.LogoPath
                : kind == "intro" ? editor.IntroPath : editor.OutroPath;
            if (picked is null || !File.Exists(picked))
                continue;

            string saved;
            try
            {
                var dir = Path.Combine(AppPaths.DataDir, "Brand", "mine");
                Directory.CreateDirectory(dir);
                // An intro picked as Clip.MP4 is saved as intro- followed by the current UTC ticks
                // and .mp4, so each new copy gets a name distinct from the previous one.
                saved = Path.Combine(dir,
                    $"{kind}-{DateTime.UtcNow.Ticks}{Path.GetExtension(picked).ToLowerInvariant()}");
                File.Copy(picked, saved);

                // Every other file starting with the same kind and a dash is deleted, leaving one
                // copy per kind when deletion succeeds; a file that cannot be deleted stays until
                // a later pick.
                foreach (var old in Directory.EnumerateFiles(dir, kind + "-*").Where(f => f != saved))
                {
                    try
                    {
                        File.Delete(old);
                    }
                    catch (IOException) { /* still drawing, or Windows is holding it */ }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // If it will not copy, the path it has is better than nothing.
                continue;
            }

            // Points the editor at the copy so the stored style no longer depends on the picked
            // original.
            if (kind == "logo") editor.LogoPath = saved;
            else if (kind == "intro") editor.IntroPath = saved;
            else editor.OutroPath = saved;
        }

        // Runs even when nothing was copied, so other editor changes captured by ToStyle are
        // stored as well.
        _desktop.Brand = editor.ToStyle();
        TrySaveDesktop();
    }

    /// <summary>
    /// Highest number of picture lines the plan allows, used to cap the resolution; the free plan's
    /// value when no plan is set.
    /// </summary>
    private int MaxLines => _plan?.RecordLines ?? Plans.Free.RecordLines;

    private async Task OnPlanChangedAsync()
    {
        if (_brand is not null)
            _brand.IsEnabled = CanBrand;
        Raise(nameof(CanBrand));
        Raise(nameof(CannotBrand));
        Raise(nameof(ResolutionHint));
        RaiseBufferAdvice();

        // EnforceResolution returns true only when it rewrote the engine file, so the engine is
        // re-applied only when its resolution actually changed.
        if (EnforceResolution() && _applyToEngine is not null)
            await _applyToEngine();
    }

    public IReadOnlyList<ResolutionOption> ResolutionOptions { get; }

    public ResolutionOption Resolution
    {
        get => _resolution;
        set
        {
            // Null is ignored so _resolution stays non-null for ResolutionHint and BufferAdvice,
            // which read it without checks.
            if (value is null)
                return;
            if (!Change(ref _resolution, value))
                return;
            Raise(nameof(ResolutionHint));
            RaiseBufferAdvice();
        }
    }

    public string ResolutionHint
    {
        get
        {
            var size = Resolutions.Effective(_resolution.Value, MaxLines);
            // A plan at 2160 lines or more gets the short 4K sentence; lower plans name their own
            // cap and point to the higher ones.
            var cap = MaxLines >= 2160
                ? $"{Plans.For(CurrentPlan).Label} records and exports up to 4K."
                : $"{Plans.For(CurrentPlan).Label} records and exports up to " +
                  $"{Resolutions.Name(MaxLines)}; Pro and Ultra go up to 4K.";
            return $"Records at {Resolutions.Name(size)}, or the monitor's own size if that's smaller. " +
                   $"Lower is lighter on the game and takes less space. {cap}";
        }
    }

    // Brought back under the window's plan whether the page was open when it changed or this is
    // the first load: what is on disk and what the buttons show have to mean the same thing.
    internal bool EnforceResolution()
    {
        try
        {
            // Works from the file on disk and the desktop's saved resolution, not the page's
            // unsaved choice, so a pending edit is never written. False means either nothing to
            // change or a read or write failure.
            var engine = EngineSettings.Load(AppPaths.EngineSettingsFile);
            var limited = Resolutions.Effective(_desktop.Resolution, MaxLines);
            if (engine.Resolution == limited)
                return false;
            engine.Resolution = limited;
            engine.Save(AppPaths.EngineSettingsFile);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public UpdatesViewModel Updates { get; init; }
    public NotificationsViewModel Notifications { get; init; }
    public FeedbackViewModel Feedback { get; init; }

    // Fires after the hotkey checks out, so a half-typed "Alt+" is not grabbed from the keyboard.
    public event Action<string>? SidePanelHotkeyChanged;
    public event Action<string>? StatsOverlayHotkeyChanged;
    public event Action? StatsOverlayChanged;
    public event Action? StorageRulesChanged;

    // Cleanup's reply arrives on the engine's own channel and only the window holds that, so
    // deleting is requested here and done there.
    public event Action? CleanUpNowRequested;

    public string OutputDir
    {
        get => _outputDir;
        set => Change(ref _outputDir, value);
    }

    /// <summary>
    /// Blank shows the default clips folder, matching what a blank value stands for.
    /// </summary>
    public string OutputDirShown => string.IsNullOrWhiteSpace(OutputDir) ? AppPaths.DefaultClipsDir : OutputDir;

    public double BufferSeconds
    {
        get => _bufferSeconds;
        set
        {
            // The displayed text rounds, so the number the checks use has to be the number it shows.
            if (!Change(ref _bufferSeconds, Math.Round(value)))
                return;
            Raise(nameof(BufferText));
            // Keeps both clip lengths within the buffer: lowering the buffer from 60 to 20 turns a
            // 30-second clip into 20. These go through their own setters, so they also mark
            // changes and refresh their text.
            if (ClipSeconds > _bufferSeconds)
                ClipSeconds = _bufferSeconds;
            if (VoiceClipSeconds > _bufferSeconds)
                VoiceClipSeconds = _bufferSeconds;
            // The extra clip keys share the same cap.
            MoreClipKeys.MaxSeconds = _bufferSeconds;
            RaiseBufferAdvice();
        }
    }

    /// <summary>
    /// Matches the upper clamp Load applies to a stored buffer length.
    /// </summary>
    public int MaxBufferSeconds => 1800;

    // Measured once and remembered: the answer cannot change while Replayly is open, and answering
    // it on every move of a slider would be asking the same question dozens of times a second.
    private static readonly Lazy<(int Height, int RefreshRate)> MainScreen =
        new(ReplayMemory.MainMonitor);

    /// <summary>
    /// Both lazies are static, so every instance of this page shares the one measurement per
    /// process.
    /// </summary>
    private static readonly Lazy<(long Bytes, int LogicalProcessors)> ThisPc =
        new(ReplayMemory.ThisPc);

    /// <summary>
    /// Recomputed on each read; BufferHint and BufferWarning each read it separately.
    /// </summary>
    private ReplayMemory.Advice? BufferAdvice
    {
        get
        {
            var (screenHeight, refreshRate) = MainScreen.Value;
            // Capture never exceeds the monitor: on a 1080-line screen a 1440 choice is estimated
            // as 1080.
            var frameHeight = Math.Min(screenHeight, Resolutions.Effective(_resolution.Value, MaxLines));

            // Match monitor records at whatever refresh that monitor runs at.
            var frameRate = Fps.Value > 0 ? Fps.Value : Math.Clamp(refreshRate, 24, 120);

            var (memory, cores) = ThisPc.Value;
            // The casts drop fractions; a bitrate of 0, shown as Auto, is passed through as 0.
            return ReplayMemory.For((int)BufferSeconds, frameHeight, frameRate, (int)Bitrate, memory, cores);
        }
    }

    public string BufferHint
    {
        get
        {
            var advice = BufferAdvice;
            // Null advice, or any level other than Expected or Noted, gives the plain sentence;
            // Caution and OutOfBounds text goes to BufferWarning instead, so one message never
            // appears in both places.
            return advice is not { Level: ReplayAdviceLevel.Expected or ReplayAdviceLevel.Noted }
                ? "Recent gameplay kept in memory, ready to save."
                : "Recent gameplay kept in memory, ready to save. " + advice.Text;
        }
    }

    public string? BufferWarning
    {
        get
        {
            var advice = BufferAdvice;
            return advice is { Level: ReplayAdviceLevel.Caution or ReplayAdviceLevel.OutOfBounds }
                ? advice.Text
                : null;
        }
    }

    public bool HasBufferWarning => BufferWarning is not null;

    /// <summary>
    /// Called by every setter that feeds BufferAdvice: resolution, buffer length, frame rate,
    /// bitrate and plan.
    /// </summary>
    private void RaiseBufferAdvice()
    {
        Raise(nameof(BufferHint));
        Raise(nameof(BufferWarning));
        Raise(nameof(HasBufferWarning));
    }

    public double ClipSeconds
    {
        get => _clipSeconds;
        set
        {
            // Capped at the buffer before rounding: with a 45-second buffer, 50 becomes 45.
            if (Change(ref _clipSeconds, Math.Round(Math.Min(value, BufferSeconds))))
                Raise(nameof(ClipText));
        }
    }

    public string BufferText => FormatSeconds(BufferSeconds);
    public string ClipText => FormatSeconds(ClipSeconds);

    public FpsOption Fps
    {
        get => _fps;
        set { if (Change(ref _fps, value)) RaiseBufferAdvice(); }
    }

    public double Bitrate
    {
        get => _bitrate;
        set
        {
            // Snaps to steps of 5 Mbps: 12 gives 10 and 13 gives 15; 0 stays 0 and reads as Auto.
            if (!Change(ref _bitrate, Math.Round(value / 5) * 5))
                return;
            Raise(nameof(BitrateText));
            RaiseBufferAdvice();
        }
    }

    public string BitrateText => Bitrate <= 0 ? "Auto" : $"{Bitrate:0} Mbps";

    /// <summary>
    /// Radio group: each getter compares the stored word, and only the button being switched on
    /// acts, so the one being switched off cannot overwrite the choice.
    /// </summary>
    public bool CodecAuto { get => _codec == "auto"; set { if (value) SetCodec("auto"); } }
    public bool CodecH264 { get => _codec == "h264"; set { if (value) SetCodec("h264"); } }
    public bool CodecHevc { get => _codec == "hevc"; set { if (value) SetCodec("hevc"); } }

    public AudioTrackViewModel GameTrack { get; }
    public AudioTrackViewModel MicTrack { get; }
    public AudioTrackViewModel DiscordTrack { get; }
    public AudioTrackViewModel AppsTrack { get; }
    public IReadOnlyList<AudioTrackViewModel> AudioTracks { get; }

    public bool VoiceClips
    {
        get => _voiceClips;
        set => Change(ref _voiceClips, value);
    }

    public string VoicePhrasesText
    {
        get => _voicePhrases;
        set
        {
            // Null becomes empty so the phrase helpers always receive a string.
            if (!Change(ref _voicePhrases, value ?? ""))
                return;
            Raise(nameof(VoicePhrasesProblem));
            Raise(nameof(VoicePhrasesAdvice));
        }
    }

    public string? VoicePhrasesProblem => VoicePhrases.Problem(_voicePhrases);

    // Never replaces the problem: a hint about the raw text that is already known not to work
    // would be advice about the wrong sentence.
    public string? VoicePhrasesAdvice => VoicePhrasesProblem is not null
        ? null
        : VoicePhrases.Advice(_voicePhrases);

    public double VoiceClipSeconds
    {
        get => _voiceClipSeconds;
        set { if (Change(ref _voiceClipSeconds, Math.Round(Math.Min(value, BufferSeconds)))) Raise(nameof(VoiceClipText)); }
    }

    /// <summary>
    /// Zero or less shows the placeholder text instead of a length.
    /// </summary>
    public string VoiceClipText => VoiceClipSeconds <= 0 ? "Clip length" : FormatSeconds(VoiceClipSeconds);

    public bool VoiceLow { get => _voiceSensitivity == "low"; set { if (value) SetVoiceSensitivity("low"); } }
    public bool VoiceMedium { get => _voiceSensitivity == "medium"; set { if (value) SetVoiceSensitivity("medium"); } }
    public bool VoiceHigh { get => _voiceSensitivity == "high"; set { if (value) SetVoiceSensitivity("high"); } }

    public string VoiceSensitivityHint => _voiceSensitivity switch
    {
        "low" => "Only a clear, close match counts. The fewest clips by accident; you may need to say it twice in a noisy room.",
        "high" => "Takes the loosest match. For noisy rooms and voices speech recognition finds hard; expect the odd clip by accident.",
        _ => "A good match counts. Recommended."
    };

    public string SaveHotkey
    {
        get => _saveHotkey;
        set
        {
            // Recheck lets MoreClipKeys re-test its extra keys against the changed key.
            if (Change(ref _saveHotkey, value))
                MoreClipKeys.Recheck();
        }
    }

    public string RecordHotkey
    {
        get => _recordHotkey;
        set
        {
            if (Change(ref _recordHotkey, value))
                MoreClipKeys.Recheck();
        }
    }

    // More keys on top of SaveHotkey, saved to the same file.
    public ClipKeybindsViewModel MoreClipKeys { get; }

    public bool RecordWithoutGame
    {
        get => _recordWithoutGame;
        set => Change(ref _recordWithoutGame, value);
    }

    public bool GameFocus
    {
        get => _gameFocus;
        set => Change(ref _gameFocus, value);
    }

    public bool DiscordPresence
    {
        get => _discordPresence;
        set => Change(ref _discordPresence, value);
    }

    public bool Detection
    {
        get => _detection;
        set => Change(ref _detection, value);
    }

    // Reads text out of whatever is on screen and tries to name a game, for anything whose
    // engine the screen modules have not been written for.
    public bool UniversalHud
    {
        get => _universalHud;
        set => Change(ref _universalHud, value);
    }

    // One word in the engine's own file, not a number to draw: where to land between CPU and
    // accuracy is a choice, not a measurement, and this is how the rest of this page already
    // offers that sort of choice.
    public bool QualityLow { get => _readingQuality == "low"; set { if (value) SetReadingQuality("low"); } }
    public bool QualityMedium { get => _readingQuality == "medium"; set { if (value) SetReadingQuality("medium"); } }
    public bool QualityHigh { get => _readingQuality == "high"; set { if (value) SetReadingQuality("high"); } }
    public bool QualityUltra { get => _readingQuality == "ultra"; set { if (value) SetReadingQuality("ultra"); } }

    public string ReadingQualityHint => _readingQuality switch
    {
        "low" => "One quick read of each part of the screen. Lightest on the CPU; small text gets misread more.",
        "high" => "Reads small text bigger, two ways, and a little more often. Fewer misses, more CPU.",
        "ultra" => "Reads three ways, twice as often. Catches the most, and uses the most CPU.",
        _ => "Reads small text bigger and sharper than Low, at little extra cost. Recommended."
    };

    public bool AutoClip
    {
        get => _autoClip;
        set => Change(ref _autoClip, value);
    }

    public bool ClipLoneDeaths
    {
        get => _clipLoneDeaths;
        set => Change(ref _clipLoneDeaths, value);
    }

    public bool AutoHighlights
    {
        get => _autoHighlights;
        set => Change(ref _autoHighlights, value);
    }

    // The journal is what the Events tab reads; off, that page has nothing to show.
    public bool Journal
    {
        get => _journal;
        set => Change(ref _journal, value);
    }

    public IReadOnlyList<EventToggle> AutoClipEvents { get; }

    public double ClipBeforeSeconds
    {
        get => _clipBeforeSeconds;
        set { if (Change(ref _clipBeforeSeconds, Math.Round(value))) Raise(nameof(ClipBeforeText)); }
    }

    public double ClipAfterSeconds
    {
        get => _clipAfterSeconds;
        set { if (Change(ref _clipAfterSeconds, Math.Round(value))) Raise(nameof(ClipAfterText)); }
    }

    public string ClipBeforeText => FormatSeconds(ClipBeforeSeconds);
    public string ClipAfterText => FormatSeconds(ClipAfterSeconds);
    public bool CloseToTray
    {
        get => _closeToTray;
        set
        {
            // Desktop-only: Set instead of Change, so it never enables Save; the file is written
            // at once.
            if (!Set(ref _closeToTray, value)) return;
            _desktop.CloseToTray = value;
            TrySaveDesktop();
        }
    }

    public string SidePanelHotkey
    {
        get => _sidePanelHotkey;
        set
        {
            // Trimmed, with null as empty, before comparing, so " Alt+C " and "Alt+C" are the
            // same. Text that does not parse stays in the box with SidePanelHotkeyProblem shown,
            // but is neither saved nor announced.
            value = value?.Trim() ?? "";
            if (!Set(ref _sidePanelHotkey, value)) return;
            Raise(nameof(SidePanelHotkeyProblem));
            if (!HotkeyText.TryParse(value, out _, out _)) return;
            _desktop.SidePanelHotkey = value;
            TrySaveDesktop();

            // Handing the combination to the keyboard stops the old one. Until the text names a
            // key it means nothing to grab, and grabbing never loses the one it has.
            SidePanelHotkeyChanged?.Invoke(value);
        }
    }

    public string? SidePanelHotkeyProblem =>
        HotkeyText.TryParse(_sidePanelHotkey, out _, out _)
            ? null
            : "Use a key with Ctrl, Alt or Shift, like Alt+Shift+C";

    /// <summary>
    /// Any edge other than "left", including an unknown one, shows as right.
    /// </summary>
    public bool DockLeft { get => _desktop.SidePanelEdge == "left"; set { if (value) SetEdge("left"); } }
    public bool DockRight { get => _desktop.SidePanelEdge != "left"; set { if (value) SetEdge("right"); } }

    /// <summary>
    /// Only exact matches light a button; a stored size other than 10, 50 or 500 leaves all three
    /// off.
    /// </summary>
    public bool Share10 { get => _desktop.ShareLimitMb == 10; set { if (value) SetShareLimit(10); } }
    public bool Share50 { get => _desktop.ShareLimitMb == 50; set { if (value) SetShareLimit(50); } }
    public bool Share500 { get => _desktop.ShareLimitMb == 500; set { if (value) SetShareLimit(500); } }

    /// <summary>
    /// Zero or negative counts as keep forever; picking it stores 0.
    /// </summary>
    public bool KeepForever { get => _desktop.DeleteAfterDays <= 0; set { if (value) SetDeleteAfter(0); } }
    public bool Keep7Days { get => _desktop.DeleteAfterDays == 7; set { if (value) SetDeleteAfter(7); } }
    public bool Keep30Days { get => _desktop.DeleteAfterDays == 30; set { if (value) SetDeleteAfter(30); } }
    public bool Keep90Days { get => _desktop.DeleteAfterDays == 90; set { if (value) SetDeleteAfter(90); } }

    /// <summary>
    /// Zero or negative counts as no limit; picking it stores 0.
    /// </summary>
    public bool NoSizeLimit { get => _desktop.MaxLibraryGb <= 0; set { if (value) SetSizeLimit(0); } }
    public bool Limit50Gb { get => _desktop.MaxLibraryGb == 50; set { if (value) SetSizeLimit(50); } }
    public bool Limit100Gb { get => _desktop.MaxLibraryGb == 100; set { if (value) SetSizeLimit(100); } }
    public bool Limit250Gb { get => _desktop.MaxLibraryGb == 250; set { if (value) SetSizeLimit(250); } }

    public string? CleanupPreview
    {
        get => _cleanupPreview;
        internal set
        {
            // Non-null text turns on the preview area through HasCleanupPreview.
            if (Set(ref _cleanupPreview, value))
                Raise(nameof(HasCleanupPreview));
        }
    }

    public bool HasCleanupPreview => _cleanupPreview is not null;

    public bool StatsOverlayOn
    {
        get => _desktop.StatsOverlay.On;
        // Stats toggles write straight into the desktop overlay settings; SetStat takes the
        // property name from its caller for the change notice.
        set => SetStat(o => o.On, (o, v) => o.On = v, value);
    }

    public bool StatsFps { get => _desktop.StatsOverlay.Fps; set => SetStat(o => o.Fps, (o, v) => o.Fps = v, value); }
    public bool StatsLows { get => _desktop.StatsOverlay.Lows; set => SetStat(o => o.Lows, (o, v) => o.Lows = v, value); }
    public bool StatsCpu { get => _desktop.StatsOverlay.Cpu; set => SetStat(o => o.Cpu, (o, v) => o.Cpu = v, value); }
    public bool StatsGpu { get => _desktop.StatsOverlay.Gpu; set => SetStat(o => o.Gpu, (o, v) => o.Gpu = v, value); }

    public bool StatsGpuTemp { get => _desktop.StatsOverlay.GpuTemp; set => SetStat(o => o.GpuTemp, (o, v) => o.GpuTemp = v, value); }
    public bool StatsVram { get => _desktop.StatsOverlay.Vram; set => SetStat(o => o.Vram, (o, v) => o.Vram = v, value); }
    public bool StatsRam { get => _desktop.StatsOverlay.Ram; set => SetStat(o => o.Ram, (o, v) => o.Ram = v, value); }

    /// <summary>
    /// Radio group over one stored corner word; only the button switched on writes it.
    /// </summary>
    public bool StatsTopLeft { get => _desktop.StatsOverlay.Corner == "top-left"; set { if (value) SetStatsCorner("top-left"); } }
    public bool StatsTopRight { get => _desktop.StatsOverlay.Corner == "top-right"; set { if (value) SetStatsCorner("top-right"); } }
    public bool StatsBottomLeft { get => _desktop.StatsOverlay.Corner == "bottom-left"; set { if (value) SetStatsCorner("bottom-left"); } }
    public bool StatsBottomRight { get => _desktop.StatsOverlay.Corner == "bottom-right"; set { if (value) SetStatsCorner("bottom-right"); } }

    public string StatsOverlayHotkey
    {
        get => _statsOverlayHotkey;
        set
        {
            value = value?.Trim() ?? "";
            if (!Set(ref _statsOverlayHotkey, value)) return;
            Raise(nameof(StatsOverlayHotkeyProblem));
            if (!HotkeyText.TryParse(value, out _, out _)) return;
            _desktop.StatsOverlay.Hotkey = value;
            TrySaveDesktop();

            // The combination goes to the keys and stops being the old one at once, instead of the
            // combination someone just chose doing nothing.
            StatsOverlayHotkeyChanged?.Invoke(value);
        }
    }

    public string? StatsOverlayHotkeyProblem =>
        HotkeyText.TryParse(_statsOverlayHotkey, out _, out _)
            ? null
            : "Use a key with Ctrl, Alt or Shift, like Alt+Shift+F";

    public bool FrameTimingNeedsPermission => _frameTiming == FrameTimingState.NeedsPermission;
    public bool FrameTimingNeedsSignIn => _frameTiming == FrameTimingState.SignInAgain;

    public string? FrameTimingProblem
    {
        get => _frameTimingProblem;
        private set
        {
            if (Set(ref _frameTimingProblem, value))
                Raise(nameof(HasFrameTimingProblem));
        }
    }

    public bool HasFrameTimingProblem => _frameTimingProblem is not null;

    internal void OnFrameTimingChecked(FrameTiming timing)
    {
        // Ok always moves to Allowed. A NeedsPermission report only demotes from Allowed, so
        // SignInAgain holds until a check reports Ok; any other result changes nothing.
        if (timing == FrameTiming.Ok)
            SetFrameTiming(FrameTimingState.Allowed);
        else if (timing == FrameTiming.NeedsPermission &&
                 _frameTiming == FrameTimingState.Allowed)
            SetFrameTiming(FrameTimingState.NeedsPermission);
    }

    private async Task AllowFrameTimingAsync()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Clears an earlier error so a retry starts without it.
        FrameTimingProblem = null;
        var error = await FrameTimingAccess.RequestAsync();
        if (error is null)
        {
            SetFrameTiming(FrameTimingState.SignInAgain);
        }
        else
        {
            FrameTimingProblem = error;
        }
    }

    private void SetFrameTiming(FrameTimingState state)
    {
        // Notifications and the command's enabled state refresh only on a real change.
        if (_frameTiming == state) return;
        _frameTiming = state;
        Raise(nameof(FrameTimingNeedsPermission));
        Raise(nameof(FrameTimingNeedsSignIn));
        AllowFrameTimingCommand.NotifyCanExecuteChanged();
    }

    private void SetStat(Func<StatsOverlaySettings, bool> get, Action<StatsOverlaySettings, bool> set, bool value,
        [CallerMemberName] string? name = null)
    {
        // An unchanged value saves and raises nothing, so a binding echoing the same value does
        // not rewrite the file.
        if (get(_desktop.StatsOverlay) == value)
            return;
        set(_desktop.StatsOverlay, value);
        TrySaveDesktop();
        Raise(name);
        // Raised after the file is written, so listeners read the new overlay settings.
        StatsOverlayChanged?.Invoke();
    }

    private void SetStatsCorner(string corner)
    {
        if (_desktop.StatsOverlay.Corner == corner)
            return;
        _desktop.StatsOverlay.Corner = corner;
        TrySaveDesktop();
        Raise(nameof(StatsTopLeft));
        Raise(nameof(StatsTopRight));
        Raise(nameof(StatsBottomLeft));
        Raise(nameof(StatsBottomRight));
        StatsOverlayChanged?.Invoke();
    }

    public bool GameArtOnline
    {
        get => _desktop.GameArtOnline;
        set
        {
            if (_desktop.GameArtOnline == value)
                return;
            _desktop.GameArtOnline = value;
            TrySaveDesktop();
            Raise(nameof(GameArtOnline));
        }
    }

    public bool HasChanges
    {
        get => _hasChanges;
        private set
        {
            // Save and Revert are enabled only while HasChanges is true, so both must be told when
            // it flips.
            if (!Set(ref _hasChanges, value))
                return;

            SaveCommand.NotifyCanExecuteChanged();
            RevertCommand.NotifyCanExecuteChanged();
        }
    }

    public string? SavedMessage
    {
        get => _savedMessage;
        private set => Set(ref _savedMessage, value);
    }

    /// <summary>
    /// Builds a full engine object from the page; the second-based casts lose nothing because their
    /// setters already round. Resolution is plan-capped, blank save or record keys fall back to F8
    /// and F9, and voice phrases are rebuilt from their parsed form, so a phrase with Words "clip
    /// that" and Seconds 20 is written as "clip that 20", joined by commas.
    /// </summary>
    internal EngineSettings ToEngineSettings() => new()
    {
        OutputDir = OutputDir.Trim(),
        BufferSeconds = (int)BufferSeconds,
        ClipSeconds = (int)ClipSeconds,
        Fps = Fps.Value,
        BitrateMbps = (int)Bitrate,

        // Clamped here too, so no save can carry a size this plan may not have around.
        Resolution = Resolutions.Effective(_resolution.Value, MaxLines),
        Codec = _codec,
        GameAudio = GameTrack.IsRecorded,
        MicAudio = MicTrack.IsRecorded,
        DiscordAudio = DiscordTrack.IsRecorded,
        AppsAudio = AppsTrack.IsRecorded,
        Volumes = AudioTracks.ToDictionary(t => t.Key, t => (int)t.Volume),
        MutedAudio = AudioTracks.Where(t => t.IsMuted).Select(t => t.Key).ToList(),
        VoiceClips = VoiceClips,
        VoicePhrases = string.Join(", ", VoicePhrases.Parse(_voicePhrases).Select(
            p => p.Seconds > 0 ? $"{p.Words} {p.Seconds}" : p.Words)),
        VoiceClipSeconds = (int)VoiceClipSeconds,
        VoiceSensitivity = _voiceSensitivity,
        SaveHotkey = string.IsNullOrWhiteSpace(SaveHotkey) ? "F8" : SaveHotkey.Trim(),
        MoreClipHotkeys = MoreClipKeys.ToKeybinds(),
        RecordHotkey = string.IsNullOrWhiteSpace(RecordHotkey) ? "F9" : RecordHotkey.Trim(),
        RecordWithoutGame = RecordWithoutGame,
        GameFocus = GameFocus,
        DiscordPresence = DiscordPresence,
        Detection = Detection,
        UniversalHud = UniversalHud,
        ReadingQuality = _readingQuality,
        AutoClip = AutoClip,
        Journal = Journal,
        AutoClipEvents = AutoClipEvents.Where(e => e.IsOn).Select(e => e.Name).ToList(),
        ClipBeforeSeconds = (int)ClipBeforeSeconds,
        ClipAfterSeconds = (int)ClipAfterSeconds,
        ClipLoneDeaths = ClipLoneDeaths,
        AutoHighlights = AutoHighlights
    };

    /// <summary>
    /// Checks run before any write, clip keys first; phrase problems block saving only while voice
    /// clips are on.
    /// </summary>
    private async Task SaveAsync()
    {
        if (MoreClipKeys.FirstProblem is { } keyProblem)
        {
            SavedMessage = $"Fix the clip keys first. {keyProblem}";
            return;
        }

        if (VoiceClips && VoicePhrasesProblem is { } phraseProblem)
        {
            SavedMessage = $"Fix the voice phrases first. {phraseProblem}";
            return;
        }

        try
        {
            // The engine file gets the plan-capped size while the desktop file keeps the raw
            // choice, so EnforceResolution can raise the engine's size again under a larger plan.
            ToEngineSettings().Save(AppPaths.EngineSettingsFile);
            _desktop.Resolution = _resolution.Value;
            TrySaveDesktop();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SavedMessage = $"Couldn't save the settings: {e.Message}";
            return;
        }

        // Reached only after the engine file was written; the restart message is set before the
        // apply callback is awaited.
        HasChanges = false;
        SavedMessage = "Saved. The engine is restarting with the new settings.";
        if (_applyToEngine is not null)
            await _applyToEngine();
    }

    // Plain field setup, deliberately not through Change(), so loading does not mark the page as changed.
    private void Load(EngineSettings s)
    {
        _outputDir = s.OutputDir;
        // Stored values are clamped into the page's ranges: a stored buffer of 5 and clip of 40
        // load as 10 and 10.
        _bufferSeconds = Math.Clamp(s.BufferSeconds, 10, 1800);
        _clipSeconds = Math.Clamp(s.ClipSeconds, 5, (int)_bufferSeconds);
        // An fps missing from FpsOptions gets an option of its own, so 75 becomes "75 fps" and
        // survives the next save.
        _fps = FpsOptions.FirstOrDefault(o => o.Value == s.Fps) ?? new FpsOption(s.Fps, $"{s.Fps} fps");
        // Taken from the desktop file, since the engine file holds only the plan-capped size.
        _resolution = ResolutionOptions.FirstOrDefault(o => o.Value == _desktop.Resolution) ?? ResolutionOptions[0];
        _bitrate = Math.Clamp(s.BitrateMbps, 0, 300);
        // Any codec word other than h264 or hevc falls back to auto.
        _codec = s.Codec is "h264" or "hevc" ? s.Codec : "auto";

        GameTrack.Load(s.GameAudio, s.VolumeOf("game"), s.IsMuted("game"));
        MicTrack.Load(s.MicAudio, s.VolumeOf("mic"), s.IsMuted("mic"));
        DiscordTrack.Load(s.DiscordAudio, s.VolumeOf("discord"), s.IsMuted("discord"));
        AppsTrack.Load(s.AppsAudio, s.VolumeOf("apps"), s.IsMuted("apps"));

        _voiceClips = s.VoiceClips;
        _voicePhrases = s.VoicePhrases;
        _voiceClipSeconds = Math.Clamp(s.VoiceClipSeconds, 0, (int)_bufferSeconds);
        // Unknown sensitivity or reading-quality words fall back to medium, so exactly one radio
        // button is always lit.
        _voiceSensitivity = EngineSettings.VoiceSensitivities.Contains(s.VoiceSensitivity) ? s.VoiceSensitivity : "medium";
        _saveHotkey = s.SaveHotkey;
        _recordHotkey = s.RecordHotkey;
        // The extra keys take the freshly clamped buffer length as their cap before their own
        // values are loaded.
        MoreClipKeys.MaxSeconds = _bufferSeconds;
        MoreClipKeys.Load(s.MoreClipHotkeys);
        _recordWithoutGame = s.RecordWithoutGame;
        _gameFocus = s.GameFocus;
        _discordPresence = s.DiscordPresence;
        _detection = s.Detection;
        _universalHud = s.UniversalHud;
        _readingQuality = EngineSettings.ReadingQualities.Contains(s.ReadingQuality) ? s.ReadingQuality : "medium";
        _autoClip = s.AutoClip;
        _journal = s.Journal;
        _clipBeforeSeconds = Math.Clamp(s.ClipBeforeSeconds, 0, 60);
        _clipAfterSeconds = Math.Clamp(s.ClipAfterSeconds, 0, 30);
        _clipLoneDeaths = s.ClipLoneDeaths;
        _autoHighlights = s.AutoHighlights;
        foreach (var toggle in AutoClipEvents)
            toggle.Load(s.AutoClipEvents.Contains(toggle.Name));
        // An empty property name tells bindings that every property may have changed, which covers
        // all the fields set directly above.
        Raise(string.Empty);
    }

    private void SetEdge(string edge)
    {
        if (_desktop.SidePanelEdge == edge) return;
        _desktop.SidePanelEdge = edge;
        TrySaveDesktop();
        Raise(nameof(DockLeft));
        Raise(nameof(DockRight));
    }

    private void SetDeleteAfter(int days)
    {
        if (_desktop.DeleteAfterDays == days) return;
        _desktop.DeleteAfterDays = days;
        TrySaveDesktop();
        Raise(nameof(KeepForever));
        Raise(nameof(Keep7Days));
        Raise(nameof(Keep30Days));
        Raise(nameof(Keep90Days));
        // Deletion and size rules raise StorageRulesChanged so listeners can apply them; the share
        // limit below raises no event and is only saved.
        StorageRulesChanged?.Invoke();
    }

    private void SetSizeLimit(int gigabytes)
    {
        if (_desktop.MaxLibraryGb == gigabytes) return;
        _desktop.MaxLibraryGb = gigabytes;
        TrySaveDesktop();
        Raise(nameof(NoSizeLimit));
        Raise(nameof(Limit50Gb));
        Raise(nameof(Limit100Gb));
        Raise(nameof(Limit250Gb));
        StorageRulesChanged?.Invoke();
    }

    private void SetShareLimit(int megabytes)
    {
        if (_desktop.ShareLimitMb == megabytes) return;
        _desktop.ShareLimitMb = megabytes;
        TrySaveDesktop();
        Raise(nameof(Share10));
        Raise(nameof(Share50));
        Raise(nameof(Share500));
    }

    private void SetVoiceSensitivity(string sensitivity)
    {
        // Change raises VoiceLow through the explicit name; the other two buttons and the hint are
        // raised here.
        if (!Change(ref _voiceSensitivity, sensitivity, nameof(VoiceLow))) return;
        Raise(nameof(VoiceMedium));
        Raise(nameof(VoiceHigh));
        Raise(nameof(VoiceSensitivityHint));
    }

    private void MarkChanged()
    {
        HasChanges = true;
        SavedMessage = null;
    }

    // Volumes do not change any capture rules, so moving one must not cut a recording in progress.
    // Waits for the last move before saving.
    private async void OnLevelChanged()
    {
        // Each move cancels the previous wait, so only a move followed by 150 ms without another
        // reaches ApplyLevelsNow.
        _levelsPending?.Cancel();
        var pending = _levelsPending = new CancellationTokenSource();
        try
        {
            await Task.Delay(150, pending.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        ApplyLevelsNow();
    }

    // Only the audio levels this page displays, not every other setting it picked up by loading the whole file.
    internal void ApplyLevelsNow()
    {
        try
        {
            new EngineSettings
            {
                Volumes = AudioTracks.ToDictionary(t => t.Key, t => (int)t.Volume),
                MutedAudio = AudioTracks.Where(t => t.IsMuted).Select(t => t.Key).ToList()
            }.SaveAudioLevels(AppPaths.EngineSettingsFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SavedMessage = $"Couldn't save the volume: {e.Message}";
            return;
        }

        // The engine is told to reload audio only after the write succeeded.
        EngineCommand?.Invoke("reload-audio");
    }

    private void SetReadingQuality(string quality)
    {
        if (!Change(ref _readingQuality, quality, nameof(QualityLow))) return;
        Raise(nameof(QualityMedium));
        Raise(nameof(QualityHigh));
        Raise(nameof(QualityUltra));
        Raise(nameof(ReadingQualityHint));
    }

    private void SetCodec(string codec)
    {
        if (!Change(ref _codec, codec, nameof(CodecAuto))) return;
        Raise(nameof(CodecH264));
        Raise(nameof(CodecHevc));
    }

    private bool Change<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!Set(ref field, value, name)) return false;
        // Set returns false when the value is unchanged, and then nothing is marked.
        // OutputDirShown depends on OutputDir without a setter of its own, so it is raised here.
        if (name == nameof(OutputDir)) Raise(nameof(OutputDirShown));
        HasChanges = true;
        SavedMessage = null;
        return true;
    }

    // The window's own settings are local: losing them to a locked file is not reason to show a
    // message about it, and they will be written again the next time someone changes one.
    private void TrySaveDesktop()
    {
        try
        {
            _desktop.Save();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal static string FormatSeconds(double seconds)
    {
        // Whole minutes read as minutes, so 120 gives "2 min"; other values from 60 up split, so
        // 90 gives "1m 30s"; below 60, 45 gives "45 s".
        if (seconds >= 60 && seconds % 60 == 0)
            return $"{seconds / 60:0} min";

        return seconds >= 60 ? $"{(int)seconds / 60}m {(int)seconds % 60}s" : $"{seconds:0} s";
    }
}
