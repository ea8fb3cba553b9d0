using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroLor.Desktop.Services.Squad;

// Ce que veut dire « garder le moment et ~8 secondes autour » d'une saisie.
// Calculé à la touche, donc avec la marge payée à l'avance : le serveur coupe
// au moment réel, pas une seconde de plus on s'en rendra compte au visionnage.
internal sealed record LocalClip(string Path, long UtcStartMs, double Seconds, string Trigger, bool Favorite);

internal sealed record SquadView(string Member, string Name, long UtcStartMs, double Seconds, bool Uploaded, bool Mine);

internal sealed record HighlightPart(SquadView View, double From, double To);

internal static class SquadPlan
{
    // Avant : on veut voir ce qui a « construit » le moment. Après, juste ce
    // qui a conclu : trop long et la relecture perd son rythme.
    public static (long LocalStartMs, long LocalEndMs) SaveWindow(long momentLocalMs, int beforeSeconds, int afterSeconds)
    {
        // Example: a moment at 100000 ms with before 8 and after 3 gives 92000 to 103000 ms.
        beforeSeconds = Math.Clamp(beforeSeconds, 2, 50);   // garde les réglages dans la boîte serveur
        afterSeconds = Math.Clamp(afterSeconds, 1, 30);
        return (momentLocalMs - beforeSeconds * 1000L, momentLocalMs + afterSeconds * 1000L);
    }

    // Le filtre global : chevilles, dégâts, etc. ne quittent pas le PC.
    public static bool ShouldShare(string type, IEnumerable<string> shared)
        => shared.Contains(type, StringComparer.OrdinalIgnoreCase);

    // Fenêtres roulantes sans événement : on prend la plus courte qui couvre
    // l'instant, celle qui à coup sûr contient bien le kill — sinon « garder
    // les 3 premières secondes » gardait le tout premier segment archivé.
    public static LocalClip? OwnClipFor(IEnumerable<LocalClip> clips, long momentLocalMs)
        => clips
            .Where(c => c.UtcStartMs > 0 && c.Trigger != "long")
            .Where(c => c.UtcStartMs + 2000 <= momentLocalMs && momentLocalMs + 2000 <= c.UtcStartMs + (long)(c.Seconds * 1000))
            .OrderBy(c => c.Seconds)
            .FirstOrDefault();

    // Le serveur ne garde que ce que ses trois réglages demandent.
    public static bool UploadsByItself(string policy, string momentType, bool starred)
        => policy switch
        {
            "all" => true,
            "highlights" => starred || momentType is "highlight" or "match_end",
            _ => false,
        };

    /// <summary>
    /// Any value other than "off" uploads on request, unknown ones included. UploadsByItself treats
    /// unknown values as false.
    /// </summary>
    public static bool UploadsOnRequest(string policy) => policy != "off";

    // Où est le moment dans la vidéo de ce joueur, en secondes.
    public static double MomentIn(SquadView view, long momentServerMs)
        => (momentServerMs - view.UtcStartMs) / 1000.0;

    // Recalage : chaque vidéo est décalée de l'écart entre son début et le
    // début le plus tardif, en secondes.
    public static IReadOnlyDictionary<string, double> SyncOffsets(IReadOnlyList<SquadView> views)
    {
        // An empty list returns an empty map instead of letting Max throw.
        if (views.Count == 0)
        {
            return new Dictionary<string, double>();
        }
        // Example: starts at 1000 ms and 3500 ms give offsets of 2.5 and 0 seconds. The latest
        // starter is always 0. Member must be unique, or ToDictionary throws.
        var latest = views.Max(v => v.UtcStartMs);
        return views.ToDictionary(v => v.Member, v => (latest - v.UtcStartMs) / 1000.0);
    }

    // Le moment vu comme il s'est passé : chacun à l'instant réel (horloges
    // recalées), chaque clip en marge, et le principal plus une ou deux
    // secondes autour parce que c'est lui qu'on regarde.
    public static IReadOnlyList<HighlightPart> Highlight(
        IReadOnlyList<SquadView> views, string byMember, long momentServerMs,
        double lead = 6, double tail = 2.5, double replayLead = 2.5, double replayTail = 1.5)
    {
        var parts = new List<HighlightPart>();
        // Falls back to the first view when the member who made the moment has no video, so the
        // highlight still has a main part.
        var main = views.FirstOrDefault(v => v.Member == byMember) ?? views.FirstOrDefault();
        if (main is null)
        {
            return parts;
        }
        var part = Part(main, lead, tail);
        if (part is not null)
        {
            parts.Add(part);
        }
        // Only the exact main instance is skipped. Another view for the same member still appears
        // as a replay.
        foreach (var view in views.Where(v => !ReferenceEquals(v, main)))
        {
            part = Part(view, replayLead, replayTail);
            if (part is not null)
            {
                parts.Add(part);
            }
        }
        return parts;

        HighlightPart? Part(SquadView v, double before, double after)
        {
            var moment = MomentIn(v, momentServerMs);
            // Bounds are clamped to the video. For example, a moment 3 s in with a lead of 6
            // starts at 0.
            var from = Math.Max(0, moment - before);
            var to = Math.Min(v.Seconds, moment + after);
            // Parts shorter than one second are dropped, for example when the moment falls outside
            // this player's video.
            return to - from < 1 ? null : new HighlightPart(v, Math.Round(from, 2), Math.Round(to, 2));
        }
    }
}
