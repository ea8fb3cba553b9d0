using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Squad;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>A squad on the stand-in service: a moment one member plays is saved and shared with the other.</summary>
public class SquadTests
{
    [AvaloniaFact]
    public void A_moment_in_a_game_is_shared_asked_for_and_a_removed_member_is_told()
    {
        var home = TestSetup.FreshHome();
        Directory.CreateDirectory(AppPaths.DataDir);
        // Short clips, 2 seconds before and 1 after the moment, written under this test's home.
        File.WriteAllText(AppPaths.EngineSettingsFile, $"clip_seconds = 2\nclip_before_seconds = 2\nclip_after_seconds = 1\noutput_dir = {home}/clips\n");
        var script = Path.Combine(home, "match.txt");
        // The engine is handed this script through RENROLOR_ENGINE_SCRIPT; it reports a kill in
        // Overwatch.
        File.WriteAllText(script, "2 Detected kill in Overwatch: Eliminated Reaper\n");
        Environment.SetEnvironmentVariable("RENROLOR_ENGINE_SCRIPT", script);
        var game = Path.Combine(home, "Overwatch.exe");
        // A copy of sleep named Overwatch.exe gives a running process with the game's name; "120"
        // keeps it alive 120 seconds.
        File.Copy("/bin/sleep", game);
        using var server = new TestServer();
        using var vex = new MainViewModel(true);
        using var pax = new MainViewModel(false);
        Process? playing = null;
        try
        {
            (vex.Squad.ServerAddress, vex.Squad.PlayerName) = (server.Url, "Vex");
            vex.Squad.CreateCommand.Execute(null);
            TestSetup.Pump(() => vex.Squad.IsConnected && vex.Squad.HasInvite);
            Assert.Equal("Vex's squad", vex.Squad.SquadName);

            (pax.Squad.ServerAddress, pax.Squad.PlayerName, pax.Squad.InviteInput) = (server.Url, "Pax", vex.Squad.InviteLink);
            pax.Squad.JoinCommand.Execute(null);
            // Waits for both sides: Pax connected and Vex seeing two members.
            TestSetup.Pump(() => pax.Squad.IsConnected && vex.Squad.Members.Count == 2);
            Assert.Contains(vex.Notifications.History, n => n.Kind == NoticeKind.Squad && n.Text.Contains("Pax"));

            // Vex plays; the kill is told to the squad and, with no clip of its own, saved by the engine as Vex's view.
            playing = Process.Start(game, "120");
            // Saving the engine's clip can take a while, hence 30 seconds.
            TestSetup.Pump(() => vex.Squad.Index.Views.Any(), 30000);
            pax.Squad.RefreshLibraryCommand.Execute(null);
            TestSetup.Pump(() => pax.Squad.Moments is [{ Views.Count: 1 }]);
            var moment = pax.Squad.Moments[0];
            Assert.Equal("Vex's kill", moment.Title);
            // The view is listed, but its file isn't uploaded until someone asks.
            Assert.Equal("not sent yet", Assert.Single(moment.Views).State);

            // Pax asks for it; Vex's app sends its view up.
            moment.AskCommand.Execute(null);
            // FirstOrDefault because the moments list can be empty while it refreshes.
            TestSetup.Pump(() => pax.Squad.Moments.FirstOrDefault()?.Views[0].State == "in the library", 30000);

            // Pax renames; both lists, Pax's own row included, show the new name.
            pax.Squad.PlayerName = "Paxton";
            pax.Squad.RenameCommand.Execute(null);
            // Pax's own row carries "(you)"; Vex sees the plain name.
            TestSetup.Pump(() => vex.Squad.Members.Any(m => m.Name == "Paxton") && pax.Squad.Members.Any(m => m.Name == "Paxton (you)"));
            Assert.Contains(pax.Squad.Members, m => m.Name == "Paxton (you)");

            var paxRow = vex.Squad.Members.Single(m => m.Name == "Paxton");
            paxRow.RemoveCommand.Execute(null);
            TestSetup.Pump(() => !pax.Squad.InSquad);
            Assert.StartsWith("You're no longer in Vex's squad", pax.Squad.Message);
        }
        finally
        {
            // Ends the game process and clears the variable so later tests start the engine
            // without the script.
            playing?.Kill();
            Environment.SetEnvironmentVariable("RENROLOR_ENGINE_SCRIPT", null);
        }
    }

    [Fact]
    public void Leaving_during_a_game_clears_the_squad_presence_for_good()
    {
        var home = TestSetup.FreshHome();
        var (sent, posted, settings) = (new List<string>(), new List<Action>(), new SquadSettings { SquadId = "q1" });
        // Commands sent are recorded, and posted work is queued to run later as the dispatcher
        // would run it.
        var sync = new SquadSync(settings, new ClosingChannel(), new SquadViewIndex(Path.Combine(home, "views.json")),
            command => { sent.Add(command); return true; }, _ => null, post: posted.Add);
        sync.OnRecordingStarted("Overwatch");
        // Starting a recording announces presence with the squad id.
        Assert.StartsWith("squad-presence 1 1 sq1", sent[^1]);
        // The page leaves as Disconnect does: the sync goes, then the settings; the socket's close comes after.
        sync.Dispose();
        settings.Leave();
        // The close raised by Dispose runs only now, after leaving; the last command sent must
        // still clear presence.
        posted.ForEach(run => run());
        Assert.Equal("squad-presence 0", sent[^1]);
    }

    /// <summary>A squad socket that reports itself closed when it is disposed, as the real one does.</summary>
    private sealed class ClosingChannel : ISquadChannel
    {
        public event Action<JsonObject>? Received { add { } remove { } }
        public event Action<bool>? ConnectedChanged;
        public event Action? Rejected { add { } remove { } }
        public bool Connected => false;
        public void Start() { }
        public void Send(JsonObject message) { }
        /// <summary>
        /// Raising the close on dispose is what the sync has to cope with after it is gone.
        /// </summary>
        public void Dispose() => ConnectedChanged?.Invoke(false);
    }
}
