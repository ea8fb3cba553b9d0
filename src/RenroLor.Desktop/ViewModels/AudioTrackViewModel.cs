using System;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One row of the Audio page: an audio track, whether it is recorded, and its level.</summary>
public sealed class AudioTrackViewModel : ObservableObject
{
    readonly Action _recordedChanged;
    readonly Action _levelChanged;
    bool _isRecorded = true;
    double _volume = 100;
    bool _isMuted;

    /// <param name="recordedChanged">Called when the track is taken into or out of the recording.</param>
    /// <param name="levelChanged">Called when the track's level or mute changes.</param>
    public AudioTrackViewModel(string key, string title, Action recordedChanged, Action levelChanged)
    {
        _recordedChanged = recordedChanged;
        _levelChanged = levelChanged;
        Key = key;
        Title = title;
    }

    /// <summary>Stable identifier the track's settings are kept under.</summary>
    public string Key { get; }

    public string Title { get; }

    public bool IsRecorded
    {
        get => _isRecorded;
        set { if (Set(ref _isRecorded, value)) _recordedChanged(); }
    }

    /// <summary>0-200%, in steps of 5.</summary>
    public double Volume
    {
        get => _volume;
        set
        {
            // Snaps to the nearest step of 5, then clamps: 102 gives 100, 103 gives 105 and 250
            // gives 200. Math.Round rounds halves to even, so 12.5 gives 10. An unchanged result
            // fires nothing.
            if (!Set(ref _volume, Math.Clamp(Math.Round(value / 5) * 5, 0, 200))) return;
            Raise(nameof(VolumeText));
            _levelChanged();
        }
    }

    public string VolumeText => IsMuted ? "Muted" : $"{Volume:0}%";

    /// <summary>Silences the track while keeping its level.</summary>
    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            if (!Set(ref _isMuted, value)) return;
            // VolumeText reads IsMuted as well, so it changes here too.
            Raise(nameof(VolumeText));
            _levelChanged();
        }
    }

    /// <summary>Take what was saved without invoking the change callbacks.</summary>
    internal void Load(bool recorded, int volume, bool muted)
    {
        _isRecorded = recorded;
        // Clamped to 0-200 but not snapped to steps of 5.
        _volume = Math.Clamp(volume, 0, 200);
        _isMuted = muted;
        // The fields were written directly, so only these raises tell the bindings.
        Raise(nameof(IsRecorded));
        Raise(nameof(Volume));
        Raise(nameof(IsMuted));
        Raise(nameof(VolumeText));
    }
}
