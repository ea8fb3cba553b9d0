using System.Collections.ObjectModel;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

// The hotkeys that save clips, each with its own length, capped at the longest
// clip the recording can give.
public sealed class ClipKeybindsViewModel : ObservableObject
{
    // Offered to a new row: the first that isn't already in use.
    private static readonly int[] SuggestedSeconds = [15, 60, 120, 10, 45, 90, 20, 30];
    private static readonly string[] SuggestedKeys =
        ["Alt+F8", "Shift+F8", "Ctrl+F8", "F7", "Alt+F7", "Shift+F7", "F6", "Alt+F6"];

    private readonly Func<IEnumerable<string>> _otherKeys;
    private readonly Action _changed;
    private double _maxSeconds;
    // Set while rows change from code, so that isn't reported as an edit.
    private bool _loading;

    public ObservableCollection<ClipKeybindViewModel> Rows { get; } = [];

    internal ClipKeybindsViewModel(Func<IEnumerable<string>> otherKeys, Action changed, double maxSeconds)
    {
        _otherKeys = otherKeys;
        _changed = changed;
        // The floor of 5 matches the shortest clip a row can hold.
        _maxSeconds = Math.Max(5d, maxSeconds);
        AddCommand = new RelayCommand(Add, () => CanAdd);
    }

    public RelayCommand AddCommand { get; }

    /// <summary>
    /// At most eight rows, one for each suggested key and length.
    /// </summary>
    public bool CanAdd => Rows.Count < 8;

    public bool HasRows => Rows.Count > 0;

    // Longest clip a hotkey can save. Lowering it shortens any row that was longer.
    public double MaxSeconds
    {
        get => _maxSeconds;
        set
        {
            if (!Set(ref _maxSeconds, Math.Max(5d, value))) return;
            // The previous flag is restored rather than cleared, so a nested call keeps its state.
            // Rows shortened here report no edit; one Recheck follows instead.
            var loading = _loading;
            _loading = true;
            foreach (var row in Rows) row.Seconds = Math.Min(row.Seconds, _maxSeconds);
            _loading = loading;
            Recheck();
        }
    }

    // What is wrong, shown where Save can't go through.
    public string? FirstProblem => Rows.Select(r =>
        {
            var reason = r.Problem;
            return reason == null ? null : $"{(string.IsNullOrWhiteSpace(r.Hotkey) ? "A clip key" : r.Hotkey.Trim())}: {reason}";
        })
        .FirstOrDefault(p => p != null);

    internal void Load(IEnumerable<ClipKeybind> keys)
    {
        _loading = true;
        Rows.Clear();
        // The limit is cut to whole seconds, so a 90.7 limit gives 90.
        foreach (var key in keys) Rows.Add(new ClipKeybindViewModel(this, key.Hotkey, Math.Clamp(key.Seconds, 5, (int)_maxSeconds)));
        _loading = false;
        // Loading is not an edit, so the change callback is skipped.
        ListChanged(notify: false);
    }

    /// <summary>
    /// Rows with a blank hotkey are dropped.
    /// </summary>
    internal List<ClipKeybind> ToKeybinds()
        => Rows.Where(r => !string.IsNullOrWhiteSpace(r.Hotkey))
               .Select(r => new ClipKeybind(r.Hotkey.Trim(), (int)r.Seconds)).ToList();

    internal void Recheck()
    {
        foreach (var row in Rows) row.RaiseProblem();
        Raise(nameof(FirstProblem));
    }

    internal void RowChanged()
    {
        // Edits made while loading, or while the limit changes, skip both the recheck and the
        // change callback.
        if (_loading) return;
        Recheck();
        _changed();
    }

    internal void Remove(ClipKeybindViewModel row)
    {
        if (!Rows.Remove(row)) return;
        ListChanged(notify: true);
    }

    // Shown under the row's hotkey, and what Save checks with: a hotkey that
    // can't be taken, or the same one twice.
    internal string? ProblemFor(ClipKeybindViewModel row)
    {
        var reason = ClipKeybinds.Problem(row.Hotkey);
        if (reason != null) return reason;

        var key = ClipKeybinds.Normalize(row.Hotkey);
        if (_otherKeys().Where(ClipKeybinds.IsKey).Any(k => ClipKeybinds.Normalize(k) == key))
            return "Already used by another hotkey.";
        // Only earlier rows count. With two equal keys, the first passes and the later one is
        // flagged.
        if (Rows.TakeWhile(r => r != row).Any(r => ClipKeybinds.IsKey(r.Hotkey) && ClipKeybinds.Normalize(r.Hotkey) == key))
            return "Already used by another clip key.";
        return null;
    }

    private void Add()
    {
        if (!CanAdd) return;
        var taken = _otherKeys().Concat(Rows.Select(r => r.Hotkey))
            .Where(ClipKeybinds.IsKey).Select(ClipKeybinds.Normalize).ToHashSet();
        // Falls back to an empty hotkey once every suggestion is taken.
        var key = SuggestedKeys.FirstOrDefault(k => !taken.Contains(ClipKeybinds.Normalize(k))) ?? "";
        var lengths = Rows.Select(r => (int)r.Seconds).ToHashSet();
        // Suggestions are capped at the limit. With a 30 s limit they run 15, 30, 30, 10… and the
        // first length no row has wins. If all are used, the limit itself is offered.
        var seconds = SuggestedSeconds.Select(s => Math.Min(s, (int)_maxSeconds))
            .FirstOrDefault(s => !lengths.Contains(s), (int)_maxSeconds);
        Rows.Add(new ClipKeybindViewModel(this, key, Math.Max(5, seconds)));
        ListChanged(notify: true);
    }

    private void ListChanged(bool notify)
    {
        AddCommand.NotifyCanExecuteChanged();
        Raise(nameof(CanAdd));
        Raise(nameof(HasRows));
        Recheck();
        if (notify) _changed();
    }
}
