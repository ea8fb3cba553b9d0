using System;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One line on a game's Detection page: an event that can be switched on or off.</summary>
public sealed class EventToggle : ObservableObject
{
    readonly Action _changed;
    bool _isOn;

    public EventToggle(string name, string label, Action changed)
    {
        _changed = changed;
        Name = name;
        Label = label;
    }

    public string Name { get; }

    /// <summary>What the checkbox says.</summary>
    public string Label { get; }

    public bool IsOn
    {
        get => _isOn;
        // Set returns false for an unchanged value, so _changed runs only on a real change.
        set { if (Set(ref _isOn, value)) _changed(); }
    }

    /// <summary>Take what was saved without invoking the change callback.</summary>
    internal void Load(bool on)
    {
        // Writing the field skips the callback, and Raise still refreshes the checkbox.
        _isOn = on;
        Raise(nameof(IsOn));
    }
}
