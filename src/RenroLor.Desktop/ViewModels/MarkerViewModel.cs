using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// One found moment on the scrub bar and in the moment list: where it is, what it is,
/// and which rules saw it.
/// </summary>
public sealed class MarkerViewModel : ObservableObject
{
    /// <summary>Playing from a moment starts this far ahead of it, so the lead-up shows.</summary>
    private const double LeadSeconds = 2;

    private bool _isSelected;

    internal MarkerViewModel(string type, double seconds, string text, RelayCommand jump)
    {
        Type = type;
        Seconds = seconds;
        Text = text;
        JumpCommand = jump;
    }

    public string Type { get; }
    public double Seconds { get; }
    public string Text { get; }
    public double SeekSeconds => System.Math.Max(0, Seconds - LeadSeconds);
    public RelayCommand JumpCommand { get; }

    /// <summary>Opens the Studio at this moment; null where there is no Studio to open.</summary>
    public RelayCommand? StudioCommand { get; init; }

    /// <summary>The rules that saw this moment, as the engine wrote them in the sidecar.</summary>
    internal List<ScanWitness>? FoundBy { get; init; }

    internal IReadOnlyList<WitnessViewModel> Witnesses =>
        (FoundBy ?? []).Select(w => new WitnessViewModel(w, Type)).ToList();

    public IBrush Brush => EventKinds.Brush(Type);
    public string Label => EventKinds.Label(Type);
    public string TimeText => Format.Duration(System.TimeSpan.FromSeconds(Seconds));
    public string Title => Text.Length > 0 ? $"{Label} · {Text}" : Label;

    public string Summary => FoundBy is { Count: > 0 } by
        ? $"Seen by {by.Count} {(by.Count == 1 ? "rule" : "rules")}"
        : "Found by the engine";

    public string Explanation => Witnesses.FirstOrDefault(w => w.Counted) is { } counted
        ? $"Counted by {counted.RuleName}{(counted.Text.Length > 0 ? $", which read \"{counted.Text}\"" : "")}."
          + (Witnesses.Count > 1 ? " The other rules below agreed." : "")
        : "No rule's reading is kept for this moment.";

    /// <summary>More than one rule saw it, so it is unlikely to be a misread.</summary>
    public bool IsConfirmed => Witnesses.Count(w => !w.Counted) > 0;
    public string ConfirmedTip => "Another rule agreed with the one that counted it";
    public bool CanOpenInStudio => StudioCommand != null;

    /// <summary>The selected moment shows how it was found.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

/// <summary>One rule that saw a moment: which, when relative to it, and what it read.</summary>
public sealed class WitnessViewModel
{
    private readonly ScanWitness _witness;
    private readonly string _type;

    internal WitnessViewModel(ScanWitness witness, string type)
    {
        _witness = witness;
        _type = type;
    }

    /// <summary>The rule's section in the detection file.</summary>
    public string Rule => _witness.Rule;
    public bool Counted => _witness.Counted;
    public string Text => _witness.Text;
    public IBrush Brush => EventKinds.Brush(_type);
    public string RuleName => Rule + (Counted ? " (counted it)" : "");

    public string SinceText => _witness.Offset == 0 ? "at the moment"
        : string.Create(CultureInfo.InvariantCulture, $"{System.Math.Abs(_witness.Offset):0.0} s {(_witness.Offset < 0 ? "before" : "after")}");

    public string ReadSummary => Text.Length > 0 ? $"Read \"{Text}\"" : "Saw its sign";
}
