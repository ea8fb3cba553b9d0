// Stand-in for the RenroLor capture engine, renrolor.exe: a Windows program that isn't here
// It speaks the engine's console lines from what it is given:
// its start lines from renrolor.cfg; a game detected while a process runs under one of a supported
// game's executables (from detection.ini), and closed when it ends; the words on its standard input;
// clips written with ffmpeg, each with its JSON sidecar. What happens inside a game (moments, scoreboards,
// journal notes) comes line by line from the text file that RENROLOR_ENGINE_SCRIPT names:
// "<seconds to wait> <console message>", or "<seconds> !<stdin word>" for a key press.
// Run with arguments, it does one job (share copy, trim, frame, sound, audio, montage) with ffmpeg,
// and gives a plain answer to the jobs ffmpeg can't do (read, track, scan, learn: nothing found).
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
return args.Length > 0 ? OneShot.Run(args) : new LiveEngine().Run();

/// <summary>Console lines in the engine's own format.</summary>
internal static class Say
{
    private static readonly object Lock = new();

    public static void Info(string message) => Line("INFO", message);
    public static void Warn(string message) => Line("WARN", message);
    public static void Error(string message) => Line("ERROR", message);

    private static void Line(string level, string message)
    {
        lock (Lock) Console.Out.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} {message}");
    }

    public static string Mb(string file) => (new FileInfo(file).Length / 1048576.0).ToString("0.0");
}

/// <summary>The engine's files: renrolor.cfg and detection.ini, where the app keeps them too.</summary>
internal static class Files
{
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RenroLor");

    public static Dictionary<string, string> Config()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var file = Path.Combine(DataDir, "renrolor.cfg");
        if (!File.Exists(file)) return values;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Split('#')[0];
            var eq = line.IndexOf('=');
            if (eq > 0) values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return values;
    }

    /// <summary>Supported games and their executables: the shipped file beside the app, then the user's.</summary>
    public static Dictionary<string, string[]> Games()
    {
        var games = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in new[] { Path.Combine(AppContext.BaseDirectory, "..", "detection.ini"), Path.Combine(DataDir, "detection.ini") })
        {
            if (!File.Exists(file)) continue;
            string? name = null, exe = null;
            foreach (var raw in File.ReadAllLines(file).Append("["))
            {
                var line = raw.Trim();
                if (line.StartsWith('['))
                {
                    if (name != null && exe != null)
                        games[name] = exe.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    name = exe = null;
                }
                else if (line.StartsWith("name", StringComparison.Ordinal) && line.IndexOf('=') is > 0 and var n) name = line[(n + 1)..].Trim();
                else if (line.StartsWith("exe", StringComparison.Ordinal) && line.IndexOf('=') is > 0 and var e) exe = line[(e + 1)..].Trim();
            }
        }
        return games;
    }

    public static string ClipsFolder(Dictionary<string, string> config) =>
        config.TryGetValue("output_dir", out var dir) && dir.Length > 0 ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "RenroLor");
}

/// <summary>Runs ffmpeg; the exit code and what it said went wrong.</summary>
internal static class Ffmpeg
{
    public static (int Exit, string Error) Run(params string[] args)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { "-y", "-loglevel", "error" }.Concat(args)) start.ArgumentList.Add(a);
        try
        {
            using var process = Process.Start(start)!;
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, error.Trim().Split('\n').LastOrDefault() ?? "");
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return (-1, "ffmpeg isn't installed: " + e.Message);
        }
    }

    /// <summary>A test picture with a tone, <paramref name="seconds"/> long: what the stand-in "recorded".</summary>
    public static bool Record(string output, double seconds, int height)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var t = Math.Max(1, seconds).ToString("0.###");
        var size = $"{height * 16 / 9 / 2 * 2}x{height}";
        return Run("-f", "lavfi", "-i", $"testsrc2=size={size}:rate=30", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000",
            "-t", t, "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", output).Exit == 0;
    }

    public static double Duration(string file)
    {
        var start = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", file }) start.ArgumentList.Add(a);
        try
        {
            using var process = Process.Start(start)!;
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return 0;
        }
    }
}

/// <summary>The engine running beside the app: games, recording, clips and the stdin words.</summary>
internal sealed partial class LiveEngine
{
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _config = Files.Config();
    private readonly Dictionary<string, string[]> _games = Files.Games();
    private readonly ManualResetEventSlim _quit = new();
    private string? _game;
    private DateTime _sessionStart;
    private string? _timeline;
    private int _match = 1;
    private bool _matchEnded;
    private readonly List<(double Seconds, int Match, string Type, string Text)> _moments = [];
    private DateTime? _longSince;

    private string ClipsFolder => Files.ClipsFolder(_config);
    private int ClipSeconds => Int("clip_seconds", 30);
    private int Height => Math.Clamp(Int("resolution", 360), 144, 360);
    private int Int(string key, int fallback) => _config.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : fallback;
    private string Text(string key, string fallback) => _config.TryGetValue(key, out var v) && v.Length > 0 ? v : fallback;
    private bool RecordsDesktop => Text("record_without_game", "false") is "true" or "yes" or "on" or "1";
    private string? Recording => _game ?? (RecordsDesktop ? "Desktop" : null);

    public int Run()
    {
        Say.Info("RenroLor standin starting");
        Say.Info("Clips go to: " + ClipsFolder);
        Say.Info($"Press {Text("save_hotkey", "F8")} to save the last {ClipSeconds} seconds");
        Say.Info($"Press {Text("record_hotkey", "F9")} to start or stop a long recording");
        Say.Info("Waiting for a supported game: " + string.Join(", ", _games.Keys));
        if (RecordsDesktop) Say.Info($"Recording Desktop: {Height * 16 / 9}x{Height} at 30 fps, h264 8 Mbps on ffmpeg");

        new Thread(ReadCommands) { IsBackground = true }.Start();
        while (!_quit.Wait(TimeSpan.FromSeconds(1))) WatchGames();
        return 0;
    }

    private void ReadCommands()
    {
        while (Console.In.ReadLine() is { } line) Command(line.Trim());
        _quit.Set();
    }

    private void Command(string line)
    {
        var word = line.Split(' ')[0];
        switch (word)
        {
            case "save": SaveClip(); break;
            case "long-recording": ToggleLong(); break;
            // Only this line is printed: _config is filled once when LiveEngine is built, so
            // changes to renrolor.cfg don't reach this stub.
            case "reload-audio": Say.Info("Audio levels read again from renrolor.cfg"); break;
            case "reload-clip-keys": Say.Info("Clip keys read again from renrolor.cfg"); break;
            case "squad-save": SquadSave(line.Split(' ', 5)); break;
            case "squad-presence": break;
            case "quit": _quit.Set(); break;
            case "": break;
            default: Say.Warn("Unknown command: " + line); break;
        }
    }

    private void WatchGames()
    {
        var running = Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch (InvalidOperationException) { return ""; } })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool Runs(string exe) => running.Contains(exe) || running.Contains(Path.GetFileNameWithoutExtension(exe));
        var found = _games.FirstOrDefault(g => g.Value.Any(Runs)).Key;
        if (found == _game) return;
        if (_game != null) CloseGame();
        if (found != null) StartGame(found);
    }

    private void StartGame(string game)
    {
        lock (_lock)
        {
            _game = game;
            _sessionStart = DateTime.Now;
            _match = 1;
            _matchEnded = false;
            _moments.Clear();
            var folder = Path.Combine(Files.DataDir, "timeline");
            Directory.CreateDirectory(folder);
            _timeline = Path.Combine(folder, $"{_sessionStart:yyyy-MM-dd_HH-mm-ss}_{Safe(game)}.jsonl");
            Append(new JsonObject { ["session"] = _sessionStart.ToString("yyyy-MM-dd'T'HH:mm:ss"), ["game"] = game });
        }
        Say.Info(game + " detected");
        Say.Info($"Recording {game}: {Height * 16 / 9}x{Height} at 30 fps, h264 8 Mbps on ffmpeg");
        if (Environment.GetEnvironmentVariable("RENROLOR_ENGINE_SCRIPT") is { Length: > 0 } script && File.Exists(script))
            new Thread(() => Play(script, game)) { IsBackground = true }.Start();
    }

    private void CloseGame()
    {
        var game = _game!;
        if (_longSince != null) ToggleLong();
        lock (_lock) _game = null;
        Say.Info("Stopped recording " + game);
        Say.Info(game + " closed");
    }

    // A game session's events, as the script file tells them.
    private void Play(string script, string game)
    {
        foreach (var raw in File.ReadAllLines(script))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var space = line.IndexOf(' ');
            if (space < 0 || !double.TryParse(line[..space], NumberStyles.Float, CultureInfo.InvariantCulture, out var wait)) continue;
            Thread.Sleep(TimeSpan.FromSeconds(wait));
            if (_game != game) return;
            var message = line[(space + 1)..].Trim();
            if (message.StartsWith('!')) Command(message[1..]);
            else Happened(message);
        }
    }

    private void Happened(string message)
    {
        double at;
        lock (_lock) at = Math.Round((DateTime.Now - _sessionStart).TotalSeconds, 2);
        Say.Info(message);
        if (DetectedRegex().Match(message) is { Success: true } detected)
        {
            var type = detected.Groups[1].Value;
            lock (_lock)
            {
                if (_matchEnded && type != "match_end") { _match++; _matchEnded = false; }
                _moments.Add((at, _match, type, detected.Groups[3].Value));
                Append(new JsonObject { ["t"] = at, ["match"] = _match, ["type"] = type, ["text"] = detected.Groups[3].Value });
                if (type == "match_end") _matchEnded = true;
            }
            Say.Info($"Moment {type} at {DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        }
        else if (JournalRegex().Match(message) is { Success: true } journal)
        {
            lock (_lock) Append(new JsonObject { ["t"] = at, ["match"] = _match, ["note"] = journal.Groups[1].Value, ["value"] = journal.Groups[3].Value, ["amount"] = 0, ["xp"] = 0, ["text"] = "" });
        }
        else if (ScoreboardRegex().Match(message) is { Success: true } board)
        {
            var stats = new JsonObject();
            foreach (Match pair in PairRegex().Matches(board.Groups[2].Value)) stats[pair.Groups[1].Value] = int.Parse(pair.Groups[2].Value);
            lock (_lock) Append(new JsonObject { ["t"] = at, ["match"] = _match, ["stats"] = stats, ["source"] = "scoreboard" });
        }
    }

    private void SaveClip()
    {
        var label = Recording;
        if (label == null)
        {
            Say.Warn("Nothing is being recorded, so there's nothing to save");
            return;
        }
        var seconds = ClipSeconds;
        var path = ClipPath(label, "");
        if (!Ffmpeg.Record(path, seconds, Height))
        {
            Say.Error("The clip couldn't be written");
            return;
        }
        WriteSidecar(path, label, seconds, "hotkey", null);
        Say.Info($"Saved {seconds}s clip ({Say.Mb(path)} MB) to {path}");
    }

    private void ToggleLong()
    {
        var label = Recording;
        if (_longSince is not { } since)
        {
            if (label == null)
            {
                Say.Warn("Nothing is being recorded, so a long recording can't start");
                return;
            }
            _longSince = DateTime.Now;
            Say.Info($"Long recording started in {label}; press {Text("record_hotkey", "F9")} again to stop it");
            return;
        }
        _longSince = null;
        var seconds = Math.Max(1, (int)(DateTime.Now - since).TotalSeconds);
        Say.Info($"Long recording stopped after {seconds}s");
        var path = ClipPath(label ?? "Desktop", "_long");
        if (!Ffmpeg.Record(path, seconds, Height)) return;
        WriteSidecar(path, label ?? "Desktop", seconds, "long", null);
        Say.Info($"Saved {seconds}s long recording ({Say.Mb(path)} MB) to {path}");
    }

    // "squad-save <moment> <startMs> <endMs> <game>": this member's view of a squadmate's moment.
    private void SquadSave(string[] parts)
    {
        if (parts.Length < 5) return;
        var (moment, game) = (parts[1], parts[4]);
        if (!string.Equals(_game, game, StringComparison.OrdinalIgnoreCase))
        {
            Say.Info($"Squad moment {moment} skipped: not playing {game}");
            return;
        }
        var seconds = Math.Max(1, (long.Parse(parts[3]) - long.Parse(parts[2])) / 1000.0);
        var path = ClipPath(game, "_squad");
        if (!Ffmpeg.Record(path, seconds, Height))
        {
            Say.Info($"Squad moment {moment} skipped: the view couldn't be written");
            return;
        }
        WriteSidecar(path, game, seconds, "squad", moment, long.Parse(parts[2]));
        Say.Info($"Squad view {moment} saved to {path}");
    }

    private string ClipPath(string game, string suffix) =>
        Path.Combine(ClipsFolder, Safe(game), $"{Safe(game)}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}{suffix}.mp4");

    // The sidecar goes first: the app reads it when the Saved line comes.
    private void WriteSidecar(string clip, string game, double seconds, string trigger, string? squadMoment, long? startMs = null)
    {
        var events = new JsonArray();
        var sessionSeconds = -1.0;
        var match = 0;
        lock (_lock)
        {
            if (_game == game)
            {
                var end = (DateTime.Now - _sessionStart).TotalSeconds;
                sessionSeconds = Math.Max(0, end - seconds);
                foreach (var m in _moments.Where(m => m.Seconds >= sessionSeconds))
                {
                    events.Add(new JsonObject { ["type"] = m.Type, ["time"] = Math.Round(m.Seconds - sessionSeconds, 2), ["text"] = m.Text });
                    match = m.Match;
                }
            }
        }
        var meta = new JsonObject
        {
            ["version"] = 1,
            ["game"] = game,
            ["seconds"] = seconds,
            ["trigger"] = trigger,
            ["title"] = "",
            ["events"] = events,
            ["match"] = match,
            ["utc_start"] = startMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)(seconds * 1000),
            ["session"] = sessionSeconds >= 0 ? _sessionStart.ToString("yyyy-MM-dd'T'HH:mm:ss") : "",
            ["session_seconds"] = Math.Round(sessionSeconds, 2),
            ["favorite"] = false,
        };
        if (squadMoment != null) meta["squad_moment"] = squadMoment;
        File.WriteAllText(Path.ChangeExtension(clip, ".json"), meta.ToJsonString());
    }

    private void Append(JsonObject line) => File.AppendAllText(_timeline!, line.ToJsonString() + "\n");

    private static string Safe(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));

    [GeneratedRegex(@"^Detected (\S+) in (.+?): ?(.*)$")]
    private static partial Regex DetectedRegex();

    [GeneratedRegex(@"^Journal ([a-z0-9_-]+) in (.+?): ?(.*)$")]
    private static partial Regex JournalRegex();

    [GeneratedRegex(@"^Scoreboard in (.+?): (.*)$")]
    private static partial Regex ScoreboardRegex();

    [GeneratedRegex(@"([a-z0-9_]+) (-?\d+)")]
    private static partial Regex PairRegex();
}

/// <summary>One job, from the command line.</summary>
internal static class OneShot
{
    public static int Run(string[] args)
    {
        string Opt(string name, string fallback = "") =>
            Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        double Num(string name, double fallback = 0) => double.TryParse(Opt(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
        string Arg(int n) => args.Length > n ? args[n] : "";

        switch (args[0])
        {
            case "--share":
            {
                var (src, output) = (Arg(1), Arg(2));
                var seconds = Math.Max(1, Ffmpeg.Duration(src));
                var kbps = Math.Max(200, (int)(Num("--limit-mb", 10) * 8192 * 0.85 / seconds) - 96);
                var height = (int)Num("--height", 0);
                Say.Info("Export progress 0%");
                var (exit, error) = Ffmpeg.Run("-i", src, "-vf", height > 0 ? $"scale=-2:'min({height},ih)'" : "null", "-c:v", "libx264",
                    "-preset", "ultrafast", "-b:v", kbps + "k", "-c:a", "aac", "-b:a", "96k", output);
                return Done(exit, error, "Share copy failed: ", () =>
                {
                    Say.Info("Export progress 100%");
                    Say.Info($"Exported {Say.Mb(output)} MB to {output}");
                });
            }
            case "--trim":
            {
                var (src, output, from, to) = (Arg(1), Arg(2), Num("--from"), Num("--to"));
                var (exit, error) = Ffmpeg.Run("-ss", from.ToString("0.###"), "-to", to.ToString("0.###"), "-i", src, "-c", "copy", output);
                return Done(exit, error, "Trim failed: ", () => Say.Info($"Trimmed {to - from:0.##}s from {from:0.##}s to {output}"));
            }
            case "--frame":
            {
                var (src, output, at, width) = (Arg(1), Arg(2), Num("--at"), (int)Num("--width", 0));
                var (exit, error) = Ffmpeg.Run("-ss", at.ToString("0.###"), "-i", src, "-frames:v", "1",
                    "-vf", width > 0 ? $"scale={width}:-2" : "null", output);
                return Done(exit, error, "Frame failed: ", () =>
                {
                    Say.Info($"Video length: {Ffmpeg.Duration(src):0.###}");
                    var (w, h) = PngSize(output);
                    Say.Info($"Frame {w}x{h} saved to {output}");
                });
            }
            case "--sound":
            {
                var (src, output, at) = (Arg(1), Arg(2), Num("--at"));
                var (exit, error) = Ffmpeg.Run("-ss", Math.Max(0, at - 1).ToString("0.###"), "-t", "2", "-i", src, "-vn", output);
                return Done(exit, error, "Sound failed: ", () => Say.Info("Sound saved to " + output));
            }
            case "--audio":
            {
                var (src, output) = (Arg(1), Arg(2));
                var (exit, error) = Ffmpeg.Run("-ss", Num("--from").ToString("0.###"), "-to", Num("--to").ToString("0.###"), "-i", src,
                    "-map", $"0:a:{(int)Num("--track")}?", "-ac", "1", "-ar", "16000", output);
                return Done(exit, error, "Audio failed: ", () => { });
            }
            case "--montage":
                return Montage(args, Arg(1), Opt("--height", "1080"));
            // Fixed answers: these jobs aren't done in this stub, so each one exits with 0 and
            // reports nothing found, whatever its arguments.
            case "--read":
                Say.Info("Read: ");
                Say.Info("Matches: 0");
                return 0;
            case "--track":
                Say.Info("Track progress 100%");
                Say.Info("Track done: 0 reads");
                return 0;
            case "--scan":
                Say.Info("Scan progress 100%");
                Say.Info("Scan done: 0 moments");
                return 0;
            case "--learn":
                Say.Info("Learn progress 100%");
                Say.Info("Learn done: 0 new examples");
                return 0;
            default:
                Say.Error("Unknown job: " + args[0]);
                return 2;
        }
    }

    private static int Done(int exit, string error, string prefix, Action success)
    {
        if (exit != 0)
        {
            Say.Error(prefix + (error.Length > 0 ? error : $"ffmpeg stopped with code {exit}"));
            return 1;
        }
        success();
        return 0;
    }

    // "--montage <out> --part "<src>|<from>|<to>"… --height <h>": the parts one after another.
    private static int Montage(string[] args, string output, string height)
    {
        var parts = args.Select((a, i) => (a, i)).Where(p => p.a == "--part" && p.i + 1 < args.Length)
            .Select(p => args[p.i + 1].Split('|')).Where(p => p.Length == 3).ToList();
        if (parts.Count == 0)
        {
            Say.Error("Highlight failed: no parts");
            return 1;
        }
        var h = int.TryParse(height, out var n) ? n : 1080;
        var list = new List<string>();
        var filter = new StringBuilder();
        for (var i = 0; i < parts.Count; i++)
        {
            list.AddRange(["-ss", parts[i][1], "-to", parts[i][2], "-i", parts[i][0]]);
            filter.Append($"[{i}:v]scale=-2:{h},setsar=1,fps=30[v{i}];[{i}:a]aresample=48000[a{i}];");
        }
        for (var i = 0; i < parts.Count; i++) filter.Append($"[v{i}][a{i}]");
        filter.Append($"concat=n={parts.Count}:v=1:a=1[v][a]");
        Say.Info("Montage progress 0%");
        var temp = output + ".part"; // the app deletes it when the export is cancelled
        var (exit, error) = Ffmpeg.Run([.. list, "-filter_complex", filter.ToString(), "-map", "[v]", "-map", "[a]",
            "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", "-f", "mp4", temp]);
        if (exit != 0)
        {
            Say.Error("Highlight failed: " + error);
            return 1;
        }
        File.Move(temp, output, overwrite: true);
        Say.Info("Montage progress 100%");
        Say.Info($"Highlight saved ({Say.Mb(output)} MB) to {output}");
        return 0;
    }

    private static (int Width, int Height) PngSize(string png)
    {
        var header = new byte[24];
        using (var file = File.OpenRead(png)) file.ReadExactly(header);
        return ((header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19],
                (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23]);
    }
}
