/*
 * One row of the clip-key list: a hotkey and a clip length. Each edit is passed back to the owning
 * list, which checks for problems and reports the change.
 */
namespace RenroLor.Desktop.ViewModels;

// One clip hotkey: the combo to press, and how long its clip is.
public sealed class ClipKeybindViewModel : ObservableObject
{
    private readonly ClipKeybindsViewModel _list;
    private string _hotkey;
    private double _seconds;

    internal ClipKeybindViewModel(ClipKeybindsViewModel list, string hotkey, double seconds)
    {
        _list = list;
        _hotkey = hotkey;
        _seconds = seconds;
        // The row removes itself through its owning list.
        RemoveCommand = new RelayCommand(() => _list.Remove(this));
    }

    public RelayCommand RemoveCommand { get; }

    public string Hotkey
    {
        get => _hotkey;
        // Null is stored as an empty string.
        set { if (Set(ref _hotkey, value ?? "")) _list.RowChanged(); }
    }

    public double Seconds
    {
        get => _seconds;
        set
        {
            // The value is rounded, then held between 5 and the list's limit: 7.4 gives 7, and 2
            // gives 5.
            var next = Math.Clamp(Math.Round(value), 5d, _list.MaxSeconds);
            if (!Set(ref _seconds, next)) return;
            Raise(nameof(SecondsText));
            _list.RowChanged();
        }
    }

    public double MaxSeconds => _list.MaxSeconds;
    public string SecondsText => SettingsViewModel.FormatSeconds(_seconds);

    /// <summary>
    /// Worked out by the list, because duplicates depend on the other rows.
    /// </summary>
    public string? Problem => _list.ProblemFor(this);
    public bool HasProblem => Problem != null;

    /// <summary>
    /// Called by the list after any row changes, since one edit can change another row's problem.
    /// </summary>
    internal void RaiseProblem()
    {
        Raise(nameof(Problem));
        Raise(nameof(HasProblem));
        Raise(nameof(MaxSeconds));
    }
}
