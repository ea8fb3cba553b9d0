/*
 * Edits a game's clip keys: either its own list or the keys from Settings. Load reads the engine
 * settings file when live and fills Keys. Each edit calls Changed, which compares the edits with
 * the last saved state to enable Save and Revert. Save checks for problems, writes the game's list
 * (or clears it), tells the engine to reload, and makes the saved copy the new baseline. When not
 * live, nothing is read or written, and the default EngineSettings supplies the buffer and the
 * keys.
 */
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

// The clip keys of one game: its own list, or the ones from Settings. Only when
// live are they read from and saved to the engine settings, and the engine told
// to reload them.
public sealed class GameClipKeysViewModel : ObservableObject
{
    private readonly bool _live;
    private readonly Func<string, bool>? _sendEngineCommand;
    private string? _gameId;
    private bool _useOwn;
    private bool _savedUseOwn;
    private List<ClipKeybind> _saved = [];
    private bool _hasChanges;
    private string? _message;
    private EngineSettings _settings = new();
    private string _gameName = "";

    internal GameClipKeysViewModel(bool live, Func<string, bool>? sendEngineCommand)
    {
        _live = live;
        _sendEngineCommand = sendEngineCommand;
        // The record hotkey is passed as the other key in use, so a clip key that matches it is
        // flagged.
        Keys = new ClipKeybindsViewModel(
            () => [_settings.RecordHotkey],
            Changed,
            _settings.BufferSeconds);
        SaveCommand = new RelayCommand(Save, () => _hasChanges);
        // Reverting reloads the game, which discards the unsaved edits.
        RevertCommand = new RelayCommand(() =>
        {
            if (_gameId != null) Load(_gameId, _gameName);
        }, () => _hasChanges);
    }

    public ClipKeybindsViewModel Keys { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand RevertCommand { get; }

    // Off: the game uses the clip keys from Settings.
    public bool UseOwn
    {
        get => _useOwn;
        set
        {
            if (!Set(ref _useOwn, value)) return;
            // Turning own keys on with an empty list starts it from the Settings keys.
            if (value && !Keys.HasRows) Keys.Load(UsualKeys());
            Raise(nameof(Summary));
            Changed();
        }
    }

    public string Summary => _useOwn
        ? $"While {_gameName} is recorded, only these keys save clips."
        : $"{_gameName} uses the clip keys from Settings: {Describe(UsualKeys())}.";

    public bool HasChanges
    {
        get => _hasChanges;
        private set
        {
            if (!Set(ref _hasChanges, value)) return;
            SaveCommand.NotifyCanExecuteChanged();
            RevertCommand.NotifyCanExecuteChanged();
        }
    }

    public string? Message
    {
        get => _message;
        private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); }
    }

    public bool HasMessage => _message != null;

    internal void Load(string gameId, string gameName)
    {
        _gameId = gameId;
        _gameName = gameName;
        var saved = (List<ClipKeybind>?)null;
        if (_live)
        {
            try
            {
                _settings = EngineSettings.Load(AppPaths.EngineSettingsFile);
                saved = ClipKeybinds.LoadForGame(AppPaths.EngineSettingsFile, gameId);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        // The row's limit tracks the buffer as it is, even if the buffer was
        // lowered since this game's keys were saved.
        Keys.MaxSeconds = Math.Clamp(_settings.BufferSeconds, 10, 1800);
        _saved = saved ?? [];
        // A saved list means own keys are on; no list means the game uses Settings.
        _savedUseOwn = _useOwn = saved != null;
        Keys.Load(saved ?? []);
        Message = null;
        HasChanges = false;
        // UseOwn was set through its field, so its change is raised by hand.
        Raise(nameof(UseOwn));
        Raise(nameof(Summary));
    }

    private void Changed()
    {
        Message = null;
        // When own keys are off, edits to the list don't count as changes; only the on/off switch
        // matters.
        HasChanges = _useOwn != _savedUseOwn
            || _useOwn && !Keys.ToKeybinds().SequenceEqual(_saved);
    }

    private void Save()
    {
        if (_gameId == null) return;
        var keys = Keys.ToKeybinds();
        if (_useOwn)
        {
            var problem = Keys.FirstProblem;
            if (problem != null)
            {
                Message = "Fix the clip keys first. " + problem;
                return;
            }
        }
        // ToKeybinds drops rows with a blank hotkey, so a list of blank rows counts as empty here.
        if (_useOwn && keys.Count == 0)
        {
            Message = "Add a clip key, or turn off own keys to use the ones from Settings.";
            return;
        }

        if (_live)
        {
            try
            {
                // Passing null removes the game's own list.
                ClipKeybinds.SaveForGame(AppPaths.EngineSettingsFile, _gameId, _useOwn ? keys : null);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Message = "Couldn't save the clip keys: " + e.Message;
                return;
            }
            // The reload command is only sent after the write succeeds.
            _sendEngineCommand?.Invoke("reload-clip-keys");
        }

        _savedUseOwn = _useOwn;
        // The saved copy becomes the new baseline for Changed.
        _saved = _useOwn ? keys : [];
        HasChanges = false;
        Message = _useOwn
            ? $"Saved. These keys save clips in {_gameName}."
            : $"Saved. {_gameName} uses the clip keys from Settings.";
    }

    private List<ClipKeybind> UsualKeys()
    {
        var moreClipHotkeys = _settings.MoreClipHotkeys;
        // The Settings save key comes first. Its length is clamped to the buffer: a 300-second
        // clip with a 120-second buffer gives 120.
        var all = new List<ClipKeybind>(1 + moreClipHotkeys.Count) {
            new(_settings.SaveHotkey, Math.Clamp(_settings.ClipSeconds, 5, Math.Max(5, _settings.BufferSeconds)))
        };
        all.AddRange(moreClipHotkeys);
        return all;
    }

    /// <summary>
    /// Produces text such as "F8 saves" plus the formatted length, with entries joined by commas.
    /// </summary>
    internal static string Describe(IEnumerable<ClipKeybind> keys)
        => string.Join(", ", keys.Select(k => $"{k.Hotkey} saves {SettingsViewModel.FormatSeconds(k.Seconds)}"));
}
