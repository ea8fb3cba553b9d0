using Avalonia.Media;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

// One match with its clips: a lead strip, when it happened, how long it ran.
public sealed class MatchViewModel
{
    const int ShownClips = 3;

    internal MatchViewModel(MatchGroup match, IReadOnlyList<ClipItemViewModel> clips)
    {
        Match = match;
        Clips = clips;
        Gradient = Palettes.Gradient(Palettes.IndexFor(match.Game));
        // Most moments first, then the earliest clip among equals, keeping at most three.
        BestClips = clips.OrderByDescending(c => c.Events.Count).ThenBy(c => c.File.Created)
                         .Take(ShownClips).ToList();
        // Opens the top-ranked clip; with no clips it does nothing.
        OpenCommand = new RelayCommand(() => BestClips.FirstOrDefault()?.OpenCommand.Execute(null));

        // The floor of one second keeps a zero-length match from dividing by zero. Each tick sits
        // at a fraction of the match, e.g. an event 90 s into a 300 s match lands at 0.3.
        double seconds = Math.Max(1, match.Length.TotalSeconds);
        Ribbon = match.Events.Select(e => new RibbonTick(e.Seconds / seconds, EventKinds.Brush(e.Type))).ToList();

        // Fixed order on the card: kills, assists, deaths, revives.
        Stats = new[] { "kill", "assist", "death", "revive" }
            .Select(type => (type, shown: match.Count(type)))
            // Deaths and kills tell the story; assists and revives appear only when earned.
            .Where(s => s.shown > 0 || s.type is "kill" or "death")
            .Select(s => new MatchStat(s.shown.ToString(), EventKinds.Plural(s.type), EventKinds.Brush(s.type)))
            .ToList();
    }

    internal MatchGroup Match { get; }
    public IReadOnlyList<ClipItemViewModel> Clips { get; }
    public IReadOnlyList<ClipItemViewModel> BestClips { get; }
    public IReadOnlyList<RibbonTick> Ribbon { get; }
    public IReadOnlyList<MatchStat> Stats { get; }
    public RelayCommand OpenCommand { get; }

    public string Game => Match.Game;
    /// <summary>
    /// A number of zero or below means the clips weren't tied to a numbered match.
    /// </summary>
    public string Title => Match.Number > 0 ? $"Match {Match.Number}" : "Play session";
    public string When => Format.When(Match.Start);
    public string Length => Format.Duration(Match.Length);
    public string ClipCountText => Clips.Count == 1 ? "1 clip" : $"{Clips.Count} clips";
    public string Caption => $"{When} · {Length} · {ClipCountText}";
    public string? Result => Match.Result;
    public bool HasResult => Match.Result != null;
    public bool HasMoments => Match.Events.Count > 0;
    public IBrush Gradient { get; }
    public string Initials => Format.Initials(Match.Game);
}

// One tally on a card's result line: the number and what it counts, both tinted like
// the moment they total.
public sealed record MatchStat(string Value, string Label, IBrush Brush);
