using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenroLor.Desktop.Services;

/// Sharing a detection setup as a single file: the game's rules plus the small pictures and sounds
/// those rules point at, plus any corrections you made (as lines the universal HUD reader can
/// learn from), in a zip with one readable manifest. Installing one puts the pictures where the
/// rules can find them and merges the corrections in instead of replacing yours.
internal static partial class DetectionPacks
{
    public const string Extension = ".cepack";
    public const int FormatVersion = 1;
    public const string FolderName = "packs";

    // These only stop a hostile archive from expanding into something enormous.
    private const long MaxFileBytes = 16L * 1024 * 1024;
    /// <summary>
    /// 64 MB across all entries. The 16 MB cap above applies per file.
    /// </summary>
    private const long MaxTotalBytes = 64L * 1024 * 1024;
    private const int MaxEntries = 256;

    private static readonly string[] FileExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".wav"];

    // A game id becomes a folder name, so it can only be made of these.
    [GeneratedRegex("^[a-z0-9_-]{1,64}$")]
    private static partial Regex IdPattern();

    /// True when the path is a detection pack rather than a clip, so loading either kind can hand
    /// the other off to the right thing.
    public static bool IsPackFile(string path) =>
        path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// The detection text for one game, ready to share: your own sections if you edited the game,
    /// otherwise the shipped ones with your defaults for it in front. `findFile` resolves a file
    /// name from a picture or sound line to where it is, or returns null; a file it can't find is
    /// left out with a warning. Learned lines for the game are read from `learnedFile` when given.
    public static DetectionPack Build(string gameId, string gameName, IReadOnlyList<string> executables,
                                      DetectionIni user, DetectionIni shipped, string? learnedFile,
                                      Func<string, string?> findFile, string author = "", string description = "")
    {
        var warnings = new List<string>();
        // The user's sections win whenever the user's file has any for this game.
        var ini = user.EditedGames.Contains(gameId) ? user : shipped;
        var text = ini.GameSectionsText(gameId, forUserGame: false);
        if (!ReferenceEquals(ini, user))
        {
            // forUserGame: true takes only the bare [game] section, which holds the name and
            // executables.
            var defaults = user.GameSectionsText(gameId, forUserGame: true);
            if (defaults.Length > 0) text = defaults + "\n" + text;
        }
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var rules = RewriteFiles(text, name =>
        {
            var path = findFile(name);
            // File.Exists(null) is false, so a name findFile can't resolve takes this branch too.
            if (!File.Exists(path))
            {
                warnings.Add($"{name} wasn't found, so it isn't in the pack");
                return null;
            }
            var bytes = File.ReadAllBytes(path);
            // Same name and same bytes reuse the entry. Same name with other bytes gets a suffix,
            // e.g. hit_2.png.
            var key = UniqueName(files, Path.GetFileName(path), bytes);
            files[key] = bytes;
            return key;
        });

        var learned = new List<string>();
        if (learnedFile is not null && File.Exists(learnedFile))
            foreach (var line in File.ReadAllLines(learnedFile))
                if (ParseExample(line) is { } example && example.Game == gameId) learned.Add(line.TrimEnd('\r'));

        var manifest = new PackManifest
        {
            Id = gameId,
            Name = gameName,
            Executables = executables.ToList(),
            Author = author.Trim(),
            Description = description.Trim(),
            Created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            AppVersion = UpdateFeed.CurrentVersion.ToString(3)
        };
        return new DetectionPack(manifest, rules, files, learned, warnings);
    }

    public static void Write(DetectionPack pack, string path)
    {
        // Made beside the destination and renamed into place, so a failure part way through
        // can't leave a truncated archive where a whole one was.
        var temp = path + ".tmp";
        using (var file = File.Create(temp))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            WriteEntry(zip, "pack.json", JsonSerializer.SerializeToUtf8Bytes(pack.Manifest, Json));
            WriteEntry(zip, "detection.ini", Encoding.UTF8.GetBytes(Header(pack.Manifest)
                                                                    + pack.Rules.Trim('\n') + "\n"));
            if (pack.Examples.Count > 0)
                WriteEntry(zip, "hud_learned.txt", Encoding.UTF8.GetBytes(string.Join("\n", pack.Examples) + "\n"));
            foreach (var (name, bytes) in pack.Files)
                WriteEntry(zip, "files/" + name, bytes);
        }
        File.Move(temp, path, overwrite: true);
    }

    private static string Header(PackManifest m) =>
        $"# Detection pack for {m.Name}{(m.Author.Length > 0 ? " by " + m.Author : "")}, made with RenroLor.\n";

    private static void WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }

    /// The manifest and everything the rules use, read out with the limits a downloaded file
    /// needs. Nothing is written anywhere yet, so a bad archive costs nothing but the read.
    public static DetectionPack Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Read(stream);
        }
        catch (InvalidDataException)
        {
            // ZipArchive throws InvalidDataException for a stream that isn't a zip. The Stream
            // overload lets it through unchanged.
            throw new PackException("it isn't a detection pack (not a zip file)");
        }
    }

    public static DetectionPack Read(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        // Checked before any entry is opened.
        if (zip.Entries.Count > MaxEntries)
            throw new PackException("it has too many files in it");

        long total = 0;
        byte[]? manifestBytes = null;
        byte[]? rulesBytes = null;
        byte[]? learnedBytes = null;
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();

        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (name.EndsWith('/')) continue;
            // This is the size the archive declares. ReadAll also counts the bytes actually read
            // against the same cap, so the declared length isn't the only guard.
            if (entry.Length > MaxFileBytes) throw new PackException($"{name} is too big");
            total += entry.Length;
            if (total > MaxTotalBytes) throw new PackException("it's too big");

            switch (name)
            {
                case "pack.json": manifestBytes = ReadAll(entry); break;
                case "detection.ini": rulesBytes = ReadAll(entry); break;
                case "hud_learned.txt": learnedBytes = ReadAll(entry); break;
                default:
                    // Only a bare, safe name directly under files/ is kept. "files/sub/a.png"
                    // fails IsSafeFileName.
                    if (name.StartsWith("files/", StringComparison.Ordinal)
                        && name[6..] is { } file && IsSafeFileName(file))
                        files[file] = ReadAll(entry);
                    else
                        warnings.Add($"{name} was left out: a pack can only carry pictures and sounds");
                    break;
            }
        }
        // hud_learned.txt is optional; these two are not.
        if (manifestBytes is null || rulesBytes is null) throw new PackException("it's missing pack.json or detection.ini");

        PackManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PackManifest>(manifestBytes)
                       ?? throw new PackException("pack.json is empty");
        }
        catch (JsonException)
        {
            throw new PackException("pack.json can't be read");
        }
        // Older and equal formats are accepted. Only a newer one is refused.
        if (manifest.Format > FormatVersion)
            throw new PackException("it was made by a newer RenroLor; update to install it");

        // Normalised before the check, so " Apex" passes as "apex".
        manifest.Id = manifest.Id.Trim().ToLowerInvariant();
        if (!IdPattern().IsMatch(manifest.Id))
            throw new PackException("its game id isn't valid");
        if (string.IsNullOrWhiteSpace(manifest.Name)) manifest.Name = manifest.Id;
        manifest.Name = manifest.Name.Trim();

        var rules = OnlyGame(Encoding.UTF8.GetString(rulesBytes), manifest.Id, warnings);
        rules = RewriteFiles(rules, name =>
        {
            // Only the leaf counts, so "icons/kill.png" looks for "kill.png".
            var leaf = Path.GetFileName(name.Replace('\\', '/'));
            if (files.ContainsKey(leaf) && IsSafeFileName(leaf)) return leaf;
            warnings.Add($"{name} isn't in the pack, so the rule that uses it was left without it");
            return null;
        });
        // Counted after filtering and rewriting, so a pack whose sections were all left out is
        // refused.
        if (CountRuleSections(rules) == 0)
            throw new PackException("it has no rules for its game");

        var examples = new List<string>();
        if (learnedBytes is not null)
            foreach (var line in Encoding.UTF8.GetString(learnedBytes).Split('\n'))
                if (ParseExample(line) is { } example)
                    examples.Add($"{manifest.Id}\t{example.Label}\t{example.Zone}\t{example.Text}");

        // Kept entries are the ones something actually points at; the rest are files someone
        // packed that no rule mentions.
        var used = UsedFiles(rules);
        // ToList first, so the dictionary isn't changed while its keys are being enumerated.
        foreach (var name in files.Keys.Where(n => !used.Contains(n)).ToList()) files.Remove(name);

        return new DetectionPack(manifest, rules, files, examples, warnings);
    }

    /// Writes a pack into the data folder, merges its corrections in, and adds the rules to the
    /// set. Returns whether it replaced a game already there; the old file is kept as
    /// detection.before-pack.ini so a pack can be backed out of by moving it back.
    public static bool Install(DetectionPack pack, DetectionIni user, string dataDir)
    {
        var id = pack.Manifest.Id;
        // Worked out before ReplaceGameText removes the game's sections.
        var replaced = user.EditedGames.Contains(id);

        var folder = Path.Combine(dataDir, FolderName, id);
        Directory.CreateDirectory(folder);
        foreach (var (name, bytes) in pack.Files) File.WriteAllBytes(Path.Combine(folder, name), bytes);

        // References become packs/<id>/<name>, relative to the data folder.
        var rules = RewriteFiles(pack.Rules, name => $"{FolderName}/{id}/{name}");
        var credit = $"From the detection pack for {pack.Manifest.Name}"
                     + (pack.Manifest.Author.Length > 0 ? " by " + pack.Manifest.Author : "") + ".";
        var ini = Path.Combine(dataDir, "detection.ini");
        // Overwritten on each install, so it holds only the state from before the latest pack.
        if (File.Exists(ini)) File.Copy(ini, Path.Combine(dataDir, "detection.before-pack.ini"), overwrite: true);
        user.ReplaceGameText(id, pack.Manifest.Name, rules, credit);
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(ini, user.ToString());

        if (pack.Examples.Count > 0)
            AppendExamples(Path.Combine(dataDir, "hud_learned.txt"), pack.Examples);
        return replaced;
    }

    /// Adds corrections to the corpus the universal reader learns from, skipping any that are
    /// already there. Returns how many were new.
    internal static int AppendExamples(string file, IEnumerable<string> lines)
    {
        var known = File.Exists(file)
            ? File.ReadAllLines(file).Select(l => l.TrimEnd('\r')).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // known.Add returns false for a line already seen, so duplicates within lines are dropped
        // too. ToList runs the filter exactly once.
        var added = lines.Where(known.Add).ToList();
        if (added.Count == 0) return 0;
        var sb = new StringBuilder();
        // The header goes in only when the file is new.
        if (!File.Exists(file))
        {
            sb.Append("# What RenroLor's universal HUD reader has learned from your corrections in Check detection.\n");
            sb.Append("# One line per example: game (* for any), what it means, the part of the screen, and the text,\n");
            sb.Append("# separated by tabs, with {P} for your in-game name. Delete a line to forget it.\n");
        }
        foreach (var line in added) sb.Append(line).Append('\n');
        File.AppendAllText(file, sb.ToString());
        return added.Count;
    }

    /// Forgets every learned example that belongs to one game, and returns how many there were.
    internal static int ForgetExamples(string file, string gameId)
    {
        if (!File.Exists(file)) return 0;
        var lines = File.ReadAllLines(file);
        // Comments and unreadable lines parse to null, so they never match a game id and are
        // always kept.
        var kept = lines.Where(l => ParseExample(l)?.Game != gameId).ToList();
        if (kept.Count == lines.Length) return 0;
        File.WriteAllLines(file, kept);
        return lines.Length - kept.Count;
    }

    /// A learned example, read back out of a line the Check detection window wrote.
    internal sealed record Example(string Game, string Label, string Zone, string Text);

    internal static Example? ParseExample(string line)
    {
        line = line.TrimEnd('\r');
        if (line.Length == 0 || line.StartsWith('#') || line.Length > 400) return null;
        // The limit of 4 fields lets the text itself contain tabs.
        var fields = line.Split('\t', 4);
        if (fields.Length != 4) return null;
        var label = fields[1].Trim();
        var text = fields[3].Trim();
        // The label must match exactly, case included. Game and zone may be empty.
        if (!Labels.Contains(label) || text.Length == 0) return null;
        return new Example(fields[0].Trim(), label, fields[2].Trim(), text);
    }

    private static readonly string[] Labels =
        ["none", "menu", "kill", "assist", "death", "revive", "match_start", "match_end", "highlight"];

    /// A file name that can only be one of this app's pictures or sounds, with none of the
    /// directories or escapes a written path could be hiding.
    internal static bool IsSafeFileName(string name) =>
        name is [_, ..] and { Length: <= 120 }
        && name == Path.GetFileName(name)
        && !name.Contains("..") && !name.StartsWith('.')
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name.IndexOfAny(['/', '\\', ':']) < 0
        && FileExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());

    internal static List<string> SectionNames(string text) =>
        text.Replace("\r\n", "\n").Split('\n')
            .Select(StripComment).Select(l => l.Trim())
            .Where(l => l.StartsWith('[') && l.EndsWith(']'))
            .Select(l => l[1..^1].Trim().ToLowerInvariant())
            .ToList();

    /// The [id.<event>] sections: the rules, not the game's own [id] or its scoreboard.
    internal static int CountRuleSections(string text) =>
        SectionNames(text).Count(s => s.Contains('.') && !s.Contains(".scoreboard", StringComparison.Ordinal));

    /// The whole [id] and [id.<event>] sections of one game, and nothing else: a pack is for
    /// one game, so whatever else its file holds stays out.
    internal static string OnlyGame(string text, string id, List<string> warnings)
    {
        var lines = new List<string>();
        var inGame = false;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var check = StripComment(raw).Trim();
            if (check.StartsWith('[') && check.EndsWith(']'))
            {
                var section = check[1..^1].Trim().ToLowerInvariant();
                var parts = section.Split('.');
                // Kept: [id], [id.scoreboard] and [id.<known event>…]. [id.edited] is dropped
                // without a warning.
                inGame = section == id
                         || (parts.Length >= 2 && parts[0] == id
                                               && (parts[1] == "scoreboard" || EngineSettings.AllEvents.Contains(parts[1])));
                if (!inGame && section != id + ".edited")
                    warnings.Add($"[{section}] was left out: a pack can only change the game it's for");
                // A blank line goes before each kept header, and the leading one is trimmed on
                // return.
                if (inGame) lines.Add("");
            }
            if (inGame) lines.Add(raw.TrimEnd());
        }
        return string.Join("\n", lines).Trim('\n') + "\n";
    }

    internal static string RewriteFiles(string text, Func<string, string?> map)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        for (var i = 0; i < lines.Count; i++)
        {
            // Anything after '#' on an image or sound line is lost when that line is rewritten.
            // The key is written back lowercased.
            var body = StripComment(lines[i]);
            var equals = body.IndexOf('=');
            if (equals < 0) continue;
            var key = body[..equals].Trim().ToLowerInvariant();
            if (key is not ("image" or "sound")) continue;
            // Values are separated by '|', e.g. "image = a.png | b.png". A null from map drops
            // that one value.
            var files = body[(equals + 1)..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(map).OfType<string>().ToList();
            // The i-- keeps the loop from skipping the line that moves up into this index.
            if (files.Count == 0) lines.RemoveAt(i--);
            else lines[i] = key + " = " + string.Join(" | ", files);
        }
        return string.Join("\n", lines);
    }

    private static HashSet<string> UsedFiles(string rules)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // RewriteFiles is used here only for its callback. The rewritten text is discarded.
        RewriteFiles(rules, name => { used.Add(name); return name; });
        return used;
    }

    private static string UniqueName(Dictionary<string, byte[]> files, string name, byte[] bytes)
    {
        if (!files.TryGetValue(name, out var existing) || existing.AsSpan().SequenceEqual(bytes)) return name;
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem}_{n}{extension}";
            if (!files.ContainsKey(candidate)) return candidate;
        }
    }

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked before writing, so the stream never grows past the cap.
            if (memory.Length + read > MaxFileBytes)
                throw new PackException($"{entry.FullName} is too big");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    private static string StripComment(string line)
    {
        // A '#' anywhere starts a comment, and there is no escape for it.
        var hash = line.IndexOf('#');
        return hash < 0 ? line : line[..hash];
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}

/// A pack that was built or read: its manifest, its rules, the files they use, its learned
/// lines, and what was left out along the way.
internal sealed record DetectionPack(
    PackManifest Manifest, string Rules,
    IReadOnlyDictionary<string, byte[]> Files, IReadOnlyList<string> Examples,
    IReadOnlyList<string> Warnings)
{
    public int RuleCount => DetectionPacks.CountRuleSections(Rules);

    public string Summary
    {
        get
        {
            var parts = new List<string> { RuleCount == 1 ? "1 rule" : RuleCount + " rules" };
            if (Files.Count > 0) parts.Add(Files.Count == 1 ? "1 icon or sound" : Files.Count + " icons and sounds");
            if (Examples.Count > 0) parts.Add(Examples.Count == 1 ? "1 learned line" : Examples.Count + " learned lines");
            return string.Join(", ", parts);
        }
    }
}
