using System;
using System.Collections.Generic;
using System.Linq;
using RenroLor.Desktop.ViewModels;
using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services;

/// <summary>What a clip file remembers beyond its video and its video frame.</summary>
internal sealed class ClipMetadata
{
    /// <summary>Seconds between two same-type events that count the same moment.</summary>
    private const double RepeatSeconds = 8d;

    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("game")] public string Game { get; set; } = "";
    [JsonPropertyName("seconds")] public double Seconds { get; set; }
    [JsonPropertyName("trigger")] public string Trigger { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("events")] public List<ClipEvent> Events { get; set; } = new();
    [JsonPropertyName("match")] public int Match { get; set; }
    [JsonPropertyName("utc_start")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long UtcStart { get; set; }                  // older clips don't have it
    [JsonPropertyName("session")] public string Session { get; set; } = "";
    /// <summary>
    /// -1 marks no session offset; HasSession needs a value of 0 or more.
    /// </summary>
    [JsonPropertyName("session_seconds")] public double SessionSeconds { get; set; } = -1;
    [JsonPropertyName("squad_moment")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SquadMoment { get; set; }
    [JsonPropertyName("audio_tracks")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? AudioTracks { get; set; }      // omitted means unknown
    [JsonPropertyName("favorite")] public bool Favorite { get; set; }
    [JsonPropertyName("labels")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ClipEvent>? Labels { get; set; }        // a user's correction of the detected events

    /// <summary>Folds back-to-back repeats of the same announcement (the same kill scored at ~t and ~t+1s)
    /// into one event. Events without text are not merged: two kills at nearly the same moment are usually two kills.</summary>
    internal void MergeRepeats()
    {
        var kept = new List<ClipEvent>();
        // Sorted by time, so e.Time - k.Time is never negative.
        foreach (var e in Events.OrderBy(e => e.Time))
        {
            var text = e.Text.Trim();
            // Only kept events are compared: same text at 0s, 6s and 12s keeps 0s and 12s, since
            // 6s folds into 0s and 12s is 12 seconds past 0s.
            bool repeat = text.Length > 0 && kept.Any(k =>
                k.Type == e.Type && e.Time - k.Time <= RepeatSeconds && string.Equals(k.Text.Trim(), text, StringComparison.OrdinalIgnoreCase));
            if (!repeat) kept.Add(e);
        }
        // With nothing merged, Events keeps its original order and Title is not rebuilt.
        if (kept.Count == Events.Count) return;
        Events = kept;
        Retitle();
    }

    /// <summary>The title says what the events are ("2 kills, 1 death").</summary>
    internal void Retitle()
    {
        // Types follow EngineSettings.AllEvents order; zero counts are skipped, so no events gives
        // an empty title.
        Title = string.Join(", ", EngineSettings.AllEvents
            .Select(type => (type, count: Events.Count(e => e.Type == type)))
            .Where(t => t.count > 0)
            .Select(t => EventKinds.Count(t.type, t.count).ToLowerInvariant()));
    }

    /// <summary>
    /// Trigger is compared case-sensitively.
    /// </summary>
    [JsonIgnore] public bool IsAutomatic => Trigger == "auto";
    [JsonIgnore] public bool IsSquadView => Trigger == "squad";
    [JsonIgnore] public bool IsVoice => Trigger == "voice";
    [JsonIgnore] public bool HasSession => Session.Length > 0 && SessionSeconds >= 0;
}
