using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One clip of a run, that has been marked: the moments it should have contained, missed and hit alike.</summary>
/// <param name="IsPerfect">Everything the clip should have contained is in it.</param>
public sealed record MarkedClipRow(string Title, string Summary, bool IsPerfect,
    RelayCommand OpenCommand, IReadOnlyList<MarkedMomentRow> Moments)
{
    /// <summary>Whether there are any <see cref="Moments" />.</summary>
    public bool HasMoments => Moments.Count > 0;
}

/// <summary>One moment under a marked clip: either missed, or extra.</summary>
public sealed record MarkedMomentRow(bool IsExtra, string Label, double Seconds, string Detail, RelayCommand SeekCommand)
{
    /// <summary>The other way round: a moment that was missed.</summary>
    public bool IsMissed => !IsExtra;
    /// <summary>What it is, at the end of the clip's line.</summary>
    public string Kind => IsExtra ? "Extra" : "Missed";
    /// <summary>Where it is.</summary>
    public string TimeText => Format.Duration(TimeSpan.FromSeconds(Seconds));
}
