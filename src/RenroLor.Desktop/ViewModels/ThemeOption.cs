using Avalonia.Media;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One accent choice, for the box that lists them.</summary>
public sealed class ThemeOption : ObservableObject
{
    private readonly System.Action<AccentTheme> _select;
    private bool _isSelected;
    private bool _isAvailable;

    internal ThemeOption(AccentTheme theme, System.Action<AccentTheme> select)
    {
        Theme = theme;
        _select = select;
        Preview = AccentThemes.Preview(theme);
    }

    internal AccentTheme Theme { get; }
    /// <summary>
    /// The "wheel" id always gets the Ultra label, whatever its Needs says.
    /// </summary>
    public string Name => Theme.Id == "wheel" ? "Colour wheel (Ultra)" : Theme.Needs == Plan.Ultra ? Theme.Name + " (Ultra)" : Theme.Name;
    public IBrush Preview { get; }
    public bool IsAvailable { get => _isAvailable; private set => Set(ref _isAvailable, value); }

    /// <summary>The list's arrow keys move the highlight; the radio button itself can't be changed until the theme can.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only turning on an unselected, available theme calls back. Any other change is
            // refused, and the raise makes the radio button show the stored value again.
            if (value && !_isSelected && IsAvailable)
                _select(Theme);
            else
                Raise(nameof(IsSelected));
        }
    }

    internal void Update(bool selected, bool available)
    {
        IsAvailable = available;
        // Writes the field directly so the setter doesn't call back into the selection.
        _isSelected = selected;
        Raise(nameof(IsSelected));
    }
}
