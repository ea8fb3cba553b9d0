// Stand-in for Media Foundation playback off Windows.
// It shows no picture: it opens the clip, reads its length from the MP4 header, and keeps the
// playing time with a clock, so the player and the editor run through their own code here.
using System.Diagnostics;

namespace RenroLor.Desktop.Services;

internal sealed class ClockPlayer : IVideoPlayer
{
    private readonly Stopwatch _clock = new();
    private TimeSpan _from;
    private TimeSpan? _duration;
    private PlaybackState _state = PlaybackState.Empty;

    public void Open(string path)
    {
        if (!File.Exists(path)) throw new IOException(path + " isn't there.");
        _duration = Mp4Info.ReadDuration(path);
        _from = TimeSpan.Zero;
        _clock.Reset();
        _state = PlaybackState.Stopped;
    }

    public void Close()
    {
        _clock.Reset();
        _duration = null;
        _state = PlaybackState.Empty;
    }

    public void Play()
    {
        if (_state == PlaybackState.Empty) return;
        _clock.Start();
        _state = PlaybackState.Playing;
    }

    public void Pause()
    {
        if (_state != PlaybackState.Playing) return;
        _from = Position;
        _clock.Reset();
        _state = PlaybackState.Paused;
    }

    public void Seek(TimeSpan position)
    {
        _from = position < TimeSpan.Zero ? TimeSpan.Zero : position;
        if (_clock.IsRunning) _clock.Restart();
        else _clock.Reset();
    }

    public TimeSpan Position
    {
        get
        {
            var at = _from + _clock.Elapsed;
            if (_duration is { } end && at >= end)
            {
                // At the end the clock stops, as a player does.
                _clock.Reset();
                _from = end;
                _state = PlaybackState.Stopped;
                return end;
            }
            return at;
        }
    }

    public TimeSpan? Duration => _duration;
    public PlaybackState State => _state;
    /// <summary>
    /// Volume is only stored: this stub plays no sound, so unlike Media Foundation playback a new
    /// value changes nothing heard.
    /// </summary>
    public float Volume { get; set; } = 1f;

    public void Dispose() => Close();
}
