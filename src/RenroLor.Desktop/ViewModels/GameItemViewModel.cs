/*
 * Holds one game's row for the Games page: fixed name and placeholder brush, plus flags and counts
 * set from outside. Each setter raises change notices for the text properties built from it.
 * Subtitle, ClipCountText and LastPlayedText are computed on read and never stored.
 */
using Avalonia.Media;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One supported game on the Games page: installed or not, running, recording, its clips.</summary>
public sealed class GameItemViewModel : ObservableObject
{
    private bool _isInstalled;
    private bool _isRunning;
    private bool _isRecording;
    private int _clipCount;
    private string? _store;

    public GameItemViewModel(string name, int palette)
    {
        Name = name;
        Placeholder = Palettes.Gradient(palette);
    }

    public string Name { get; }
    public IBrush Placeholder { get; }

    /// <summary>How the engine picks up this game's moments.</summary>
    public string Tag => GameCatalog.Describe(Name);

    /// <summary>
    /// Set returns true only on a real change, and only then are the dependent texts raised.
    /// </summary>
    public bool IsInstalled { get => _isInstalled; set { if (Set(ref _isInstalled, value)) Raise(nameof(Subtitle)); } }
    public bool IsRunning { get => _isRunning; set { if (Set(ref _isRunning, value)) { Raise(nameof(IsActive)); Raise(nameof(LastPlayedText)); } } }
    public bool IsRecording { get => _isRecording; set { if (Set(ref _isRecording, value)) Raise(nameof(LastPlayedText)); } }
    public int ClipCount { get => _clipCount; set { if (Set(ref _clipCount, value)) Raise(nameof(ClipCountText)); } }
    public string? Store { get => _store; set { if (Set(ref _store, value)) Raise(nameof(Subtitle)); } }

    /// <summary>The game in front right now.</summary>
    public bool IsActive => IsRunning;

    /// <summary>
    /// A non-empty store wins over the installed flag, so Subtitle reads "Installed from" even when
    /// IsInstalled is false.
    /// </summary>
    public string Subtitle => Store is { Length: > 0 } store ? "Installed from " + store
        : IsInstalled ? "Installed" : "Not found on this PC";

    public string ClipCountText => ClipCount == 1 ? "1 clip" : $"{ClipCount} clips";
    /// <summary>
    /// Recording takes precedence over running; a game doing neither shows an empty string.
    /// </summary>
    public string LastPlayedText => IsRecording ? "Recording now" : IsRunning ? "Running now" : "";
}
