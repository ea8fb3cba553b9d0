using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// Plays one clip inside the window. Everything around the video - the back button, the
/// volume, seeking, markers - is this view model.
/// </summary>
public sealed class PlayerViewModel : ObservableObject
{
    /// <summary>How far the skip buttons and the arrow keys move - the familiar five seconds.</summary>
    private const double SkipSeconds = 5.0;

    private readonly MainViewModel _main;
    private readonly object _returnTo;
    /// <summary>
    /// The page to return to, as a page OBJECT rather than the sidebar entry.
    /// </summary>
    internal object ReturnTo => _returnTo;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private IVideoPlayer? _player;

    /// <summary>
    /// The marker the player points at: chosen when the clip opens or when the view jumps, and
    /// nothing else, so playback alone never changes whose card is lit.
    /// </summary>
    public MarkerViewModel? SelectedMarker { get; private set; }

    internal PlayerViewModel(MainViewModel main, ClipItemViewModel clip, object returnTo)
    {
        _main = main;
        _returnTo = returnTo;
        Clip = clip;
        // 0 means the duration is still unknown. Poll learns it from the player later.
        _duration = clip.File.Duration?.TotalSeconds ?? clip.File.Metadata?.Seconds ?? 0;
        _volume = Math.Clamp(main.DesktopSettings.PlayerVolume, 0, 100);

        var markers = new List<MarkerViewModel>();
        foreach (var marker in clip.Events.OrderBy(e => e.Time))
        {
            // Declared before it is assigned so the lambdas below can capture it; they only run on
            // a tap, after the constructor has assigned it, so the null-forgiving uses are sound.
            MarkerViewModel? card = null;
            card = new MarkerViewModel(
                marker.Type,
                marker.Time,
                marker.Text,
                // One tap selects the marker and plays from it.
                new RelayCommand(() =>
                {
                    Select(card!);
                    SeekTo(card!.SeekSeconds, play: true);
                }))
            {
                FoundBy = marker.FoundBy,
                // Open the Studio AT this clip and select the rule that counted it.
                StudioCommand = new RelayCommand(() => OpenStudioAt(card!)),
            };
            markers.Add(card);
        }
        Markers = markers;

        // One chip per marker type, in order of each type's first marker, colored by that marker's
        // brush.
        Counts = Markers.GroupBy(m => m.Type)
            .Select(g => new MarkerCount(EventKinds.Count(g.Key, g.Count()), g.First().Brush))
            .ToList();

        PlayPauseCommand = new RelayCommand(PlayPause);
        BackCommand = new RelayCommand(() => _main.ShowPage(_returnTo));
        SkipBackCommand = new RelayCommand(() => SeekTo(Position - SkipSeconds));
        SkipForwardCommand = new RelayCommand(() => SeekTo(Position + SkipSeconds));
        PreviousMarkerCommand = new RelayCommand(PreviousMarker, () => HasMarkers);
        NextMarkerCommand = new RelayCommand(NextMarker, () => HasMarkers);
        ShareCommand = new RelayCommand(() => _main.ShareClipCommand.Execute(Clip));
        CopyCommand = new RelayCommand(() => _main.CopyClipCommand.Execute(Clip));
        FavoriteCommand = new RelayCommand(() => _main.FavoriteClipCommand.Execute(Clip));

        TrimCommand = new RelayCommand(() => { if (IsTrimming) CancelTrim(); else StartTrim(); });
        SetTrimStartCommand = new RelayCommand(() => SetTrimFromPosition(start: true));
        SetTrimEndCommand = new RelayCommand(() => SetTrimFromPosition(start: false));
        CancelTrimCommand = new RelayCommand(CancelTrim);
        SaveTrimCommand = new RelayCommand(() => _ = SaveTrimAsync(),
            () => IsTrimming && !IsSavingTrim && TrimLength >= MinTrim);

        ShowCommand = new RelayCommand(() => _main.ShowClipCommand.Execute(Clip));
        EditCommand = new RelayCommand(() =>
        {
            _player?.Pause();
            IsPlaying = false;
            // Read before trimming is switched off, so the editor still receives the window.
            var trimmed = IsTrimming;
            IsTrimming = false;
            _main.OpenEditor(Clip, this,
                start: trimmed ? _trimStart : null,
                end: trimmed ? _trimEnd : null);
        });
        StudioCommand = new RelayCommand(() =>
        {
            _player?.Pause();
            IsPlaying = false;
            _main.OpenStudio(clip: Clip, seconds: Position);
        });
        OpenExternallyCommand = new RelayCommand(() =>
        {
            _player?.Pause();
            Shell.Open(Clip.Path);
        });
        DeleteCommand = new RelayCommand(() =>
        {
            // Close the player (and its file handle) BEFORE the file goes.
            _player?.Close();
            _main.DeleteClipCommand.Execute(Clip);
            _main.ShowPage(_returnTo);
        });

        // The hands-free check-up.
        Accuracy = new AccuracyViewModel(main, clip,
            () => Position,
            at => SeekTo(at, play: true));
        CheckCommand = new RelayCommand(() => { if (!IsChecking) IsTrimming = false; IsChecking = !IsChecking; });

        _timer.Tick += (_, _) => Poll();
    }

    public MainViewModel Main => _main;

    public ClipItemViewModel Clip { get; }

    public IReadOnlyList<MarkerViewModel> Markers { get; }

    /// <summary>Per-rule tallies - the colored chips row.</summary>
    public IReadOnlyList<MarkerCount> Counts { get; }

    public bool HasMarkers => Markers.Count > 0;

    /// <summary>The empty state.</summary>
    public bool HasNoMarkers => Markers.Count == 0;

    public bool IsLive => _main.IsLive;

    // ---- Commands ----------------------------------------------------------------------

    public RelayCommand PlayPauseCommand { get; }

    public RelayCommand BackCommand { get; }
    /// <summary>The Events Studio, opened on this clip at the current position.</summary>
    public RelayCommand StudioCommand { get; }
    public RelayCommand SkipBackCommand { get; }
    public RelayCommand SkipForwardCommand { get; }
    public RelayCommand PreviousMarkerCommand { get; }
    public RelayCommand NextMarkerCommand { get; }
    public RelayCommand ShareCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand FavoriteCommand { get; }
    public RelayCommand TrimCommand { get; }
    public RelayCommand SetTrimStartCommand { get; }
    public RelayCommand SetTrimEndCommand { get; }
    public RelayCommand CancelTrimCommand { get; }
    public RelayCommand SaveTrimCommand { get; }
    public RelayCommand ShowCommand { get; }
    /// <summary>The editor, handed the trim window when one is set.</summary>
    public RelayCommand EditCommand { get; }
    public RelayCommand OpenExternallyCommand { get; }
    public RelayCommand DeleteCommand { get; }

    /// <summary>
    /// The hands-free check-up: plays the clip, taps your mark for every real event, then
    /// shows how the rules did.
    /// </summary>
    public RelayCommand CheckCommand { get; }

    public AccuracyViewModel Accuracy { get; }

    public bool IsChecking
    {
        get => _isChecking;
        private set { if (Set(ref _isChecking, value)) Raise(nameof(IsNotChecking)); }
    }
    private bool _isChecking;
    public bool IsNotChecking => !_isChecking;

    // ---- Labels --------------------------------------------------------------------------

    public string Title => Clip.HasSummary ? Clip.Summary : Clip.Game + " clip";

    /// <summary>The Share button works by copying the file, so its tip has to say that - and
    /// the size limit is the user's setting, not a public one.</summary>
    public string ShareTip => $"Make a copy under {_main.DesktopSettings.ShareLimitMb} MB and copy it, ready to paste into Discord";
    public string Subtitle => $"{Clip.Game} · {Clip.When} · {Clip.Size}";
    public string BackLabel => _returnTo is HomePage ? "Home" : "Clips";

    // ---- Playback ----------------------------------------------------------------------

    public double Position
    {
        get => _position;
        set => SeekTo(value);
    }
    private double _position;

    public double Duration
    {
        get => _duration;
        private set { if (Set(ref _duration, value)) Raise(nameof(DurationText)); }
    }
    private double _duration;

    public string PositionText => Format.Duration(TimeSpan.FromSeconds(_position));
    public string DurationText => Format.Duration(TimeSpan.FromSeconds(_duration));

    public bool IsPlaying
    {
        get => _isPlaying;
        private set { if (Set(ref _isPlaying, value)) Raise(nameof(IsPaused)); }
    }
    private bool _isPlaying;

    public bool IsPaused => !_isPlaying;

    public double Volume
    {
        get => _volume;
        set
        {
            // Rounds to a whole percent. An unchanged value returns early, so dragging within one
            // percent doesn't save settings.
            if (!Set(ref _volume, Math.Clamp(Math.Round(value), 0, 100))) return;
            if (_player != null) _player.Volume = (float)(_volume / 100.0);
            _main.DesktopSettings.PlayerVolume = (int)_volume;
            _main.SaveDesktopSettingsSoon();
        }
    }
    private double _volume;

    public string? Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }
    private string? _error;

    public bool HasError => _error != null;

    /// <summary>Wired by the window once its surface exists. Null when there is no video.</summary>
    internal void AttachPlayer(IVideoPlayer? player)
    {
        // The timer stops before the player is swapped, so Poll never reads a replaced player. It
        // restarts only after a successful open.
        _timer.Stop();
        _player = player;
        if (player == null) return;

        try
        {
            player.Volume = (float)(_volume / 100.0);
            player.Open(Clip.Path);
            Error = null;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                     or IOException or UnauthorizedAccessException or DllNotFoundException)
        {
            Error = $"Windows couldn't play this clip ({ex.Message.TrimEnd('.')}). Try opening it in another player.";
            // On failure the timer stays stopped and the error text replaces the video.
            return;
        }

        _timer.Start();
    }

    /// <summary>Called when the window goes inactive, so returning to the app doesn't leave it playing.</summary>
    internal void Pause()
    {
        // A no-op when nothing is playing, so deactivating the window doesn't touch a paused or
        // ended clip.
        if (_player == null || !IsPlaying) return;
        _player.Pause();
        IsPlaying = false;
    }

    private void PlayPause()
    {
        if (_player == null) return;
        if (IsPlaying)
        {
            _player.Pause();
            IsPlaying = false;
        }
        else
        {
            // After the end, Play restarts from the beginning instead of resuming at the last
            // frame.
            if (_ended) SeekTo(0, play: true);
            else _player.Play();
            IsPlaying = true;
        }
    }

    /// <summary>Clears the previous marker's lit state before lighting the new one's.</summary>
    private void Select(MarkerViewModel marker)
    {
        // Skipped for the same marker so its card doesn't flicker off and back on.
        if (SelectedMarker != null && !ReferenceEquals(SelectedMarker, marker)) SelectedMarker.IsSelected = false;
        marker.IsSelected = true;
        SelectedMarker = marker;
        Raise(nameof(SelectedMarker));
    }

    /// <summary>
    /// Opens the Events Studio on THIS clip, at the marker, and selects the rule that counted
    /// it. A marker no rule counts still opens AT the time.
    /// </summary>
    private void OpenStudioAt(MarkerViewModel marker)
    {
        _player?.Pause();
        IsPlaying = false;
        var studio = _main.OpenStudio(clip: Clip, seconds: marker.Seconds);
        // Prefers a rule that counted the marker, then any rule that saw it.
        var witness = marker.Witnesses.FirstOrDefault(w => w.Counted) ?? marker.Witnesses.FirstOrDefault();
        if (witness != null) studio.SelectRule(witness.Rule);
    }

    private void PreviousMarker()
    {
        // A small margin, so pressing it twice in quick succession doesn't land on itself.
        var target = Markers.LastOrDefault(m => m.SeekSeconds < _position - 1.5);
        if (target != null) Select(target);
        SeekTo(target?.SeekSeconds ?? 0, play: true);
    }

    private void NextMarker()
    {
        // The margin keeps the marker just seeked to from being picked again. Past the last marker
        // nothing happens.
        var target = Markers.FirstOrDefault(m => m.SeekSeconds > _position + 0.25);
        if (target == null) return;
        Select(target);
        SeekTo(target.SeekSeconds, play: true);
    }

    private void SeekTo(double seconds, bool? play = null)
    {
        // While the duration is still unknown (0), only the lower bound applies; clamping to 0
        // would pin every seek at the start.
        seconds = Math.Clamp(seconds, 0, _duration > 0 ? _duration : double.MaxValue);
        // A seek under 10 ms is dropped unless playback was asked for explicitly, so echoes from
        // the slider don't reseek the player.
        if (Math.Abs(seconds - _position) < 0.01 && play == null) return;

        SetPosition(seconds);
        // For 400 ms Poll leaves the position alone, so the player's stale position from before
        // the seek doesn't snap the slider back.
        _holdPositionUntil = DateTime.UtcNow.AddMilliseconds(400);

        if (_player == null) return;
        _player.Seek(TimeSpan.FromSeconds(seconds));
        // Seeking after the clip has ended resumes playback, because the player stopped rather
        // than paused.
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

    private DateTime _holdPositionUntil;
    private bool _ended;

    private void Poll()
    {
        if (_player == null) return;
        var state = _player.State;

        // Fills in a duration the file's metadata lacked, once the player knows it.
        if (_duration <= 0 && _player.Duration is { } known) Duration = known.TotalSeconds;

        // Stopped while we believe it is playing can only mean the end was reached. The flag lets
        // Play and the next seek restart it.
        if (state == PlaybackState.Stopped && _isPlaying)
        {
            // Stopped while playing: the clip has reached its end.
            _ended = true;
            IsPlaying = false;
            SetPosition(_duration);
            return;
        }

        if (state is PlaybackState.Playing or PlaybackState.Paused)
        {
            IsPlaying = state == PlaybackState.Playing;
            if (DateTime.UtcNow >= _holdPositionUntil)
                SetPosition(Math.Min(_player.Position.TotalSeconds, _duration > 0 ? _duration : double.MaxValue));
        }
    }

    // ---- Trimming ----------------------------------------------------------------------

    private const double MinTrim = 0.5;

    public bool IsTrimming
    {
        get => _isTrimming;
        private set
        {
            if (!Set(ref _isTrimming, value)) return;
            Raise(nameof(IsNotTrimming));
            SaveTrimCommand.NotifyCanExecuteChanged();
        }
    }
    private bool _isTrimming;
    public bool IsNotTrimming => !_isTrimming;

    public double TrimStart
    {
        get => _trimStart;
        set
        {
            // Math.Clamp throws when its minimum exceeds its maximum, so the upper bound is
            // floored at 0. This keeps at least MinTrim before the end: with the end at 10, the
            // start can go no later than 9.5.
            value = Math.Clamp(value, 0, Math.Max(0, _trimEnd - MinTrim));
            if (Set(ref _trimStart, value)) TrimChanged();
        }
    }
    private double _trimStart;

    public double TrimEnd
    {
        get => _trimEnd;
        set
        {
            // The lower bound is capped at the duration so the clamp range never inverts. With a
            // 10 s clip and the start at 9.8, the bound is min(10, 10.3) = 10, so the end pins to
            // 10.
            value = Math.Clamp(value, Math.Min(_duration, _trimStart + MinTrim), _duration);
            if (Set(ref _trimEnd, value)) TrimChanged();
        }
    }
    private double _trimEnd;

    public double TrimLength => Math.Max(0, _trimEnd - _trimStart);
    public string TrimText =>
        $"{Format.Duration(TimeSpan.FromSeconds(_trimStart))} – {Format.Duration(TimeSpan.FromSeconds(_trimEnd))} · {TrimLength:0.0} s";

    public bool IsSavingTrim
    {
        get => _isSavingTrim;
        private set { if (Set(ref _isSavingTrim, value)) SaveTrimCommand.NotifyCanExecuteChanged(); }
    }
    private bool _isSavingTrim;

    private void StartTrim()
    {
        if (_duration <= 0) return;
        // Both panels open beside the player - two would squeeze into each other.
        IsChecking = false;
        // The fields are written directly, not through the setters, because the setters would
        // clamp the new values against the previous window. The window spans 3 s either side of
        // the first and last markers: markers at 6.2 and 25.0 in a 30 s clip give 3.2 to 28.0.
        _trimStart = HasMarkers ? Math.Max(0, Markers[0].Seconds - 3) : 0;
        _trimEnd = HasMarkers ? Math.Min(_duration, Markers[^1].Seconds + 3) : _duration;
        // Falls back to the whole clip when the window is shorter than MinTrim, which happens with
        // a clip shorter than MinTrim.
        if (_trimEnd - _trimStart < MinTrim)
        {
            _trimStart = 0;
            _trimEnd = _duration;
        }
        IsTrimming = true;
        Raise(nameof(TrimStart));
        Raise(nameof(TrimEnd));
        TrimChanged();
    }

    private void CancelTrim() => IsTrimming = false;

    private void SetTrimFromPosition(bool start)
    {
        // StartTrim refuses while the duration is unknown, so check again before using the window.
        if (!IsTrimming) StartTrim();
        if (!IsTrimming) return;
        if (start)
        {
            // Widen the end first, or the TrimStart clamp would pull the new start back below the
            // old end.
            if (_position > _trimEnd - MinTrim) TrimEnd = _duration;
            TrimStart = _position;
        }
        else
        {
            // Likewise, drop the start to 0 first so the TrimEnd clamp doesn't push the new end up
            // past the old start.
            if (_position < _trimStart + MinTrim) TrimStart = 0;
            TrimEnd = _position;
        }
    }

    private void TrimChanged()
    {
        Raise(nameof(TrimLength));
        Raise(nameof(TrimText));
        SaveTrimCommand.NotifyCanExecuteChanged();
    }

    private async Task SaveTrimAsync()
    {
        IsSavingTrim = true;
        _player?.Pause();
        IsPlaying = false;
        var trimmed = await _main.TrimClipAsync(Clip, _trimStart, _trimEnd);
        // Cleared before the result check, so a failed trim (null) leaves trim mode open and Save
        // enabled for a retry.
        IsSavingTrim = false;
        if (trimmed == null) return;
        IsTrimming = false;
        _main.OpenPlayer(trimmed);
    }

    // ---- Preview hooks ---------------------------------------------------------------
    // Internal states the overlay is expected to paint without a media surface.

    internal void ShowAt(double seconds, bool playing)
    {
        SetPosition(seconds);
        IsPlaying = playing;
    }

    internal void ShowWhy(int index) => Select(Markers[index]);

    /// <summary>An accuracy round, for the design preview.</summary>
    internal void ShowCheck()
    {
        IsChecking = true;
        foreach (var (type, time) in new[] { ("kill", 6.2), ("kill", 9.8), ("death", 15.1), ("kill", 21.4), ("revive", 25.0) })
            Accuracy.AddMark(type, time);
        Accuracy.ShowResult(DetectionAccuracy.Compare(
            Accuracy.Marks.Select(m => new ClipEvent { Type = m.Event.Type, Time = m.Event.Time }),
        [
            new ClipEvent { Type = "kill", Time = 6.4 },
            new ClipEvent { Type = "kill", Time = 10.1 },
            new ClipEvent { Type = "death", Time = 15.3 },
            new ClipEvent { Type = "revive", Time = 25.2 },
            new ClipEvent { Type = "kill", Time = 18.0, Text = "ELIMINATED BY VEX" },
        ], 2.0));
    }

    internal void ShowTrim(double start, double end)
    {
        StartTrim();
        // The end is set before the start so the start's clamp measures against the new end.
        TrimEnd = end;
        TrimStart = start;
    }
}

/// <summary>One chip in the player's kill/death/revive legend.</summary>
public sealed record MarkerCount(string Label, IBrush Brush);
