/*
 * Keeps the hand-made marks for one clip, scans the clip to compare those marks with what the
 * engine detects, and can learn from the marks. The constructor loads any saved labels and builds
 * commands around two delegates: one reads the player position and one seeks the player. Every
 * change to the marks goes through SetMarks. SetMarks saves the labels to the sidecar when the app
 * is live, rebuilds Marks in time order and clears any shown result. RunAsync and TeachAsync share
 * IsScanning, Progress and a single cancellation source, which CancelCommand cancels.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// Checking what the engine detected against what really happened.
/// </summary>
/// <remarks>
/// The whole tuning loop is three steps: play the clip and mark every moment the game shows,
/// scan the clip the way the engine reads the game, compare the two. Marking lives here, next
/// to the player: there is nothing to mark and nothing to judge without it.
/// </remarks>
public sealed class AccuracyViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly ClipItemViewModel _clip;
    /// <summary>
    /// Read when Mark is pressed, not at construction, so each mark gets the player's position in
    /// seconds at that moment.
    /// </summary>
    private readonly Func<double> _position;
    /// <summary>
    /// Seeks the player to a time in seconds; both the mark and the marker seek commands call it.
    /// </summary>
    private readonly Action<double> _seek;

    private EventOption _markType;
    private bool _isScanning;
    private int _progress;
    private string? _status;
    private bool _statusIsError;
    private AccuracyResult? _result;
    /// <summary>
    /// Non-null only while a scan or learn runs, so CancelCommand does nothing when idle.
    /// </summary>
    private CancellationTokenSource? _cancel;

    internal AccuracyViewModel(MainViewModel main, ClipItemViewModel clip,
        Func<double> position, Action<double> seek)
    {
        _main = main;
        _clip = clip;
        _position = position;
        _seek = seek;

        Events = EngineSettings.AllEvents
            .Select(e => new EventOption(e, EventKinds.Label(e), EventKinds.Brush(e)))
            .ToList();
        // Takes the first event as the default mark type, so EngineSettings.AllEvents must not be
        // empty or construction throws.
        _markType = Events[0];

        // A clip with no metadata, or with metadata but no labels, starts with no marks; sorting
        // here matches the order SetMarks keeps.
        foreach (var mark in (clip.File.Metadata?.Labels ?? []).OrderBy(m => m.Time))
        {
            Marks.Add(MakeMark(mark));
        }

        MarkCommand = new RelayCommand(() => AddMark(_markType.Name, _position()));
        StartFromDetectedCommand = new RelayCommand(StartFromDetected,
            () => _clip.Events.Count > 0);
        ClearCommand = new RelayCommand(() => SetMarks([]), () => Marks.Count > 0);
        // The task is discarded; RunAsync catches its expected failures itself and reports them
        // through Status.
        RunCommand = new RelayCommand(() => _ = RunAsync(),
            () => !IsScanning && CanScan);
        TeachCommand = new RelayCommand(() => _ = TeachAsync(),
            () => !IsScanning && CanScan && Marks.Count > 0);
        CancelCommand = new RelayCommand(() => _cancel?.Cancel(), () => IsScanning);
    }

    /// <summary>The events to mark and the colour each is shown in.</summary>
    public IReadOnlyList<EventOption> Events { get; }

    /// <summary>Marks the moment playing now with the chosen event.</summary>
    public RelayCommand MarkCommand { get; }

    /// <summary>Copies what the engine detected in this file into the marks, to correct instead of retype.</summary>
    public RelayCommand StartFromDetectedCommand { get; }

    public RelayCommand ClearCommand { get; }
    public RelayCommand RunCommand { get; }
    public RelayCommand TeachCommand { get; }
    public RelayCommand CancelCommand { get; }

    public EventOption MarkType
    {
        get => _markType;
        set
        {
            // A null from the view is ignored, so _markType keeps the last real choice.
            if (value is not null)
            {
                Set(ref _markType, value);
            }
        }
    }

    public bool HasMarks => Marks.Count > 0;

    public string MarksCaption => Marks.Count switch
    {
        0 => "Play the clip and press Mark at each moment the game shows: every kill, death, revive and so on.",
        1 => "1 moment marked.",
        var n => $"{n} moments marked.",
    };

    /// <summary>Whether the engine's reader is here to read the clip with.</summary>
    private bool CanScan => StudioTools.Available || !_main.IsLive;

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // Set returns false for an unchanged value, and then the commands are not notified
            // again.
            if (!Set(ref _isScanning, value))
            {
                return;
            }

            RunCommand.NotifyCanExecuteChanged();
            TeachCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
        }
    }

    public int Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    public string? Status
    {
        get => _status;
        private set
        {
            if (Set(ref _status, value))
            {
                Raise(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => _status is not null;

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => Set(ref _statusIsError, value);
    }

    public bool HasResult => _result is not null;

    public string ResultSummary => _result?.Summary ?? "";

    public ObservableCollection<MarkViewModel> Marks { get; } = [];
    public ObservableCollection<MarkerViewModel> Missed { get; } = [];
    public ObservableCollection<MarkerViewModel> Extra { get; } = [];
    public ObservableCollection<AccuracyRow> Rows { get; } = [];

    public bool HasMissed => Missed.Count > 0;
    public bool HasExtra => Extra.Count > 0;

    /// <summary>Marks the moment at <paramref name="seconds"/>.</summary>
    internal void AddMark(string type, double seconds)
    {
        // The whole list is rebuilt with the new mark added and handed to SetMarks, which sorts
        // it. The time is rounded to hundredths, so 12.3456 s is stored as 12.35.
        var marks = Marks.Select(m => m.Event)
            .Append(new ClipEvent { Type = type, Time = Math.Round(seconds, 2) })
            .ToList();
        SetMarks(marks);
    }

    /// <summary>Removes one mark.</summary>
    internal void RemoveMark(MarkViewModel mark)
    {
        // Matching by reference removes only the clicked mark, even when another mark has the same
        // type and time.
        SetMarks(Marks.Where(m => !ReferenceEquals(m, mark)).Select(m => m.Event).ToList());
    }

    /// <summary>Copies the engine's detections in so they can be corrected rather than retyped.</summary>
    private void StartFromDetected()
    {
        // New ClipEvent objects are made, so the marks share no instances with the clip's detected
        // events.
        SetMarks([.. _clip.Events.Select(e => new ClipEvent { Type = e.Type, Time = e.Time, Text = e.Text })]);
    }

    /// <summary>Replaces the marks in memory, and on disk when the app is live.</summary>
    private void SetMarks(IReadOnlyList<ClipEvent> marks)
    {
        // A clip that was never scanned still has a place for its marks.
        var metadata = _clip.File.Metadata ?? new ClipMetadata
        {
            Game = _clip.Game,
            Trigger = "hotkey",
            Seconds = _clip.File.Duration?.TotalSeconds ?? 0,
        };
        // Kept so the labels can be restored if the sidecar write fails.
        var previous = metadata.Labels;
        // Sorting here keeps Marks and the saved labels in time order, whatever order the caller
        // passed.
        metadata.Labels = marks.OrderBy(m => m.Time).ToList();

        if (_main.IsLive)
        {
            try
            {
                ClipMetadataFile.WriteSidecar(_clip.Path, metadata);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Restores the old labels and returns before Marks is rebuilt, so the list keeps
                // showing what is on disk.
                metadata.Labels = previous;
                ShowStatus($"Couldn't save the marks: {e.Message}", error: true);
                return;
            }

            // The main view model is told only after the write succeeds.
            _main.ClipMetadataChanged(_clip, metadata);
        }

        Marks.Clear();
        foreach (var mark in metadata.Labels)
        {
            Marks.Add(MakeMark(mark));
        }

        Raise(nameof(HasMarks));
        Raise(nameof(MarksCaption));
        ClearCommand.NotifyCanExecuteChanged();
        // Teach depends on Marks.Count. Run does not: a scan with no marks still shows the extra
        // detections.
        TeachCommand.NotifyCanExecuteChanged();

        // Numbers measured against marks that are gone would be numbers about nothing.
        if (_result is not null)
        {
            ShowResult(null);
        }
    }

    private MarkViewModel MakeMark(ClipEvent mark)
    {
        // Seeks two seconds before the mark, clamped at zero. A mark at 10 s seeks to 8 s, and a
        // mark at 1.5 s seeks to 0.
        return new MarkViewModel(mark, this, new RelayCommand(() => _seek(Math.Max(0, mark.Time - 2))));
    }

    private async Task RunAsync()
    {
        // Also checked in the method because the command only checks CanScan, which is true when
        // not live.
        if (!_main.IsLive)
        {
            return;
        }

        IsScanning = true;
        Progress = 0;
        ShowStatus("Reading the clip the way the engine reads the game…");
        // A fresh source is made for each run; the finally block disposes it and clears the field.
        _cancel = new CancellationTokenSource();
        try
        {
            var quality = EngineSettings.Load(AppPaths.EngineSettingsFile).ReadingQuality;
            // Progress updates are posted to the UI thread before they touch the bound Progress
            // property.
            var detected = await StudioTools.ScanAsync(_clip.Path, _clip.Game, quality,
                progress: p => Avalonia.Threading.Dispatcher.UIThread.Post(() => Progress = p),
                _cancel.Token);
            var marked = Marks.Select(m => m.Event);
            ShowResult(DetectionAccuracy.Compare(marked, detected));
            // With no marks, every detection counts as extra, so the status asks for marks.
            ShowStatus(Marks.Count == 0
                ? "Mark what really happened to see what the rules missed."
                : null);
        }
        catch (OperationCanceledException)
        {
            // Cancelling is not an error, so it only clears the status line.
            ShowStatus(null);
        }
        catch (Exception e) when (e is StudioFailedException or IOException or System.ComponentModel.Win32Exception)
        {
            ShowStatus($"Couldn't check the clip: {e.Message}", error: true);
        }
        finally
        {
            // This runs on every outcome, including exceptions not caught above, so Run and Teach
            // are always enabled again.
            IsScanning = false;
            _cancel.Dispose();
            _cancel = null;
        }
    }

    private async Task TeachAsync()
    {
        // Repeats TeachCommand's condition, because nothing can be learned without marks.
        if (!_main.IsLive || Marks.Count == 0)
        {
            return;
        }

        IsScanning = true;
        Progress = 0;
        ShowStatus("Reading the clip to learn from your marks…");
        _cancel = new CancellationTokenSource();
        try
        {
            var quality = EngineSettings.Load(AppPaths.EngineSettingsFile).ReadingQuality;
            var learned = await StudioTools.LearnAsync(_clip.Path, _clip.Game,
                Marks.Select(m => m.Event), quality,
                progress: p => Avalonia.Threading.Dispatcher.UIThread.Post(() => Progress = p),
                _cancel.Token);
            ShowStatus(TeachSummary(learned, _clip.Game));
        }
        catch (OperationCanceledException)
        {
            ShowStatus(null);
        }
        catch (Exception e) when (e is StudioFailedException or IOException or System.ComponentModel.Win32Exception)
        {
            ShowStatus($"Couldn't learn from the clip: {e.Message}", error: true);
        }
        finally
        {
            IsScanning = false;
            _cancel.Dispose();
            _cancel = null;
        }
    }

    /// <summary>What a learning scan's lines add up to, for its status line.</summary>
    internal static string TeachSummary(IReadOnlyList<LearnExample> learned, string game)
    {
        // An empty list gets a fixed message rather than "Learned  for …".
        if (learned.Count == 0)
        {
            return "Nothing new to learn: the universal HUD reader already reads this clip the way you marked it.";
        }

        // Lines labelled "none" count as lines that mean nothing. With 3 "kill" and 2 "none" lines
        // the result is "Learned 3 lines that show a moment and 2 lines that mean nothing for
        // {game}…".
        var moments = learned.Count(e => e.Label != "none");
        var misses = learned.Count - moments;
        var parts = new List<string>();
        if (moments > 0)
        {
            parts.Add(moments == 1 ? "1 line that shows a moment" : $"{moments} lines that show a moment");
        }

        if (misses > 0)
        {
            parts.Add(misses == 1 ? "1 line that means nothing" : $"{misses} lines that mean nothing");
        }

        // " and " appears only when both parts are present. At least one part always exists,
        // because the list is non-empty.
        return $"Learned {string.Join(" and ", parts)} for {game}. It reads {game} this way from the " +
               "next time you play it, and you can share it with the game's detection pack.";
    }

    /// <summary>
    /// Passing null clears all three lists and hides the result; SetMarks does this whenever the
    /// marks change.
    /// </summary>
    internal void ShowResult(AccuracyResult? result)
    {
        _result = result;
        Missed.Clear();
        Extra.Clear();
        Rows.Clear();
        if (result is not null)
        {
            foreach (var e in result.Missed)
            {
                Missed.Add(Marker(e));
            }

            foreach (var e in result.Extra)
            {
                Extra.Add(Marker(e));
            }

            // Each ByType entry becomes one row: marked, caught and extra counts for one event
            // type.
            foreach (var (type, marked, caught, extra) in result.ByType)
            {
                Rows.Add(new AccuracyRow(type, marked, caught, extra));
            }
        }

        Raise(nameof(HasResult));
        Raise(nameof(ResultSummary));
        Raise(nameof(HasMissed));
        Raise(nameof(HasExtra));
    }

    private MarkerViewModel Marker(ClipEvent e)
    {
        // Declared before construction so the seek lambda can capture it and read SeekSeconds from
        // the finished marker at click time.
        MarkerViewModel marker = null!;
        marker = new MarkerViewModel(e.Type, e.Time, e.Text, new RelayCommand(() => _seek(marker.SeekSeconds)));
        return marker;
    }

    private void ShowStatus(string? text, bool error = false)
    {
        // The error flag is set before the text, so when the new status appears it already has the
        // right style.
        StatusIsError = error;
        Status = text;
    }
}

/// <summary>One moment marked by hand, with the colour of its event on it.</summary>
public sealed class MarkViewModel
{
    internal MarkViewModel(ClipEvent mark, AccuracyViewModel owner, RelayCommand seek)
    {
        Event = mark;
        SeekCommand = seek;
        // The mark passes itself, and RemoveMark removes by reference.
        RemoveCommand = new RelayCommand(() => owner.RemoveMark(this));
    }

    internal ClipEvent Event { get; }

    public string Label => EventKinds.Label(Event.Type);
    /// <summary>
    /// Whole seconds come from Format.Duration, followed by the tenths digit. For 83.47 s,
    /// (int)(834.7) % 10 gives ".4".
    /// </summary>
    public string TimeText => $"{Format.Duration(TimeSpan.FromSeconds(Event.Time))}" +
                              $".{(int)(Event.Time * 10) % 10}";
    public IBrush Brush => EventKinds.Brush(Event.Type);

    public RelayCommand SeekCommand { get; }
    public RelayCommand RemoveCommand { get; }
}

/// <summary>One event type's row of the comparison.</summary>
public sealed record AccuracyRow(string Type, int Marked, int Caught, int Extra)
{
    public string Label => EventKinds.Label(Type);
    public IBrush Brush => EventKinds.Brush(Type);

    /// <summary>"3 of 4 · 2 extra", without the extra part when nothing extra was detected.</summary>
    public string Text =>
        (Marked > 0 ? $"{Caught} of {Marked}" : "none marked") +
        (Extra > 0 ? $" · {Extra} extra" : "");
}
