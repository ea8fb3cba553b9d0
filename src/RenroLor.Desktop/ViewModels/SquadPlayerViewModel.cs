using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Squad;

namespace RenroLor.Desktop.ViewModels;

/// <summary>Plays a squad moment's views side by side on one shared rail, starting a little before the moment and keeping the views in step.</summary>
public sealed class SquadPlayerViewModel : ObservableObject
{
    /// <summary>Seconds of lead-in shown before the moment.</summary>
    const double Lead = 4;
    /// <summary>How far a view may drift before it's set right without being asked - small enough a viewer never hears it.</summary>
    const double Drift = 0.2;

    readonly MainViewModel _main;
    readonly SquadViewModel _squad;
    readonly DispatcherTimer _timer;
    readonly double _momentAt;

    internal SquadPlayerViewModel(MainViewModel main, SquadViewModel squad, SquadMomentRow row, IReadOnlyList<(SquadView View, string Path)> views, object returnTo)
    {
        _main = main;
        _squad = squad;
        Row = row;
        ReturnTo = returnTo;

        var offsets = SquadPlan.SyncOffsets(views.Select(v => v.View).ToList());
        // The latest-starting view fixes the epoch that the moment's time is measured from.
        var epoch = views.Max(v => v.View.UtcStartMs);
        // The first view is the one heard at the start.
        Tiles = views.Select((v, i) => new SquadTile(this, v.View, v.Path, offsets[v.View.Member], i == 0)).ToList();
        // A view covers the rail only up to its length minus its offset, so views of 30 s at
        // offset 2 and 25 s at offset 0 give 25. The rail is at least 1 s even when that leaves
        // nothing.
        Duration = Math.Max(1, Tiles.Min(t => t.Seconds - t.Offset));
        // Milliseconds since the epoch become rail seconds, so a moment 10,000 ms after it sits at
        // 10.
        _momentAt = Math.Clamp((row.Moment.At - epoch) / 1000.0, 0, Duration);
        // With that moment the clips start at 6, and a moment in the first 4 seconds starts them
        // at 0.
        StartAt = Math.Max(0, _momentAt - Lead);
        _position = StartAt;

        PlayPauseCommand = new RelayCommand(PlayPause);
        ReplayCommand = new RelayCommand(() => SeekTo(StartAt, true));
        SkipBackCommand = new RelayCommand(() => SeekTo(Position - 5));
        SkipForwardCommand = new RelayCommand(() => SeekTo(Position + 5));
        BackCommand = new RelayCommand(Back);
        HighlightCommand = new RelayCommand(() => squad.MakeHighlightAsync(row), () => Tiles.Count > 1);

        // Poll runs every 100 ms, but only while some view has a player.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Poll();
    }

    /// <summary>Minimum time between two corrections of the same view.</summary>
    static readonly TimeSpan ResyncEvery = TimeSpan.FromSeconds(1.5);

    internal SquadMomentRow Row { get; }

    internal object ReturnTo { get; }

    internal bool IsLive => _main.IsLive;

    /// <summary>The views, in the set's own order - every tile is there whether its clip exists or not.</summary>
    public IReadOnlyList<SquadTile> Tiles { get; }
    /// <summary>
    /// There are two columns as soon as there is more than one view.
    /// </summary>
    public int Columns => Tiles.Count > 1 ? 2 : 1;

    public string Title => Row.Title;
    public string Caption => $"{Row.Game} · {Row.When} · {Tiles.Count} {(Tiles.Count == 1 ? "view" : "views")}, lined up by when each frame was recorded";
    /// <summary>Length of the shared rail: where the shortest view ends.</summary>
    public double Duration { get; }
    /// <summary>Where the clips start - the lead-in before the moment.</summary>
    public double StartAt { get; }
    /// <summary>Where the moment is on the rail, so the slider can say so.</summary>
    public double MomentAt => _momentAt;
    public bool CanHighlight => Tiles.Count > 1;

    double _position;
    /// <summary>Rail time in seconds; setting it seeks every view.</summary>
    public double Position
    {
        get => _position;
        set => SeekTo(value);
    }

    public string PositionText => Format.Duration(TimeSpan.FromSeconds(_position)) + " / " + Format.Duration(TimeSpan.FromSeconds(Duration));

    bool _isPlaying;
    /// <summary>
    /// IsPaused is derived, so it is raised with every change.
    /// </summary>
    public bool IsPlaying { get => _isPlaying; private set { if (Set(ref _isPlaying, value)) Raise(nameof(IsPaused)); } }
    public bool IsPaused => !_isPlaying;

    public RelayCommand PlayPauseCommand { get; }
    public RelayCommand ReplayCommand { get; }
    public RelayCommand SkipBackCommand { get; }
    public RelayCommand SkipForwardCommand { get; }
    public RelayCommand BackCommand { get; }
    /// <summary>Makes a highlight of the moment; needs more than one view.</summary>
    public RelayCommand HighlightCommand { get; }
    /// <summary>The tile the rail is driven by - whoever you're listening to, or the leader while they're all still loading.</summary>
    SquadTile Heard => Tiles.FirstOrDefault(t => t.IsListening && t.Player != null) ?? Tiles.FirstOrDefault(t => t.Player != null);

    /// <summary>Opens a tile's clip in its player; a clip that won't open leaves its tile showing an error without stalling the rest. Passing null takes the view off again.</summary>
    internal void Attach(SquadTile tile, IVideoPlayer player)
    {
        tile.Player = player;
        if (player == null)
        {
            // A view taken off. With none left the rail has nobody to drive it.
            if (Tiles.All(t => t.Player == null)) _timer.Stop();
            return;
        }

        try
        {
            // Set before opening, so only the listened view is heard from the first frame.
            player.Volume = tile.IsListening ? 1 : 0;
            player.Open(tile.Path);
            tile.Error = null;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or IOException or
            UnauthorizedAccessException or DllNotFoundException)
        {
            // Left without a player and with an error, the tile no longer holds back the joint
            // start in Poll.
            tile.Player = null;
            tile.Error = "Windows couldn't play this view (" + e.Message.TrimEnd('.') + ").";
            return;
        }

        _timer.Start();
    }

    internal void Listen(SquadTile tile)
    {
        foreach (var t in Tiles)
        {
            t.IsListening = t == tile;
            if (t.Player != null) t.Player.Volume = t.IsListening ? 1 : 0;
        }
    }

    internal void Pause()
    {
        foreach (var t in Tiles) t.Player?.Pause();
        IsPlaying = false;
    }

    void PlayPause()
    {
        if (IsPlaying) Pause();
        else if (_position >= Duration - 0.1) SeekTo(StartAt, true);
        else { foreach (var t in Tiles) t.Player?.Play(); IsPlaying = true; }
    }

    /// <summary>Puts every view at the same rail time, each shifted by its offset, then plays or pauses them if asked.</summary>
    void SeekTo(double seconds, bool? play = null)
    {
        seconds = Math.Clamp(seconds, 0, Duration);
        foreach (var t in Tiles)
        {
            if (t.Player == null) continue;
            t.Player.Seek(TimeSpan.FromSeconds(Math.Min(seconds + t.Offset, t.Seconds))); // A view that ends earlier is parked on its last frame
            t.LastSeek = DateTime.UtcNow;
        }
        // For 400 ms the rail keeps the sought time rather than the players' reports.
        _holdPositionUntil = DateTime.UtcNow.AddMilliseconds(400);
        SetPosition(seconds);

        if (play == true) { foreach (var t in Tiles) t.Player?.Play(); IsPlaying = true; }
        else if (play == false) Pause();
    }

    /// <summary>After an explicit seek, ignore stale reports from players that haven't caught up - the thumb would jump back and the backwards gap would read as a loop.</summary>
    DateTime _holdPositionUntil;
    bool _started;

    /// <summary>Keeps every view in step with the one being heard, and moves the rail with it.</summary>
    void Poll()
    {
        var players = Tiles.Where(t => t.Player != null).ToList();
        if (players.Count == 0) return;

        if (!_started)
        {
            // Start all views together once every playable one has opened. No duration means the file hasn't opened.
            if (players.Any(t => t.Player!.Duration == null) ||
                players.Count < Tiles.Count(t => t.Error == null)) return;
            // This is set once, so a view attached later gets no joint start and is brought into
            // step by the drift check below.
            _started = true;
            SeekTo(StartAt, true);
            return;
        }

        var heard = Heard;
        if (heard?.Player is not { } master) return;

        // State flips Play → Stopped the instant a file hits EOF, but nobody here ever pressed pause. Without this the rail freezes the moment the shortest view ends while the controls still show "Pause", and every other view keeps running alone.
        if (master.State == PlaybackState.Stopped && IsPlaying)
        {
            Pause();
            SetPosition(Duration);
            return;
        }

        if (master.State is not (PlaybackState.Playing or PlaybackState.Paused)) return;
        // This follows the heard view, so a pause or play from its player shows on the controls.
        IsPlaying = master.State == PlaybackState.Playing;

        // Clip time becomes rail time here, so at offset 3 a clip at 13 s is rail time 10.
        var position = master.Position.TotalSeconds - heard.Offset;
        if (DateTime.UtcNow >= _holdPositionUntil) SetPosition(Math.Clamp(position, 0, Duration));

        // The shortest view ends the rail - there's nothing on screen to play to once it has.
        if (position >= Duration)
        {
            if (IsPlaying) Pause();
            return;
        }

        // Paused or just after a seek, there is nothing to hold in step.
        if (!IsPlaying || DateTime.UtcNow < _holdPositionUntil) return;

        foreach (var t in players)
        {
            // A view corrected less than 1.5 s ago is left alone so its seek can settle before it
            // is measured again.
            if (t == heard || DateTime.UtcNow - t.LastSeek < ResyncEvery) continue;
            var expected = position + t.Offset;
            if (expected >= t.Seconds) continue; // Already past its end - it's on its last frame, there is nowhere for it to be
            // Within 0.2 s either way counts as in step.
            if (Math.Abs(t.Player!.Position.TotalSeconds - expected) <= Drift) continue;

            // Set a drifting view right and keep it playing.
            t.Player.Seek(TimeSpan.FromSeconds(expected));
            // A view that isn't playing is started again, so it runs on with the heard one.
            if (t.Player.State != PlaybackState.Playing) t.Player.Play();
            t.LastSeek = DateTime.UtcNow;
        }
    }

    void SetPosition(double seconds)
    {
        if (!Set(ref _position, seconds, nameof(Position))) return;
        Raise(nameof(PositionText));
    }

    void Back()
    {
        Pause();
        // Stopped so Poll no longer drives the players once the page is left.
        _timer.Stop();
        _main.ShowPage(ReturnTo);
    }
}

/// <summary>One view in the squad player: whose it is, its clip and its player.</summary>
public sealed class SquadTile : ObservableObject
{
    readonly SquadPlayerViewModel _owner;
    bool _isListening;
    string? _error;

    internal SquadTile(SquadPlayerViewModel owner, SquadView view, string path, double offset, bool listening)
    {
        _owner = owner;
        // The local user's own view is labelled "You".
        Name = view.Mine ? "You" : view.Name;
        Path = path;
        Offset = offset;
        Seconds = view.Seconds;
        _isListening = listening;
        ListenCommand = new RelayCommand(() => owner.Listen(this));
    }

    public string Name { get; }
    /// <summary>This member's clip file.</summary>
    internal string Path { get; }

    /// <summary>Where in its clip the rail's start lies, in seconds.</summary>
    internal double Offset { get; }
    internal double Seconds { get; }
    /// <summary>Its own player - null until the clip has opened, and still null if it never will because its clip is gone or Windows won't play it.</summary>
    internal IVideoPlayer? Player { get; set; }
    /// <summary>When it was last put on a frame. Must start early, not at now: or the first Poll tick would see every view as just corrected.</summary>
    internal DateTime LastSeek { get; set; } = DateTime.MinValue;

    /// <summary>Whether this view's audio is the one heard.</summary>
    public bool IsListening
    {
        get => _isListening;
        set { if (Set(ref _isListening, value)) Raise(nameof(ListenText)); }
    }

    public string ListenText => IsListening ? "Listening" : "Listen";

    public string? Error
    {
        get => _error;
        set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error != null;

    public RelayCommand ListenCommand { get; }

    internal bool IsLive => _owner.IsLive;
    public bool IsPreview => !_owner.IsLive;

    /// <summary>A still image of the view.</summary>
    public Bitmap? Still { get; internal set; }

    internal void Attach(IVideoPlayer player) => _owner.Attach(this, player);
}
