using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroLor.Desktop.Services;

/// <summary>
/// How well did a run find <i>what the user said was there</i>.
///
/// A hit and a mark must be the same <i>type</i> and the same <i>moment</i>, give or take
/// <see cref="Tolerance"/>. Matching picks pairs greedily, closest first, so one to be missed
/// does not steal the hit another needed.
/// </summary>
internal static class DetectionAccuracy
{
    /// <summary>Seconds: a hit this close to a mark of the same type is the same moment.</summary>
    public const double Tolerance = 2.0;

    public static AccuracyResult Compare(
        IEnumerable<ClipEvent> marked, IEnumerable<ClipEvent> found, double tolerance = Tolerance)
    {
        // Both lists are sorted by time, so Caught, Missed and Extra all come out in time order.
        var markedList = marked.OrderBy(e => e.Time).ToList();
        var foundList = found.OrderBy(e => e.Time).ToList();

        // Every compatible pair, closest first; take the closest pairs until one side runs out.
        var pairs = new List<(int m, int h, double gap)>();
        for (int m = 0; m < markedList.Count; m++)
            for (int h = 0; h < foundList.Count; h++)
            {
                double gap = Math.Abs(markedList[m].Time - foundList[h].Time);
                // The limit is inclusive: a mark at 10.0 and a hit of the same type at 12.0 still
                // pair at the default tolerance.
                if (markedList[m].Type == foundList[h].Type && gap <= tolerance)
                    pairs.Add((m, h, gap));
            }

        var usedMarks = new HashSet<int>();
        var usedFinds = new HashSet<int>();
        // OrderBy is stable, so pairs with equal gaps are taken in mark order, then hit order.
        foreach (var p in pairs.OrderBy(p => p.gap))
        {
            // Each mark and each hit is paired at most once; a later, wider pair for either is
            // skipped.
            if (usedMarks.Contains(p.m) || usedFinds.Contains(p.h)) continue;
            usedMarks.Add(p.m);
            usedFinds.Add(p.h);
        }

        return new AccuracyResult(
            Caught: markedList.Where((_, i) => usedMarks.Contains(i)).ToList(),
            Missed: markedList.Where((_, i) => !usedMarks.Contains(i)).ToList(),
            Extra:  foundList.Where((_, i) => !usedFinds.Contains(i)).ToList());
    }
}

/// <summary>
/// How a found run lined up with a set of marks.
/// </summary>
internal sealed record AccuracyResult(
    IReadOnlyList<ClipEvent> Caught,
    IReadOnlyList<ClipEvent> Missed,
    IReadOnlyList<ClipEvent> Extra)
{
    /// <summary>
    /// Every mark ends up in exactly one of Caught or Missed, so this is the full mark count.
    /// </summary>
    public int Marked => Caught.Count + Missed.Count;

    /// <summary>Per type, for every type that was marked or found.</summary>
    public IReadOnlyList<(string Type, int Marked, int Caught, int Extra)> ByType =>
        EngineSettings.AllEvents
            .Select(t => (Type: t,
                          Marked: Caught.Count(e => e.Type == t) + Missed.Count(e => e.Type == t),
                          Caught: Caught.Count(e => e.Type == t),
                          Extra:  Extra.Count(e => e.Type == t)))
            .Where(r => r.Marked > 0 || r.Extra > 0)
            .ToList();

    /// <summary>"Caught 4 of 5 (80%), 1 false alarm."</summary>
    public string Summary
    {
        get
        {
            if (Marked == 0 && Extra.Count == 0) return "Nothing marked and nothing found.";
            var recall = Marked == 0
                ? "Nothing marked"
                : $"Caught {Caught.Count} of {Marked} ({Caught.Count * 100 / Marked}%)";
            var extra = Extra.Count switch
            {
                0 => "no false alarms",
                1 => "1 false alarm",
                _ => $"{Extra.Count} false alarms",
            };
            return $"{recall}, {extra}.";
        }
    }
}
