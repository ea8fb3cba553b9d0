/*
 * Keeps the overlay's list of stat lines in step with the readouts worked out for the current
 * stats and choice. Show rebuilds the collection only when the label sequence changes. Otherwise
 * it updates the existing items in place, so bound views keep their elements. Each item maps a
 * readout's level to separate warn and bad flags.
 */
using System.Collections.ObjectModel;
using RenroLor.Desktop.Services.Stats;

namespace RenroLor.Desktop.ViewModels;

/// <summary>The small in-game panel: the readouts for the chosen stats.</summary>
public sealed class StatsOverlayViewModel : ObservableObject
{
    public ObservableCollection<StatItemViewModel> Items { get; } = [];

    internal void Show(GameStats stats, StatsChoice choice)
    {
        var readouts = StatsReadouts.For(stats, choice);
        // The comparison is ordered, so the same labels in a new order also trigger a rebuild; the
        // index-based loop below relies on that.
        var rebuild = !readouts.Select(r => r.Label).SequenceEqual(Items.Select(i => i.Label));
        if (rebuild)
        {
            Items.Clear();
            foreach (var readout in readouts)
                Items.Add(new StatItemViewModel(readout.Label));
        }
        // After either branch, Items matches readouts one to one by position, so Items[i] is
        // always in range.
        for (var i = 0; i < readouts.Count; i++)
            Items[i].Update(readouts[i]);
    }
}

/// <summary>One line of it: the value, and whether it's at a warning or a bad level.</summary>
public sealed class StatItemViewModel : ObservableObject
{
    private string _value;
    private bool _isWarn;
    private bool _isBad;

    public StatItemViewModel(string label)
    {
        // The placeholder shows until the first Update arrives.
        _value = "--";
        Label = label;
    }

    public string Label { get; }
    public string Value { get => _value; private set => Set(ref _value, value); }
    public bool IsWarn { get => _isWarn; private set => Set(ref _isWarn, value); }
    public bool IsBad { get => _isBad; private set => Set(ref _isBad, value); }

    internal void Update(StatReadout readout)
    {
        Value = readout.Value;
        // Any level other than Warn or Bad clears both flags.
        IsWarn = readout.Level == StatLevel.Warn;
        IsBad = readout.Level == StatLevel.Bad;
    }
}
