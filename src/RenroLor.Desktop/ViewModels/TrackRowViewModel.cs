using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One row of the results: a moment in the recording and the words found there.</summary>
public sealed class TrackRowViewModel
{
    public TrackRowViewModel(double seconds, string text, int matches, RelayCommand seek)
    {
        // Tenths are cut, not rounded: 83.47 seconds gives tenth digit 4, from 834 % 10.
        TimeText = $"{Format.Duration(TimeSpan.FromSeconds(seconds))}.{(int)(seconds * 10) % 10}";
        // An empty text reads "(nothing)" so the row never shows blank.
        Text = text.Length > 0 ? text : "(nothing)";
        // Zero or fewer matches counts as no match.
        IsMatch = matches > 0;
        SeekCommand = seek;
    }

    /// <summary>When this moment happens, to a tenth of a second.</summary>
    public string TimeText { get; }
    public string Text { get; }
    /// <summary>Whether this moment contains a match, so the rows that did the work stand out from the ones around them.</summary>
    public bool IsMatch { get; }
    public RelayCommand SeekCommand { get; }
}
