using System.Globalization;

namespace RenroLor.Desktop.Services;

/// <summary>
/// The Studio's one-shot engine runs: a frame, what a rule reads on it, a rule tracked through a
/// clip, a whole clip scanned or learned from, a sound cut out. The rules under test go to the
/// engine as a small detection file of their own.
/// </summary>
internal static class StudioTools
{
    public static bool Available => File.Exists(AppPaths.EngineExe);

    /// <summary>
    /// Runs reuse fixed file names here, so each one replaces the last frame or rule file.
    /// </summary>
    private static string Work => Path.Combine(AppPaths.DataDir, "Studio");

    /// <summary>A PNG of the frame at <paramref name="seconds"/>, and the video's length when the engine says it.</summary>
    public static async Task<(string Png, double? Length)> GrabFrameAsync(string path, double seconds)
    {
        Directory.CreateDirectory(Work);
        var png = Path.Combine(Work, "frame.png");
        string? saved = null;
        double? length = null;
        // The path comes from the engine's own event rather than png, and a later event overwrites
        // an earlier one.
        await RunAsync(["--frame", path, png, "--at", Number(seconds)], e =>
        {
            if (e is FrameSaved f) saved = f.Path;
            if (e is VideoLength v) length = v.Seconds;
        });
        // A clean exit with no FrameSaved event still counts as failure.
        return (saved ?? throw new StudioFailedException("the engine saved no frame"), length);
    }

    /// <summary>What the rule reads on one frame, and how many times it matched there.</summary>
    public static async Task<(string Text, int Matches)> ReadAsync(string path, double seconds, StudioRule rule, string quality, int hud)
    {
        // If the engine reports nothing, the result is empty text and zero matches.
        var (text, matches) = ("", 0);
        await RunAsync([.. RuleArgs("--read", path, rule, quality, hud), "--at", Number(seconds)], e =>
        {
            if (e is TextRead r) text = r.Text;
            if (e is RuleMatches m) matches = m.Count;
        });
        return (text, matches);
    }

    /// <summary>Each change in what the rule reads through the clip, checked every <paramref name="everyMs"/>.</summary>
    public static async Task<IReadOnlyList<TrackRead>> TrackAsync(string path, StudioRule rule, string quality, int hud,
        int everyMs, Action<int> progress, CancellationToken cancel)
    {
        var reads = new List<TrackRead>();
        // Invariant culture keeps the interval free of locale grouping marks.
        await RunAsync([.. RuleArgs("--track", path, rule, quality, hud), "--every", everyMs.ToString(CultureInfo.InvariantCulture)], e =>
        {
            if (e is TrackRead r) reads.Add(r);
            if (e is TrackProgress p) progress(p.Percent);
        }, cancel);
        return reads;
    }

    /// <summary>The moments the engine finds in a clip, each with the rules that saw it.</summary>
    /// <param name="draftIni">A detection file to read with instead of the saved ones.</param>
    public static async Task<IReadOnlyList<ClipEvent>> ScanAsync(string path, string game, string quality,
        Action<int> progress, CancellationToken cancel, string? draftIni = null, int? hud = null)
    {
        var found = new List<ClipEvent>();
        List<string> args = ["--scan", path, "--game", game, "--quality", quality];
        if (draftIni != null) args.AddRange(["--rules", draftIni]);
        if (hud != null) args.AddRange(["--hud", hud.Value.ToString(CultureInfo.InvariantCulture)]);
        await RunAsync(args, e =>
        {
            switch (e)
            {
                case ScanFound f:
                    found.Add(new ClipEvent { Type = f.Type, Time = f.Seconds, Text = f.Text });
                    break;
                // A witness belongs to the most recent moment; any sent before the first moment
                // are dropped. FoundBy stays null for moments nobody witnessed.
                case ScanWitness w when found.Count > 0:
                    (found[^1].FoundBy ??= []).Add(w);
                    break;
                case ScanProgress p:
                    progress(p.Percent);
                    break;
            }
        }, cancel);
        return found;
    }

    /// <summary>Teaches the universal reader from the user's marks; the examples it took.</summary>
    public static async Task<IReadOnlyList<LearnExample>> LearnAsync(string path, string game, IEnumerable<ClipEvent> marks,
        string quality, Action<int> progress, CancellationToken cancel)
    {
        var learned = new List<LearnExample>();
        List<string> args = ["--learn", path, "--game", game, "--quality", quality];
        foreach (var mark in marks) args.AddRange(["--mark", $"{mark.Type}@{Number(mark.Time)}"]);
        await RunAsync(args, e =>
        {
            if (e is LearnExample x) learned.Add(x);
            if (e is LearnProgress p) progress(p.Percent);
        }, cancel);
        return learned;
    }

    /// <summary>The sound at <paramref name="seconds"/>, saved as a WAV to <paramref name="dest"/>.</summary>
    public static async Task<string> CutSoundAsync(string path, double seconds, string dest)
    {
        // The engine writes to dest, so its folder must exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        string? saved = null;
        await RunAsync(["--sound", path, dest, "--at", Number(seconds)], e => { if (e is SoundSaved s) saved = s.Path; });
        return saved ?? throw new StudioFailedException("the engine saved no sound");
    }

    /// <summary>Where a picture or sound named in a rule is: the data folder, its packs and sounds, or beside the app.</summary>
    public static string? FindFile(string name) =>
        new[] { AppPaths.DataDir, Path.Combine(AppPaths.DataDir, "sounds"), AppContext.BaseDirectory }
            .Select(folder => Path.Combine(folder, name.Replace('\\', '/')))
            .FirstOrDefault(File.Exists);

    // The rule goes to the engine as a detection file holding just that rule.
    private static List<string> RuleArgs(string mode, string path, StudioRule rule, string quality, int hud)
    {
        // Rewritten on every call, so the file always holds only the rule just passed in.
        Directory.CreateDirectory(Work);
        var ini = Path.Combine(Work, "rule.ini");
        File.WriteAllText(ini, DetectionIni.RulesText([rule]));
        return [mode, path, "--rules", ini, "--section", rule.Section, "--quality", quality,
            "--hud", hud.ToString(CultureInfo.InvariantCulture)];
    }

    private static async Task RunAsync(IReadOnlyList<string> args, Action<EngineEvent> onEvent, CancellationToken cancel = default)
    {
        // Checked before every run, so a missing engine gives this message instead of a launch
        // failure.
        if (!Available) throw new StudioFailedException("the engine (renrolor.exe) isn't installed");
        var (exit, error) = await EngineCommand.RunAsync(args, onEvent, cancel);
        // The engine's own error text is preferred over the bare exit code.
        if (exit != 0) throw new StudioFailedException(error ?? $"the engine stopped with code {exit}");
    }

    /// <summary>
    /// At most three decimals and always a '.' whatever the locale: 2.5 gives "2.5", 1.23456 gives
    /// "1.235", 3 gives "3".
    /// </summary>
    internal static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
