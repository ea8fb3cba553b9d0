/*
 * Holds the desktop engine settings and stores them as plain "key = value" lines in a text file.
 * Load reads each line through TrySplit and fills every property through local helpers, which keep
 * the default whenever a key is missing or its text does not parse. Save and SaveAudioLevels each
 * build a key-to-text map and pass it to Write. Write rewrites the lines whose keys are in that
 * map, appends keys the file lacks, and leaves every other line as it was. Volumes are clamped to
 * 0..MaxVolume, and muted tracks are limited to AudioTracks.
 */
using System.Text;

using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;


namespace RenroLor.Desktop.Services;


/// <summary>Everything the settings page can show and change.</summary>
internal sealed class EngineSettings
{
    /// <summary>
    /// The order here sets the order of the muted_audio list when saved, and each name also forms a
    /// "&lt;track&gt;_volume" key.
    /// </summary>
    public static readonly IReadOnlyList<string> AudioTracks = ["game", "mic", "discord", "apps"];
    public static readonly IReadOnlyList<string> VoiceSensitivities = ["low", "medium", "high"];
    public static readonly IReadOnlyList<string> ReadingQualities = ["low", "medium", "high", "ultra"];
    /// <summary>
    /// Save writes auto_clip_events in this order and drops any entry not listed here; by default
    /// every event is selected.
    /// </summary>
    public static readonly IReadOnlyList<string> AllEvents = ["kill", "assist", "death", "revive", "match_start", "match_end", "highlight"];
    /// <summary>The highest level a track's volume is saved at, in percent.</summary>
    public const int MaxVolume = 200;


    public string OutputDir { get; set; } = "";
    public int BufferSeconds { get; set; } = 60;
    public int ClipSeconds { get; set; } = 30;
    public int Fps { get; set; }
    public int BitrateMbps { get; set; }
    /// <summary>0 records at the screen's own size.</summary>
    public int Resolution { get; set; }
    public string Codec { get; set; } = "auto";

    public bool GameAudio { get; set; } = true;
    public bool MicAudio { get; set; } = true;
    public bool DiscordAudio { get; set; } = true;
    public bool AppsAudio { get; set; } = true;
    /// <summary>
    /// Every track starts at 100 percent.
    /// </summary>
    public Dictionary<string, int> Volumes { get; set; } = AudioTracks.ToDictionary(t => t, _ => 100);
    public List<string> MutedAudio { get; set; } = [];

    public bool VoiceClips { get; set; }
    public string VoicePhrases { get; set; } = "clip that";
    public int VoiceClipSeconds { get; set; }
    public string VoiceSensitivity { get; set; } = "medium";
    public string SaveHotkey { get; set; } = "F8";
    /// <summary>Every other save binding; <see cref="SaveHotkey"/> above is the default one.</summary>
    public List<ClipKeybind> MoreClipHotkeys { get; set; } = [];
    public string RecordHotkey { get; set; } = "F9";
    public bool RecordWithoutGame { get; set; }
    public bool GameFocus { get; set; } = true;
    public bool DiscordPresence { get; set; } = true;
    public bool Detection { get; set; } = true;
    public bool UniversalHud { get; set; } = true;
    /// <summary>How thoroughly the screen is read, "low"/"medium"/"high"/"ultra".</summary>
    public string ReadingQuality { get; set; } = "medium";
    public bool AutoClip { get; set; } = true;
    public bool Journal { get; set; } = true;
    public bool ClipLoneDeaths { get; set; } = true;
    /// <summary>Which journal events get their own clip. Only those in <see cref="AllEvents"/> are saved.</summary>
    public List<string> AutoClipEvents { get; set; } = [.. AllEvents];
    public int ClipBeforeSeconds { get; set; } = 10;
    public int ClipAfterSeconds { get; set; } = 5;
    public bool AutoHighlights { get; set; } = true;

    /// <summary>
    /// A track with no entry reads as 100, the same as the default; the value is not clamped here,
    /// but it is clamped when saved.
    /// </summary>
    public int VolumeOf(string track) => Volumes.TryGetValue(track, out var v) ? v : 100;
    /// <summary>Whether the track is muted.</summary>
    public bool IsMuted(string track) => MutedAudio.Contains(track);

    /// <summary>Reads renrolor.cfg; a missing file or key keeps its default.</summary>
    public static EngineSettings Load(string file)
    {
        // With no file, the defaults are returned untouched.
        var s = new EngineSettings();
        if (!File.Exists(file))
            return s;
        // A key that appears twice keeps its last value, and keys are already lowercased by
        // TrySplit, so lookups ignore case.
        var v = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(file))
            if (TrySplit(line, out var key, out var value))
                v[key] = value;

        string Text(string key, string fallback) => v.TryGetValue(key, out var x) ? x : fallback;
        // A missing key passes "", which fails to parse and gives the fallback; parsing uses the
        // invariant culture and accepts a sign, so "-5" works but "1,000" falls back.
        int Int(string key, int fallback) => ParseInt(Text(key, ""), fallback);
        bool Bool(string key, bool fallback) => ParseBool(Text(key, ""), fallback);
        // A key that is present with an empty value yields an empty list rather than the fallback;
        // " Kill, ,DEATH" becomes ["kill", "death"].
        List<string> List(string key, IEnumerable<string> fallback) => v.TryGetValue(key, out var x)
            ? x.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(w => w.ToLowerInvariant()).ToList()
            : [.. fallback];

        s.OutputDir = Text("output_dir", s.OutputDir);
        s.BufferSeconds = Int("buffer_seconds", s.BufferSeconds);
        s.ClipSeconds = Int("clip_seconds", s.ClipSeconds);
        s.Fps = Int("fps", s.Fps);
        s.BitrateMbps = Int("bitrate_mbps", s.BitrateMbps);
        // Only the exact text "native" maps to 0; "1080" gives 1080, and unparsable text also
        // gives 0.
        s.Resolution = Text("resolution", "native") == "native" ? 0 : Int("resolution", 0);
        s.Codec = Text("codec", s.Codec).ToLowerInvariant();
        s.GameAudio = Bool("game_audio", s.GameAudio);
        s.MicAudio = Bool("mic_audio", s.MicAudio);
        s.DiscordAudio = Bool("discord_audio", s.DiscordAudio);
        s.AppsAudio = Bool("apps_audio", s.AppsAudio);
        // Each level is clamped: 250 becomes 200, -5 becomes 0, and a missing or bad value becomes
        // 100.
        s.Volumes = AudioTracks.ToDictionary(t => t, t => Math.Clamp(Int(t + "_volume", 100), 0, MaxVolume));
        // Names that are not audio tracks are dropped.
        s.MutedAudio = List("muted_audio", []).Where(AudioTracks.Contains).ToList();
        s.VoiceClips = Bool("voice_clips", s.VoiceClips);
        s.VoicePhrases = Text("voice_phrases", s.VoicePhrases);
        s.VoiceClipSeconds = Int("voice_clip_seconds", s.VoiceClipSeconds);
        s.VoiceSensitivity = Text("voice_sensitivity", s.VoiceSensitivity).ToLowerInvariant();
        s.SaveHotkey = Text("save_hotkey", s.SaveHotkey);
        s.MoreClipHotkeys = ClipKeybinds.Parse(Text("more_clip_hotkeys", ""));
        s.RecordHotkey = Text("record_hotkey", s.RecordHotkey);
        s.RecordWithoutGame = Bool("record_without_game", s.RecordWithoutGame);
        s.GameFocus = Bool("game_focus", s.GameFocus);
        s.DiscordPresence = Bool("discord_presence", s.DiscordPresence);
        s.Detection = Bool("detection", s.Detection);
        s.UniversalHud = Bool("universal_hud", s.UniversalHud);
        s.ReadingQuality = Text("reading_quality", s.ReadingQuality).ToLowerInvariant();
        s.AutoClip = Bool("auto_clip", s.AutoClip);
        s.Journal = Bool("journal", s.Journal);
        // Unknown events are kept here; they are only filtered out when saving.
        s.AutoClipEvents = List("auto_clip_events", AllEvents);
        s.ClipBeforeSeconds = Int("clip_before_seconds", s.ClipBeforeSeconds);
        s.ClipAfterSeconds = Int("clip_after_seconds", s.ClipAfterSeconds);
        s.ClipLoneDeaths = Bool("clip_lone_deaths", s.ClipLoneDeaths);
        s.AutoHighlights = Bool("auto_highlights", s.AutoHighlights);
        return s;
    }

    public void Save(string file)
    {
        // Starts from the audio entries and adds the rest. Resolution 0 or below is written as
        // "native". Any '#' in voice phrases becomes a space, because TrySplit treats '#' as the
        // start of a comment and would cut the phrase short on the next load.
        var values = new Dictionary<string, string>(AudioLevelValues())
        {
            ["output_dir"] = OutputDir,
            ["buffer_seconds"] = Format(BufferSeconds),
            ["clip_seconds"] = Format(ClipSeconds),
            ["fps"] = Format(Fps),
            ["bitrate_mbps"] = Format(BitrateMbps),
            ["resolution"] = Resolution > 0 ? Format(Resolution) : "native",
            ["codec"] = Codec,
            ["game_audio"] = Format(GameAudio),
            ["mic_audio"] = Format(MicAudio),
            ["discord_audio"] = Format(DiscordAudio),
            ["apps_audio"] = Format(AppsAudio),
            ["voice_clips"] = Format(VoiceClips),
            ["voice_phrases"] = VoicePhrases.Replace('#', ' ').Trim(),
            ["voice_clip_seconds"] = Format(VoiceClipSeconds),
            ["voice_sensitivity"] = VoiceSensitivity,
            ["save_hotkey"] = SaveHotkey,
            ["more_clip_hotkeys"] = ClipKeybinds.Format(MoreClipHotkeys),
            ["record_hotkey"] = RecordHotkey,
            ["record_without_game"] = Format(RecordWithoutGame),
            ["game_focus"] = Format(GameFocus),
            ["discord_presence"] = Format(DiscordPresence),
            ["detection"] = Format(Detection),
            ["universal_hud"] = Format(UniversalHud),
            ["reading_quality"] = ReadingQuality,
            ["auto_clip"] = Format(AutoClip),
            ["journal"] = Format(Journal),
            ["auto_clip_events"] = string.Join(", ", AllEvents.Where(AutoClipEvents.Contains)),
            ["clip_before_seconds"] = Format(ClipBeforeSeconds),
            ["clip_after_seconds"] = Format(ClipAfterSeconds),
            ["clip_lone_deaths"] = Format(ClipLoneDeaths),
            ["auto_highlights"] = Format(AutoHighlights),
        };
        Write(file, values);
    }

    /// <summary>Writes the audio levels and the muted tracks and nothing else; every other line of the
    /// file is left as it is.</summary>
    public void SaveAudioLevels(string file) => Write(file, AudioLevelValues());

    /// <summary>
    /// Volumes are clamped again on the way out, and the muted list is written in AudioTracks order
    /// with unknown names left out.
    /// </summary>
    private Dictionary<string, string> AudioLevelValues() => new(AudioTracks
        .ToDictionary(t => t + "_volume", t => Format(Math.Clamp(VolumeOf(t), 0, MaxVolume))))
    {
        ["muted_audio"] = string.Join(", ", AudioTracks.Where(MutedAudio.Contains)),
    };

    private static void Write(string file, Dictionary<string, string> values)
    {
        // A missing file starts from no lines, so every value ends up appended.
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : [];
        var done = new HashSet<string>();
        for (var i = 0; i < lines.Count; i++)
        {
            // Lines without a key, and keys not being written, are skipped; this keeps comments,
            // blank lines and unknown keys.
            if (!TrySplit(lines[i], out var key, out _) || !values.TryGetValue(key, out var value))
                continue;
            // When TrySplit succeeds, the first '=' comes before any '#', so this index matches
            // the split TrySplit made.
            var eq = lines[i].IndexOf('=');
            // Keeps the original key text and indentation and replaces the rest: "  Fps=30 # x"
            // becomes "  Fps = 60", losing the trailing note.
            lines[i] = lines[i][..eq].TrimEnd() + " = " + value;
            // If a key appears on several lines, each of those lines is rewritten.
            done.Add(key);
        }
        // Anything the file did not have yet goes on the end.
        foreach (var (key, value) in values)
            if (!done.Contains(key))
                lines.Add(key + " = " + value);

        // Makes sure the folder exists before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writes UTF-8 without a byte order mark and ends the file with a newline.
        File.WriteAllText(file, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
    }

    private static bool TrySplit(string line, out string key, out string value)
    {
        // A '#' anywhere starts a comment, even in the middle of a value.
        var hash = line.IndexOf('#');
        if (hash >= 0)
            line = line[..hash];
        var eq = line.IndexOf('=');
        if (eq < 0)
        {
            key = value = "";
            return false;
        }
        // For example, " Buffer_Seconds = 45 # x" gives key "buffer_seconds" and value "45"; a
        // line like "= 5" has an empty key and returns false.
        key = line[..eq].Trim().ToLowerInvariant();
        value = line[(eq + 1)..].Trim();
        return key.Length > 0;
    }

    private static int ParseInt(string s, int fallback) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    /// <summary>
    /// Matching ignores case, and any other text, including "", keeps the fallback.
    /// </summary>
    private static bool ParseBool(string s, bool fallback) =>
        s.ToLowerInvariant() switch { "true" or "yes" or "on" or "1" => true, "false" or "no" or "off" or "0" => false, _ => fallback };
    private static string Format(int v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Lowercase words that ParseBool reads back.
    /// </summary>
    private static string Format(bool v) => v ? "true" : "false";
}
