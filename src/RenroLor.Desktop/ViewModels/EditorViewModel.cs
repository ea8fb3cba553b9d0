using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Editing;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// The video editor for one clip: cut out dead time, split it into parts, arrange
/// them and save a new clip with the same game and moments.
/// The original is never touched, and every edit survives closing the app.
/// </summary>
public sealed class EditorViewModel : ObservableObject
{
    /// <summary>How far the skip buttons move through the edit.</summary>
    private const double SkipSeconds = 5;

    /// <summary>Small lead when playback reaches a cut, so it never freezes on the last frame.</summary>
    private const double CutLookAhead = 0.03;

    private readonly MainViewModel _main;
    private readonly object _returnTo;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(MainViewModel.PlaybackPollMilliseconds) };
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(MainViewModel.EditProjectSaveDelayMilliseconds) };
    private readonly string _projectFile;
    private IVideoPlayer? _player;
    private int _playingIndex;
    private double _position;
    private bool _isPlaying;
    private bool _ended;
    private double _volume;
    private string? _error;
    private DateTime _holdPositionUntil = DateTime.MinValue;
    private int _selectedIndex;
    private double _zoom = 1;
    private bool _isExporting;
    private int _exportProgress;
    private CancellationTokenSource? _exportCancel;
    private ExportQualityOption _quality;
    private bool _resumed;
    private ExportShapeChoice _shape;
    private double _focus = 0.5;
    private BrandChoice _brand;
    private IReadOnlyList<BrandChoice> _brands;
    private bool _captionsOn;
    private string? _captionsText;
    private bool _captionsStale;
    private bool _isMakingCaptions;
    private int _captionsProgress;
    private CancellationTokenSource? _captionsCancel;
    private bool _showExportOptions;

    /// <param name="start">With <paramref name="end"/>, the part of the clip to keep from the start, as the player's trim marked it.</param>
    internal EditorViewModel(MainViewModel main, ClipItemViewModel clip, object returnTo, double? start = null, double? end = null)
    {
        _main = main;
        _returnTo = returnTo;
        Clip = clip;
        var settings = main.DesktopSettings;
        // With neither a duration nor metadata, the clip counts as 0 s long, which leaves export
        // disabled.
        var length = clip.File.Duration?.TotalSeconds ?? clip.File.Metadata?.Seconds ?? 0;
        _projectFile = EditProject.PathFor(AppPaths.DataDir, clip.Path);
        // A saved project is only resumed in the live app, and only when no trim range was handed
        // in. A trim from the player starts a fresh edit from the whole clip.
        var saved = main.IsLive && start is null ? EditProject.Load(_projectFile)?.ToTimeline(clip.Path, length) : null;
        _resumed = saved != null;
        Timeline = saved ?? EditTimeline.Whole(clip.Path, length);
        // The trim from the player is applied after the timeline exists, so it replaces a resumed
        // edit rather than being merged with it.
        if (start is { } from && end is { } to) Timeline.KeepOnly(from, to);
        Timeline.Changed += OnTimelineChanged;
        _timer.Tick += (_, _) => Poll();
        _saveTimer.Tick += (_, _) => SaveProject();

        var plan = main.Plan.Plan;
        _volume = Math.Clamp(settings.PlayerVolume, 0, 100);
        _quality = Qualities.FirstOrDefault(q => q.Label == settings.EditExportQuality) ?? Qualities[0];
        // A saved shape the plan does not include falls back to the first shape.
        _shape = ExportShapeChoice.ById(settings.EditExportShape) is var shape && shape.AllowedOn(plan) ? shape : ExportShapeChoice.All[0];
        _focus = Math.Clamp(settings.EditExportFocus, 0, 1);
        _brands = BrandChoices();
        // A saved brand that is missing or not allowed falls back to the first choice, "No brand".
        _brand = _brands.FirstOrDefault(b => b.Id == settings.EditExportBrand && b.AllowedOn(plan)) ?? _brands[0];
        _captionsOn = settings.EditExportCaptions && PlanTools.Captions(plan);
        // Starts empty rather than null, which HasCaptions relies on.
        _captionsText = "";

        PlayPauseCommand = new RelayCommand(PlayPause);
        BackCommand = new RelayCommand(Back);
        SkipBackCommand = new RelayCommand(() => SeekTo(Math.Max(0, _position - SkipSeconds)));
        SkipForwardCommand = new RelayCommand(() => SeekTo(Math.Min(Duration, _position + SkipSeconds)));
        PreviousCutCommand = new RelayCommand(PreviousCut);
        NextCutCommand = new RelayCommand(NextCut);
        // Edits are locked while exporting, so the timeline being exported cannot change under it.
        SplitCommand = new RelayCommand(Split, () => !_isExporting);
        DeleteCommand = new RelayCommand(() => DeletePart(_selectedIndex), () => !_isExporting && Parts.Count > 1);
        DuplicateCommand = new RelayCommand(() => Edit(() => Timeline.Duplicate(_selectedIndex)), () => !_isExporting && Parts.Count > 0);
        MoveEarlierCommand = new RelayCommand(() => MovePart(_selectedIndex, _selectedIndex - 1), () => !_isExporting && _selectedIndex > 0);
        MoveLaterCommand = new RelayCommand(() => MovePart(_selectedIndex, _selectedIndex + 1), () => !_isExporting && _selectedIndex < Parts.Count - 1);
        TrimStartHereCommand = new RelayCommand(() => TrimHere(SegmentEdge.Start), () => !_isExporting);
        TrimEndHereCommand = new RelayCommand(() => TrimHere(SegmentEdge.End), () => !_isExporting);
        UndoCommand = new RelayCommand(() => Edit(Timeline.Undo), () => !_isExporting && Timeline.CanUndo);
        RedoCommand = new RelayCommand(() => Edit(Timeline.Redo), () => !_isExporting && Timeline.CanRedo);
        StartOverCommand = new RelayCommand(() => Edit(Timeline.Reset), () => !_isExporting && Timeline.IsEdited);
        // Export waits for captions to finish and needs an edit longer than zero.
        ExportCommand = new RelayCommand(() => _ = ExportAsync(), () => !_isExporting && !_isMakingCaptions && Duration > 0);
        CancelExportCommand = new RelayCommand(() => _exportCancel?.Cancel());
        ZoomInCommand = new RelayCommand(() => Zoom *= 2);
        ZoomOutCommand = new RelayCommand(() => Zoom /= 2);
        MakeCaptionsCommand = new RelayCommand(() => _ = MakeCaptionsAsync(), () => SpeechCaptions.Available && !_isMakingCaptions && !_isExporting);
        CancelCaptionsCommand = new RelayCommand(() => _captionsCancel?.Cancel());
        ToggleExportOptionsCommand = new RelayCommand(() => ShowExportOptions = !ShowExportOptions);
        EditBrandCommand = new RelayCommand(_main.ShowBrandSettings);

        Rebuild();
        _ = LoadTeamKitsAsync();
    }

    public MainViewModel Main => _main;
    internal object ReturnTo => _returnTo;
    public ClipItemViewModel Clip { get; }
    internal EditTimeline Timeline { get; }

    public RelayCommand PlayPauseCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand SkipBackCommand { get; }
    public RelayCommand SkipForwardCommand { get; }
    public RelayCommand PreviousCutCommand { get; }
    public RelayCommand NextCutCommand { get; }
    public RelayCommand SplitCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand DuplicateCommand { get; }
    public RelayCommand MoveEarlierCommand { get; }
    public RelayCommand MoveLaterCommand { get; }
    public RelayCommand TrimStartHereCommand { get; }
    public RelayCommand TrimEndHereCommand { get; }
    public RelayCommand UndoCommand { get; }
    public RelayCommand RedoCommand { get; }
    public RelayCommand StartOverCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand CancelExportCommand { get; }
    public RelayCommand ZoomInCommand { get; }
    public RelayCommand ZoomOutCommand { get; }
    public RelayCommand MakeCaptionsCommand { get; }
    public RelayCommand CancelCaptionsCommand { get; }
    public RelayCommand ToggleExportOptionsCommand { get; }
    public RelayCommand EditBrandCommand { get; }

    public bool IsLive => _main.IsLive;
    public string Title => Clip.HasSummary ? Clip.Summary : Clip.Game + " clip";
    public string Subtitle => Clip.Game + " · " + Clip.When + " · original "
        + Format.Duration(TimeSpan.FromSeconds(Timeline.SourceDuration(Clip.Path)));

    /// <summary>What the back button says, so it is clear where it returns to.</summary>
    public string BackLabel => _returnTo switch
    {
        PlayerViewModel => "Clip",
        HomePage => "Home",
        _ => "Clips"
    };

    /// <summary>True when this edit is the one exported for this clip before, so re-exporting will not pile up duplicates.</summary>
    public bool IsResumed
    {
        get => _resumed;
        private set => Set(ref _resumed, value);
    }

    public IReadOnlyList<EditPartViewModel> Parts { get; private set; } = [];
    public IReadOnlyList<EditorMarker> Markers { get; private set; } = [];
    /// <summary>Edited-time positions of the joins between parts, for the snap while dragging.</summary>
    public IReadOnlyList<double> Cuts { get; private set; } = [];
    public double Duration => Timeline.Duration;
    public string DurationText => Format.Duration(TimeSpan.FromSeconds(Duration));
    public string PositionText => Format.Duration(TimeSpan.FromSeconds(_position));

    /// <summary>What the edit keeps, in one line under the preview.</summary>
    public string Summary
    {
        get
        {
            var source = Timeline.SourceDuration(Clip.Path);
            var parts = Parts.Count == 1 ? "1 part" : Parts.Count + " parts";
            var cut = source - Duration;
            // Differences under 0.05 s are rounding, not a cut, so no "0.0 s cut" is shown.
            return cut > 0.05
                ? parts + " · " + Duration.ToString("0.0") + " s · " + cut.ToString("0.0") + " s cut"
                : parts + " · " + Duration.ToString("0.0") + " s";
        }
    }

    /// <summary>Edited-time position the playhead shows, in seconds. Dragging it seeks anywhere in the edit.</summary>
    public double Position
    {
        get => _position;
        set => SeekTo(value);
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set { if (Set(ref _isPlaying, value)) Raise(nameof(IsPaused)); }
    }

    public bool IsPaused => !_isPlaying;

    /// <summary>Playback volume, 0 (muted) to 100. Saved between clips and restarts.</summary>
    public double Volume
    {
        get => _volume;
        set
        {
            // Rounded and clamped first, so the int stored in settings below matches the value
            // shown.
            value = Math.Clamp(Math.Round(value), 0, 100);
            if (!Set(ref _volume, value)) return;
            // The player takes volume as 0 to 1.
            if (_player != null) _player.Volume = (float)(_volume / 100.0);
            _main.DesktopSettings.PlayerVolume = (int)_volume;
            _main.SaveDesktopSettingsSoon();
        }
    }

    public string? Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error != null;

    /// <summary>Index of the part being edited in the filmstrip, so its handles can be dragged.</summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Clamped to the parts that exist. With no parts it clamps to 0, never to -1.
            value = Math.Clamp(value, 0, Math.Max(0, Parts.Count - 1));
            if (!Set(ref _selectedIndex, value)) return;
            for (var i = 0; i < Parts.Count; i++) Parts[i].IsSelected = i == value;
            Raise(nameof(SelectedPart));
            RefreshCommands();
        }
    }

    public EditPartViewModel? SelectedPart => _selectedIndex < Parts.Count ? Parts[_selectedIndex] : null;

    /// <summary>How many times wider than the view the filmstrip is. 1 fits everything.</summary>
    public double Zoom
    {
        get => _zoom;
        // Limited to 1 to 40 times. Zooming in from 32 gives 40, not 64.
        set { if (Set(ref _zoom, Math.Clamp(value, 1, 40))) Raise(nameof(ZoomText)); }
    }

    /// <summary>
    /// Values just above 1 still read as "Fit".
    /// </summary>
    public string ZoomText => _zoom < 1.05 ? "Fit" : _zoom.ToString("0.#") + "×";

    public IReadOnlyList<ExportQualityOption> Qualities => EditExport.Qualities;

    public ExportQualityOption Quality
    {
        get => _quality;
        set
        {
            if (value is null || !Set(ref _quality, value)) return;
            _main.DesktopSettings.EditExportQuality = value.Label;
            _main.SaveDesktopSettingsSoon();
        }
    }

    public bool IsExporting
    {
        get => _isExporting;
        private set
        {
            if (!Set(ref _isExporting, value)) return;
            Raise(nameof(IsNotExporting));
            RefreshCommands();
        }
    }

    public bool IsNotExporting => !_isExporting;

    public int ExportProgress
    {
        get => _exportProgress;
        private set { if (Set(ref _exportProgress, value)) Raise(nameof(ExportText)); }
    }

    public string ExportText => $"Exporting… {_exportProgress}%";

    public string ExportHint
    {
        get
        {
            var shapes = _shape.Shapes.Count > 1
                ? $"Saved next to the original as {_shape.Shapes.Count} new clips, one in each shape, with their moments."
                : "Saved next to the original as a new clip, with its moments.";
            var size = _quality.Quality == ExportQuality.Original ? "Re-encoded at the clip's own size." : _quality.Detail + ".";
            return shapes + " " + size;
        }
    }

    /// <summary>The shape of the saved clip. Trimming and reordering do not depend on it.</summary>
    public IReadOnlyList<ExportShapeChoice> Shapes => ExportShapeChoice.All;

    public ExportShapeChoice Shape
    {
        get => _shape;
        set
        {
            if (value is null || value == _shape) return;
            if (!value.AllowedOn(_main.Plan.Plan))
            {
                _main.ShowToast(value.Needs == Plan.Ultra
                                    ? "All three shapes in one export comes with Ultra. Pro exports one shape at a time."
                                    : value.Label + " exports come with Pro: crop to 9:16 for TikTok, Shorts and Reels, or 1:1 for Instagram and X.");
                // snap the box back in case it was left on a shape the plan does not include
                Dispatcher.UIThread.Post(() => Raise(nameof(Shape)));
                return;
            }
            _shape = value;
            Raise(nameof(Shape));
            Raise(nameof(Crops));
            Raise(nameof(ExportHint));
            _main.DesktopSettings.EditExportShape = value.Id;
            _main.SaveDesktopSettingsSoon();
        }
    }

    /// <summary>Cropping needs a 16:9 source, so it is switched off while exporting the original size.</summary>
    public bool Crops => _shape.Crops;

    /// <summary>Where the crop points, from 0 (far left) to 1 (far right). Centre keeps the middle of the frame.</summary>
    public double Focus
    {
        get => _focus;
        set
        {
            // Rounded to two places before clamping, so a drag to 0.456 stores 0.46.
            if (!Set(ref _focus, Math.Clamp(Math.Round(value, 2), 0, 1))) return;
            Raise(nameof(FocusText));
            _main.DesktopSettings.EditExportFocus = _focus;
            _main.SaveDesktopSettingsSoon();
        }
    }

    /// <summary>
    /// Everything from 0.4 to 0.6 reads as "Centre".
    /// </summary>
    public string FocusText =>
        _focus < 0.4 ? "Left" :
        _focus > 0.6 ? "Right" : "Centre";

    /// <summary>The brand choices offered: your own, your team kits, or none.</summary>
    public IReadOnlyList<BrandChoice> Brands
    {
        get => _brands;
        private set => Set(ref _brands, value);
    }

    public BrandChoice Brand
    {
        get => _brand;
        set
        {
            if (value is null || value == _brand) return;
            if (!value.AllowedOn(_main.Plan.Plan))
            {
                _main.ShowToast("Your logo and name on exports come with Pro. Teams on Ultra share brand kits.");
                // Posted after the binding completes, so the box snaps back to the current brand.
                Dispatcher.UIThread.Post(() => Raise(nameof(Brand)));
                return;
            }
            _brand = value;
            Raise(nameof(Brand));
            _main.DesktopSettings.EditExportBrand = value.Id;
            _main.SaveDesktopSettingsSoon();
        }
    }

    /// <summary>Burn captions into the saved clip: what RenroLor heard in it, read and fixed by hand.</summary>
    public bool CaptionsOn
    {
        get => _captionsOn;
        set
        {
            // turning them on asks the license first, and puts the box back if the plan does not have it
            if (value && !PlanTools.Captions(_main.Plan.Plan))
            {
                _main.ShowToast("Captions come with Pro: made from what's said in the clip, on your PC.");
                // Posted after the binding completes, so the box snaps back to off.
                Dispatcher.UIThread.Post(() => Raise(nameof(CaptionsOn)));
                return;
            }
            if (!Set(ref _captionsOn, value)) return;
            _main.DesktopSettings.EditExportCaptions = value;
            _main.SaveDesktopSettingsSoon();
        }
    }

    /// <summary>What the captions say and when, one line each, in the same form they are saved in.</summary>
    public string? CaptionsText
    {
        get => _captionsText;
        set
        {
            // Null is stored as an empty string, so the text is never null and HasCaptions can
            // trim it directly.
            if (!Set(ref _captionsText, value ?? "")) return;
            Raise(nameof(HasCaptions));
        }
    }

    public bool HasCaptions => _captionsText!.Trim().Length > 0;

    /// <summary>True when the parts were changed after the captions were made, so they may not fit any more.</summary>
    public bool CaptionsStale
    {
        get => _captionsStale;
        private set => Set(ref _captionsStale, value);
    }

    public bool IsMakingCaptions
    {
        get => _isMakingCaptions;
        private set
        {
            if (!Set(ref _isMakingCaptions, value)) return;
            Raise(nameof(IsNotMakingCaptions));
            RefreshCommands();
        }
    }

    public bool IsNotMakingCaptions => !_isMakingCaptions;

    public int CaptionsProgress
    {
        get => _captionsProgress;
        private set { if (Set(ref _captionsProgress, value)) Raise(nameof(CaptionsProgressText)); }
    }

    public string CaptionsProgressText => $"Listening… {_captionsProgress}%";

    /// <summary>Whether the export options panel is showing its full set of choices.</summary>
    public bool ShowExportOptions
    {
        get => _showExportOptions;
        set { if (Set(ref _showExportOptions, value)) Raise(nameof(ExportOptionsLabel)); }
    }

    public string ExportOptionsLabel => _showExportOptions ? "Fewer options" : "Shape, brand and captions";

    /// <summary>True on Free, which locks these settings, so the page shows what Pro does there.</summary>
    public bool IsFree => _main.Plan.Plan == Plan.Free;

    /// <summary>
    /// The brand choices offered now: your own, your team kits (ids "team:{squad}:{kit}"), or none.
    /// Kits just loaded can be handed in; otherwise the cached ones are used.
    /// </summary>
    private IReadOnlyList<BrandChoice> BrandChoices(
        IReadOnlyList<(Services.Cloud.TeamSummary Team, Services.Cloud.TeamKit Kit)>? kits = null)
    {
        var list = new List<BrandChoice>
        {
            new("", "No brand", Plan.Free),
            new("mine", _main.DesktopSettings.Brand.HasOverlay ? "My brand" : "My brand (not set up yet)", Plan.Pro)
        };
        // Team kits are offered at Free level, so the plan never blocks picking one.
        foreach (var (team, kit) in kits ?? _main.Team.CachedKits)
            list.Add(new BrandChoice("team:" + team.Id + ":" + kit.Id, kit.Name + " · " + team.Name, Plan.Free, team.Id, kit));
        return list;
    }

    /// <summary>
    /// Loads the team kits the brand choice should offer now that the account has fetched them, and keeps
    /// the picked brand when it is there, or falls back to the saved choice, then none.
    /// </summary>
    private async Task LoadTeamKitsAsync()
    {
        var kits = await _main.Team.LoadKitsAsync();
        var picked = _brand.Id;
        Brands = BrandChoices(kits);
        // An empty picked id means "No brand", so the saved setting gets a chance to pick a kit
        // that only just loaded.
        var brand = Brands.FirstOrDefault(b => b.Id == (picked.Length > 0 ? picked : _main.DesktopSettings.EditExportBrand));
        // The saved or picked kit is only taken when the plan allows it. Otherwise the current
        // pick is kept if it still exists, else the first choice, "No brand".
        if (brand is not null && brand != _brand && brand.AllowedOn(_main.Plan.Plan)) _brand = brand;
        else _brand = Brands.FirstOrDefault(b => b.Id == picked) ?? Brands[0];
        Raise(nameof(Brand));
    }

    /// <summary>Transcribes what the clip says, shows it as captions for review, and switches them on.</summary>
    private async Task MakeCaptionsAsync()
    {
        if (!PlanTools.Captions(_main.Plan.Plan))
        {
            _main.ShowToast("Captions come with Pro: made from what's said in the clip, on your PC.");
            return;
        }
        Pause();
        IsMakingCaptions = true;
        CaptionsProgress = 0;
        _captionsCancel = new CancellationTokenSource();
        try
        {
            // Progress is posted from another thread and may arrive out of order. Taking the
            // maximum means the bar never moves backwards.
            var lines = await SpeechCaptions.MakeAsync(Timeline, percent => Dispatcher.UIThread.Post(() =>
                CaptionsProgress = Math.Max(CaptionsProgress, percent)), _captionsCancel.Token);
            CaptionsText = CaptionLines.ToEditable(lines);
            CaptionsStale = false;
            CaptionsOn = true;
            _main.ShowToast(lines.Count == 0
                ? "No words were heard. Type captions in yourself, a line each, like 0:01.0 - 0:03.0 nice shot."
                : lines.Count + " captions made. Fix any words that came out wrong before you export.");
        }
        catch (OperationCanceledException) { }
        catch (EditFailedException e) { _main.ShowToast(e.Message, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _main.ShowToast("Couldn't make captions: " + e.Message, true);
        }
        finally
        {
            _captionsCancel.Dispose();
            _captionsCancel = null;
            IsMakingCaptions = false;
        }
    }

    /// <summary>
    /// Everything that affects the saved file, read from the controls and from what the plan allows.
    /// A shape, brand or overlay switched in a plan that does not include it falls back to its free
    /// version, so nothing changes until the plan changes.
    /// </summary>
    private async Task<ExportRecipe> RecipeAsync(CancellationToken cancel)
    {
        var plan = _main.Plan.Plan;
        // A shape the plan does not allow exports the original shape instead of failing.
        var shapes = _shape.AllowedOn(plan) ? _shape.Shapes : [ExportShapes.Original];

        BrandStyle? brand = null;
        // Your own brand needs branding in the plan, while team kits are fetched whatever the
        // plan. A choice that matches neither leaves the clip unbranded.
        if (_brand.Id == "mine" && PlanTools.Branding(plan)) brand = _main.DesktopSettings.Brand;
        else if (_brand.Kit is { } kit && _brand.Team is { } team)
            brand = await _main.Team.FetchKitAsync(team, kit, cancel);

        // a kit's intro plays before the clip, so the caption file is written in the
        // exported clip's time, which starts at the intro rather than at the clip
        var intro = brand?.IntroPath is { Length: > 0 } i && File.Exists(i)
            ? Mp4Info.ReadDuration(i)?.TotalSeconds ?? 0 : 0;
        var outro = brand?.OutroPath is { Length: > 0 } o && File.Exists(o)
            ? Mp4Info.ReadDuration(o)?.TotalSeconds ?? 0 : 0;

        string? captionsFile = null;
        if (_captionsOn && PlanTools.Captions(plan))
        {
            var lines = CaptionLines.FromEditable(_captionsText);
            if (lines.Count > 0)
            {
                var dir = Path.Combine(AppPaths.DataDir, "Captions");
                Directory.CreateDirectory(dir);
                // A single fixed file, so each export overwrites the captions of the one before.
                captionsFile = Path.Combine(dir, "export.txt");
                await File.WriteAllTextAsync(captionsFile,
                    CaptionLines.ToEngineFile(CaptionLines.Shift(lines, intro, double.MaxValue)), cancel);
            }
        }
        return new ExportRecipe(_quality.Quality, shapes, _focus, brand, captionsFile, intro, outro);
    }

    /// <summary>Live view only (which video it plays, and how loud). Called by the view.</summary>
    internal void AttachPlayer(IVideoPlayer? player)
    {
        // The poll stops before the player is swapped, so it never reads a player being replaced.
        // It only restarts once the new one opened.
        _timer.Stop();
        _player = player;
        if (player is null) return;
        try
        {
            player.Volume = (float)(_volume / 100.0);
            player.Open(Clip.Path);
            Error = null;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or IOException or UnauthorizedAccessException or DllNotFoundException)
        {
            Error = "Windows couldn't play this clip (" + e.Message.TrimEnd('.') + "). Try opening it in another player.";
            return;
        }
        // Forced, so the player is cued to the first part's source time even when the playhead
        // already reads 0.
        SeekTo(0, force: true);
        _timer.Start();
    }

    internal void Pause()
    {
        if (_player == null || !_isPlaying) return;
        _player.Pause();
        IsPlaying = false;
    }

    private void Back()
    {
        Pause();
        // A pending debounced save is written now, instead of being lost with the page.
        if (_saveTimer.IsEnabled) SaveProject();   // make sure the last tweak survives leaving
        _main.ShowPage(_returnTo);
    }

    private void PlayPause()
    {
        if (_player == null) return;
        if (_isPlaying)
        {
            _player.Pause();
            IsPlaying = false;
            return;
        }
        // Play after the end, or within 0.05 s of it, starts again from the beginning.
        if (_ended || _position >= Duration - 0.05) SeekTo(0, play: true);
        else _player.Play();
        IsPlaying = true;
    }

    /// <summary>
    /// Moves the playhead to an edited-time position and cues the right source frame, holding there until
    /// the real position catches up so the poll cannot drag it back.
    /// </summary>
    private void SeekTo(double seconds, bool? play = null, bool force = false)
    {
        seconds = Math.Clamp(seconds, 0, Duration);
        // Moves under 5 ms are dropped unless forced or a play state is asked for. This keeps the
        // playhead binding from re-seeking the player on its own echo.
        if (!force && Math.Abs(seconds - _position) < 0.005 && play is null) return;
        SetPosition(seconds);
        var (i, local) = Timeline.Locate(seconds);
        _playingIndex = Math.Max(0, i);
        // For 400 ms the poll leaves the playhead alone. The player still reports its old position
        // until the seek lands, and reading it would drag the playhead back.
        _holdPositionUntil = DateTime.UtcNow.AddMilliseconds(400);
        if (_player == null) return;
        _player.Seek(TimeSpan.FromSeconds(local));
        // A seek after playback finished always restarts playing, even when play is false, because
        // the player was paused at the end.
        if (play == true || _ended)
        {
            _player.Play();
            IsPlaying = true;
        }
        _ended = false;
    }

    private void SetPosition(double seconds)
    {
        if (!Set(ref _position, seconds, nameof(Position))) return;
        Raise(nameof(PositionText));
    }

    /// <summary>
    /// Follows the source clock around the parts: reaching a cut jumps the player to the next part, and
    /// reaching the last hands the playhead back at the end of the edit.
    /// </summary>
    private void Poll()
    {
        if (_player == null || Timeline.Segments.Count == 0) return;
        var state = _player.State;
        var segments = Timeline.Segments;
        // Segments may have shrunk since the last tick, so the index is pulled back into range
        // before use.
        _playingIndex = Math.Clamp(_playingIndex, 0, segments.Count - 1);
        var current = segments[_playingIndex];

        // The player stopping on its own while playing means the source ran out before the last
        // cut was reached.
        if (state == PlaybackState.Stopped && _isPlaying)
        {
            FinishPlayback();
            return;
        }

        if (state is not (PlaybackState.Paused or PlaybackState.Playing)) return;
        IsPlaying = state == PlaybackState.Playing;

        // During the hold after a seek, the player's position is stale, so it is not read.
        if (DateTime.UtcNow < _holdPositionUntil) return;

        var local = _player.Position.TotalSeconds;
        // Only while playing: the part is left 30 ms before its end, so the player never reaches
        // the final frame and stalls there.
        if (_isPlaying && local >= current.To - CutLookAhead)
        {
            if (_playingIndex + 1 >= segments.Count)
            {
                FinishPlayback();
                return;
            }
            _playingIndex++;
            var next = segments[_playingIndex];
            // A following part that continues the same source within 0.05 s plays on without a
            // seek, so joins that follow on in the source do not stutter. For example, a part
            // ending at 10.00 s followed by one starting at 10.03 s in the same file just keeps
            // playing.
            if (!string.Equals(next.Source, current.Source, StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(next.From - current.To) > 0.05)
            {
                _player.Seek(TimeSpan.FromSeconds(next.From));
                // The hold is shorter than a user seek because this jump happens mid-playback and
                // the next cut has to be caught quickly.
                _holdPositionUntil = DateTime.UtcNow.AddMilliseconds(120);
            }
            SetPosition(Timeline.StartOf(_playingIndex));
            return;
        }

        var within = Math.Clamp(local - current.From, 0, current.Length);
        SetPosition(Math.Min(Timeline.StartOf(_playingIndex) + within, Duration));
    }

    private void FinishPlayback()
    {
        _player?.Pause();
        _ended = true;
        IsPlaying = false;
        SetPosition(Duration);
    }

    private void PreviousCut()
    {
        // a join just behind the playhead, or back to the start of the first part
        var cuts = Cuts.Prepend(0).Where(c => c < _position - 0.25).ToList();
        SeekTo(cuts.Count > 0 ? cuts[^1] : 0);
    }

    private void NextCut()
    {
        // a join, or the end of the edit
        var point = Cuts.Append(Duration).FirstOrDefault(c => c > _position + 0.05, Duration);
        SeekTo(point);
    }

    private void Split()
    {
        if (Timeline.Split(_position, out var part)) SelectedIndex = part;
        else _main.ShowToast($"Move the playhead at least {0.25:0.##} s from a cut to split there.");
    }

    internal void DeletePart(int index)
    {
        if (Parts.Count <= 1)
        {
            _main.ShowToast("An edit needs at least one part. Trim it instead, or start over.");
            return;
        }
        // Read before removing, since the part's start is gone afterwards. The playhead then lands
        // where the removed part began.
        var start = Timeline.StartOf(index);
        if (!Timeline.Remove(index)) return;
        SelectedIndex = Math.Min(index, Parts.Count - 1);
        SeekTo(Math.Min(start, Duration), force: true);
    }

    internal void MovePart(int from, int to)
    {
        if (!Timeline.Move(from, to)) return;
        SelectedIndex = to;
        SeekTo(Timeline.StartOf(to), force: true);
    }

    /// <summary>Cuts the selected part at the playhead, keeping only one side.</summary>
    private void TrimHere(SegmentEdge edge)
    {
        var (i, local) = Timeline.Locate(_position);
        if (i < 0) return;
        if (!Timeline.Resize(i, edge, local)) return;
        SelectedIndex = i;
        // Trimming the start jumps to the part's new start. Trimming the end keeps the playhead
        // unless it now lies past the part.
        SeekTo(edge == SegmentEdge.Start ? Timeline.StartOf(i) : Math.Min(_position, Timeline.EndOf(i)), force: true);
    }

    internal void SelectPart(int index)
    {
        SelectedIndex = index;
        SeekTo(Timeline.StartOf(index), force: true);
    }

    /// <summary>
    /// One handle is being dragged: hold on the moment being trimmed. Calls for one gesture come from the
    /// same dispatcher, so Begin/Resize/End cannot interleave with each other.
    /// </summary>
    internal void BeginResize(int index)
    {
        Pause();
        SelectedIndex = index;
        Timeline.BeginGesture();
    }

    /// <summary>
    /// The dragged handle moved in source seconds. Trimming follows the source clock, so changing a part's
    /// own length does not move it.
    /// </summary>
    internal void ResizeTo(int index, SegmentEdge edge, double sourceSeconds)
    {
        // re-read by index, since handles in front of this one fold together while dragging
        Timeline.Resize(index, edge, sourceSeconds);
        // Read after the resize, so the seek uses the part's new edge.
        var segment = Timeline.Segments[index];
        // The end handle shows 1 ms before the part's end, so the position falls inside this part
        // rather than at the start of the next one.
        var local = edge == SegmentEdge.Start ? Timeline.StartOf(index) : Timeline.EndOf(index) - 0.001;
        SetPosition(Math.Clamp(local, 0, Duration));
        _playingIndex = index;
        _holdPositionUntil = DateTime.UtcNow.AddMilliseconds(400);
        _player?.Seek(TimeSpan.FromSeconds(edge == SegmentEdge.Start ? segment.From : segment.To));
    }

    internal void EndResize() => Timeline.EndGesture();

    /// <summary>Applies a change that might not happen (no selection, nothing to join) and refreshes if it did.</summary>
    private void Edit(Func<bool> change)
    {
        if (!change()) return;
        // The change may have shortened the edit, so the playhead is kept inside it.
        SeekTo(Math.Min(_position, Duration), force: true);
    }

    private void OnTimelineChanged()
    {
        Rebuild();
        IsResumed = false;   // the edit changed after a save, so the next save makes a new clip
        if (HasCaptions) CaptionsStale = true;
        _saveTimer.Stop();   // restart the debounce so a fast gesture saves the finished result
        if (IsLive) _saveTimer.Start();
    }

    private void Rebuild()
    {
        var segments = Timeline.Segments;
        Parts = segments.Select((s, i) => new EditPartViewModel(this, i, s, Timeline.StartOf(i))
        {
            IsSelected = i == _selectedIndex
        }).ToList();
        // With no parts this leaves the index at -1, and the check below skips the selection.
        if (_selectedIndex >= Parts.Count) _selectedIndex = Parts.Count - 1;
        if (_selectedIndex >= 0 && _selectedIndex < Parts.Count) Parts[_selectedIndex].IsSelected = true;
        Cuts = Timeline.Cuts();

        // the clip's own markers, now in edited time, dropped where the part they sat in was removed
        Markers = Clip.Events
            .SelectMany(e => Timeline.EditTimesOf(Clip.Path, e.Time).Select(t => new EditorMarker(e.Type, t)))
            .OrderBy(m => m.Seconds)
            .ToList();

        Raise(nameof(Parts));
        Raise(nameof(Cuts));
        Raise(nameof(Markers));
        Raise(nameof(Duration));
        Raise(nameof(DurationText));
        Raise(nameof(Summary));
        Raise(nameof(SelectedIndex));
        Raise(nameof(SelectedPart));
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        foreach (var command in new[]
                 { SplitCommand, DeleteCommand, DuplicateCommand, MoveEarlierCommand, MoveLaterCommand,
                    TrimStartHereCommand, TrimEndHereCommand, UndoCommand, RedoCommand, StartOverCommand, ExportCommand, MakeCaptionsCommand })
            command.NotifyCanExecuteChanged();
    }

    private void SaveProject()
    {
        // Stopped first, so a pending tick cannot save a second time.
        _saveTimer.Stop();
        try
        {
            if (Timeline.IsEdited) EditProject.From(Timeline, DateTimeOffset.Now).Save(_projectFile);
            else EditProject.Delete(_projectFile);   // back to nothing to keep
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private async Task ExportAsync()
    {
        Pause();
        if (_saveTimer.IsEnabled) SaveProject();   // make sure the saved project matches what is exported
        IsExporting = true;
        ExportProgress = 0;
        _exportCancel = new CancellationTokenSource();
        try
        {
            var recipe = await RecipeAsync(_exportCancel.Token);
            // Progress reports can arrive out of order, so the bar only ever grows.
            var files = await EditExport.RunAsync(Timeline, recipe, _main.Plan.RecordLines, percent => Dispatcher.UIThread.Post(() =>
                ExportProgress = Math.Max(ExportProgress, percent)), _exportCancel.Token);

            _main.AddActivity(ActivityKind.Clip,
                $"Edited a {Clip.Game} clip into {Format.Duration(TimeSpan.FromSeconds(Duration))} from {Parts.Count} {(Parts.Count == 1 ? "part" : "parts")}");

            var done = files.Count == 1
                ? "Edit saved next to the original"
                : $"{files.Count} edits saved next to the original, one in each shape";
            // When the user has left the editor during the export, the new clip is not opened over
            // the page they moved to. The list is refreshed and a toast is shown instead.
            if (_main.CurrentPage == this) await _main.OpenSavedClipAsync(files[0], done);
            else
            {
                await _main.RefreshClipsAsync();
                _main.ShowToast(done);
            }
        }
        catch (OperationCanceledException) { _main.ShowToast("Export stopped"); }
        catch (EditFailedException e) { _main.ShowToast(e.Message, true); }
        catch (Services.Squad.SquadException e) { _main.ShowToast("Couldn't fetch the team's brand kit: " + e.Message, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            _main.ShowToast("Couldn't export the edit: " + e.Message, true);
        }
        finally
        {
            _exportCancel.Dispose();
            _exportCancel = null;
            IsExporting = false;
        }
    }

    /// <summary>
    /// A three-part edit for the review captures: a trimmed clip with a middle section cut out and one more
    /// split, with the seek bar showing parts, cuts and game moments.
    /// </summary>
    internal void ShowSample()
    {
        var source = Timeline.SourceDuration(Clip.Path);
        // In edited time, with a source of at least 29 s: 2 to 29 s is kept (27 s), split at 6.5
        // and 13 s into parts of 6.5, 6.5 and 14 s. Removing the middle leaves 20.5 s, and a split
        // at 15.5 s gives three parts of 6.5, 9 and 5 s.
        Timeline.KeepOnly(2, Math.Min(source, 29));
        Timeline.Split(6.5, out _);
        Timeline.Split(13, out _);
        Timeline.Remove(1);
        Timeline.Split(15.5, out _);
        Zoom = 1;
        SelectedIndex = 1;
        SetPosition(9.2);
        IsPlaying = false;
    }
}
