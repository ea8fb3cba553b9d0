/*
 * Turns one SquadMoment into a display row: a title, a brush for its type, local time for its
 * timestamp, and one chip per view. A view counts as playable when the owner has a local path for
 * it or it has been uploaded. Playable counts those views and gates watching (one or more) and
 * making a highlight (two or more). The commands hand the row back to the owning SquadViewModel,
 * and only the star state can change after construction.
 */
using Avalonia.Media;
using RenroLor.Desktop.Services.Squad;

namespace RenroLor.Desktop.ViewModels;

/// <summary>A moment somebody gave the squad: what it is, when, and how many of its views can be
/// played.</summary>
public sealed class SquadMomentRow : ObservableObject
{
    private bool _isStarred;

    internal SquadMomentRow(SquadMoment moment, SquadViewModel owner)
    {
        Moment = moment;
        _isStarred = moment.Star;
        // The title says "Your" only when the moment's author id equals the owner's MemberId;
        // otherwise it uses the author's display name.
        var byYou = moment.By == owner.MemberId;
        var verb = SquadSync.EventLabel(moment.Type);
        Title = byYou ? $"Your {verb}" : $"{moment.ByName}'s {verb}";
        Brush = EventKinds.Brush(moment.Type);
        When = Format.When(DateTimeOffset.FromUnixTimeMilliseconds(moment.At).LocalDateTime);
        // A local copy outranks an upload, so a view held here reads "here" even if it is also
        // uploaded; a view with neither reads "not sent yet" and is not Ready. LocalPath is asked
        // twice per view, once for the text and once for Ready.
        Views = moment.Views.Select(v => new SquadViewChip(
            v.Mine ? "You" : v.Name,
            owner.LocalPath(moment.Id, v) is not null ? "here"
                : v.Uploaded ? "in the library"
                : "not sent yet",
            owner.LocalPath(moment.Id, v) is not null || v.Uploaded)).ToList();
        Playable = Views.Count(v => v.Ready);
        // Asking is offered only for someone else's view that hasn't been uploaded; your own views
        // never enable it, and a local copy doesn't turn it off.
        CanAsk = moment.Views.Any(v => !v.Mine && !v.Uploaded);
        WatchCommand = new RelayCommand(() => owner.WatchAsync(this));
        HighlightCommand = new RelayCommand(() => owner.MakeHighlightAsync(this));
        StarCommand = new RelayCommand(() => owner.StarAsync(this));
        AskCommand = new RelayCommand(() => owner.Ask(this));
    }

    internal SquadMoment Moment { get; }
    public string Id => Moment.Id;
    public string Title { get; }
    public string Game => Moment.Game;
    public string Text => Moment.Text;
    public bool HasText => Moment.Text.Length > 0;
    public string When { get; }
    public IBrush Brush { get; }
    public IReadOnlyList<SquadViewChip> Views { get; }
    public int Playable { get; }
    public string ViewsText => Views.Count == 1 ? "1 view" : $"{Views.Count} views";
    public bool CanWatch => Playable > 0;
    public bool CanHighlight => Playable > 1;
    public bool CanAsk { get; }

    /// <summary>The game, when, and how many views, on one line.</summary>
    public string Caption => $"{Game} · {When} · {ViewsText}";

    public bool IsStarred
    {
        get => _isStarred;
        // StarTip's text depends on IsStarred, so it is raised only when Set reports that the
        // value actually changed.
        set { if (Set(ref _isStarred, value)) Raise(nameof(StarTip)); }
    }

    public string StarTip => IsStarred
        ? "Starred: kept when the library is full"
        : "Star it, so it's kept when the library is full";

    public RelayCommand WatchCommand { get; }
    public RelayCommand HighlightCommand { get; }
    public RelayCommand StarCommand { get; }
    public RelayCommand AskCommand { get; }
}

/// <summary>One view of a moment: whose it is, where it is, and whether it can be played.</summary>
public sealed record SquadViewChip(string Name, string State, bool Ready);
