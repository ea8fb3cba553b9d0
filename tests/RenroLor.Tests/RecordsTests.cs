/*
 * Builds records, the journal and detection packs from the engine's timeline lines. Session
 * prepends a header line naming the game and start time, then parses the whole list. PlayerRecords
 * and Journal turn the parsed sessions into matches, records, game totals and runs. The pack test
 * builds a pack from INI text, writes it as a .cepack file, and installs it through the main view
 * model. A pack with no rules and one carrying an oversized entry are each refused with a toast,
 * and the user's detection file is left as it was.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>Records and the journal from the engine's timelines, and detection packs.</summary>
public class RecordsTests
{
    /// <summary>
    /// The header JSON comes first, and the given event lines follow it. Parse returns a nullable
    /// result, which the ! asserts is present for these inputs.
    /// </summary>
    private static Timeline Session(string game, params string[] lines) =>
        Timeline.Parse([$"{{\"session\":\"2026-12-10T18:00:00\",\"game\":\"{game}\"}}", .. lines])!;

    [Fact]
    public void A_session_builds_its_matches_records_and_game_totals()
    {
        // Match 1 has detected kills at 10, 14 and 30 s, a death at 20 s, a victory, and a
        // scoreboard saying 4 kills and 1 death. Match 2 has one kill and a defeat. The torn last
        // line must not stop the session from parsing.
        var overwatch = Session("Overwatch",
            """{"t":10,"match":1,"type":"kill","text":""}""", """{"t":14,"match":1,"type":"kill","text":""}""",
            """{"t":20,"match":1,"type":"death","text":""}""", """{"t":30,"match":1,"type":"kill","text":""}""",
            """{"t":60,"match":1,"type":"match_end","text":"VICTORY"}""",
            """{"t":61,"match":1,"stats":{"kills":4,"deaths":1,"assists":null},"source":"scoreboard"}""",
            """{"t":70,"match":2,"type":"kill","text":""}""", """{"t":80,"match":2,"type":"match_end","text":"DEFEAT"}""",
            "{ torn line");

        var book = PlayerRecords.Build([overwatch], []);
        Assert.Equal(2, book.Matches.Count);
        var first = book.Matches.Single(m => m.Won);
        // The scoreboard's 4 kills and 1 death win over the 3 detected kills. The kills at 10 and
        // 14 s before the death at 20 s give a best streak and a best burst of 2.
        Assert.Equal((4, 1, 2, 2), (first.Kills, first.Deaths, first.BestStreak, first.BestBurst));
        Assert.True(first.FromScoreboard);
        // Against the scoreboard's 4 kills, the 3 detected kills leave 1 missed.
        Assert.Equal(1, first.Check!.MissedKills);
        Assert.Equal(4, book.Find("kills")!.Value);
        // The asserted 400 matches 4 kills over 1 death scaled by 100, and the day record of 5
        // adds match 2's single kill to match 1's 4.
        Assert.Equal(400, book.Find("kd")!.Value);
        Assert.Equal(5, book.Find("day")!.Value);
        var totals = Assert.Single(book.Games);
        Assert.Equal((2, 1, 5), (totals.Matches, totals.Wins, totals.Kills));
        // The game totals count 2 matches, 1 win and 5 kills, with 3 caught kills carried from
        // match 1's check.
        Assert.Equal(3, totals.Check!.CaughtKills);
        Assert.Equal("2 matches", PlayerRecords.Plural(2, "match", "matches"));
    }

    [Fact]
    public void A_run_game_session_builds_its_journal_runs()
    {
        // A map note at 5 s comes before two deploys; the first ends in an extraction at 300 s,
        // the second in a death at 500 s.
        var arc = Session("ARC Raiders",
            """{"t":5,"match":1,"note":"map","value":"Dam","amount":0,"xp":0,"text":""}""",
            """{"t":10,"match":1,"note":"deploy","value":"","amount":0,"xp":0,"text":""}""",
            """{"t":300,"match":1,"note":"extracted","value":"","amount":0,"xp":0,"text":""}""",
            """{"t":400,"match":1,"note":"deploy","value":"","amount":0,"xp":0,"text":""}""",
            """{"t":500,"match":1,"note":"died","value":"","amount":0,"xp":0,"text":""}""");

        var game = Assert.Single(Journal.Build([arc]).Games);
        Assert.Equal("ARC Raiders", game.Game);
        Assert.Equal(2, game.Runs.Count);
        Assert.Equal(1, game.Extracted);
        // Each deploy opens a run, giving 2 runs of which 1 is extracted. The extracted run
        // carries the map named before it.
        Assert.Contains(game.Runs, r => r.Map == "Dam" && r.Outcome == RunOutcome.Extracted);
    }

    [AvaloniaFact]
    public void A_pack_for_a_new_game_installs_through_the_app_with_its_programs_and_is_refused_over_its_limits()
    {
        var home = TestSetup.FreshHome();
        // The pack's game comes with one kill rule that reads a region and matches the word
        // KILLED.
        var user = DetectionIni.Parse("[neon_arena]\nname = Neon Arena\nexe = NeonArena.exe\n\n[neon_arena.kill]\nregion = 0.1, 0.1, 0.2, 0.1\nwords = KILLED\n");
        var pack = DetectionPacks.Build("neon_arena", "Neon Arena", ["NeonArena.exe"], user, DetectionIni.Parse(""), null, _ => null, "Vex");
        Assert.Equal("1 rule", pack.Summary);
        var file = Path.Combine(home, "neon_arena.cepack");
        DetectionPacks.Write(pack, file);
        Directory.CreateDirectory(AppPaths.DataDir);
        // An existing rule for another game is written first, so that the install can be shown to
        // keep it rather than replace the file.
        File.WriteAllText(DetectionIni.UserFile, "[other.kill]\nwords = X\n");

        using var main = new MainViewModel(true);
        var install = main.ImportPackAsync(file);
        // Installing runs asynchronously, so the task is pumped on the UI thread for up to 20 s.
        TestSetup.Pump(() => install.IsCompleted, 20000);
        Assert.StartsWith("Installed the detection pack for Neon Arena by Vex: 1 rule", main.Toast);
        Assert.DoesNotContain(main.Activity, a => a.Text.Contains("left out"));
        var installed = DetectionIni.LoadUser();
        Assert.Equal(["NeonArena.exe"], installed.Games.Single(g => g.Id == "neon_arena").Executables);
        Assert.Equal("KILLED", Assert.Single(installed.RulesFor("neon_arena")).Words);
        // The new game gets its executable and its single rule, while the rule for the other game
        // is still there.
        Assert.Single(installed.RulesFor("other"));

        var empty = Path.Combine(home, "empty.cepack");
        // This pack names the game but has no rules, so installing it must be refused.
        DetectionPacks.Write(DetectionPacks.Build("neon_arena", "Neon Arena", ["NeonArena.exe"],
            DetectionIni.Parse("[neon_arena]\nname = Neon Arena\nexe = NeonArena.exe\n"), DetectionIni.Parse(""), null, _ => null, "Vex"), empty);
        install = main.ImportPackAsync(empty);
        TestSetup.Pump(() => install.IsCompleted, 20000);
        Assert.Equal("Couldn't install empty.cepack: it has no rules for its game", main.Toast);
        // The refused install leaves the earlier installed rule in place.
        Assert.Single(DetectionIni.LoadUser().RulesFor("neon_arena"));

        var big = Path.Combine(home, "big.cepack");
        File.Copy(file, big);
        // A 17 MiB zero-filled entry is added to a copy of the good pack to push it over the size
        // limit.
        using (var zip = ZipFile.Open(big, ZipArchiveMode.Update))
        using (var entry = zip.CreateEntry("files/huge.png").Open())
            entry.Write(new byte[17 * 1024 * 1024]);
        install = main.ImportPackAsync(big);
        TestSetup.Pump(() => install.IsCompleted, 20000);
        Assert.Equal("Couldn't install big.cepack: files/huge.png is too big", main.Toast);
    }
}
