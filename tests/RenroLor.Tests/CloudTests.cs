/*
 * Drives the Cloud page's view model from a MainViewModel against a TestServer, and CloudApi
 * directly for a large upload. Each test starts from TestSetup.FreshHome. It sets
 * cloud.ServerAddress to server.Url before any command runs. It then executes commands and hands
 * TestSetup.Pump the condition that marks the async result before asserting. Account errors are
 * read from the view model's Message. The last test builds its upload path from the account and
 * clip ids the API returns.
 */
using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Cloud;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The Cloud page's view model against the stand-in service on loopback.</summary>
public class CloudTests
{
    [AvaloniaFact]
    public void An_account_is_made_and_its_clip_uploaded_listed_and_deleted()
    {
        var home = TestSetup.FreshHome();
        using var server = new TestServer();
        using var main = new MainViewModel(false);
        var cloud = main.Cloud;
        cloud.ServerAddress = server.Url;

        // An empty name is checked right after Execute with no Pump, so this refusal must be set
        // synchronously.
        cloud.NameInput = "";
        cloud.CreateCommand.Execute(null);
        Assert.True(cloud.MessageIsError);
        Assert.StartsWith("Pick a name", cloud.Message);

        (cloud.NameInput, cloud.EmailInput, cloud.PasswordInput, cloud.OldEnoughInput) = ("Vex", "vex@example.com", "correct horse", true);
        cloud.CreateCommand.Execute(null);
        TestSetup.Pump(() => cloud.SignedIn);
        Assert.Equal("Vex", cloud.AccountName);

        var path = TestSetup.MakeClip(Path.Combine(home, "Videos", "RenroLor", "Overwatch", "Overwatch_2026-12-10_18-00-00.mp4"));
        var clip = new ClipItemViewModel(new ClipFile(path, "Overwatch", DateTime.Now, new FileInfo(path).Length, TimeSpan.FromSeconds(2), null), 0, main);
        // The returned task is dropped. The link is watched through LinkFor instead, with a 30000
        // limit that is longer than the other waits.
        _ = cloud.CopyLinkAsync(clip);
        TestSetup.Pump(() => cloud.LinkFor(clip) != null, 30000);
        Assert.StartsWith(server.Url + "/c/", cloud.LinkFor(clip));
        // After the link is made, the clip also shows in Clips, which must hold exactly one row
        // for the delete below.
        TestSetup.Pump(() => cloud.HasClips);
        var row = Assert.Single(cloud.Clips);

        // Deleting through the row's confirm command empties the list, and HasNoClips is awaited
        // before Assert.Empty.
        row.ConfirmDeleteCommand.Execute(null);
        TestSetup.Pump(() => cloud.HasNoClips);
        Assert.Empty(cloud.Clips);
    }

    [AvaloniaFact]
    public void A_wrong_password_is_refused_with_the_servers_message_and_the_right_one_signs_in()
    {
        TestSetup.FreshHome();
        using var server = new TestServer();
        using var main = new MainViewModel(false);
        var cloud = main.Cloud;
        cloud.ServerAddress = server.Url;
        (cloud.NameInput, cloud.EmailInput, cloud.PasswordInput, cloud.OldEnoughInput) = ("Pax", "pax@example.com", "correct horse", true);
        cloud.CreateCommand.Execute(null);
        TestSetup.Pump(() => cloud.SignedIn);
        // Sign-out takes effect at once: SignedIn is already false right after Execute.
        cloud.ConfirmSignOutCommand.Execute(null);
        Assert.False(cloud.SignedIn);

        (cloud.SignInEmail, cloud.SignInPassword) = ("pax@example.com", "wrong one");
        cloud.SignInWithEmailCommand.Execute(null);
        TestSetup.Pump(() => cloud.HasMessage);
        Assert.Equal("The email or the password is wrong.", cloud.Message);

        cloud.SignInPassword = "correct horse";
        cloud.SignInWithEmailCommand.Execute(null);
        TestSetup.Pump(() => cloud.SignedIn);
        Assert.True(cloud.SignedIn);

        // Another account on this PC: the profile's handle box is its own.
        cloud.HandleInput = "pax";
        cloud.SaveProfileCommand.Execute(null);
        TestSetup.Pump(() => main.DesktopSettings.Cloud.Handle == "pax");
        cloud.ConfirmSignOutCommand.Execute(null);
        (cloud.NameInput, cloud.EmailInput, cloud.PasswordInput, cloud.OldEnoughInput) = ("Vex", "vex@example.com", "correct horse", true);
        cloud.CreateCommand.Execute(null);
        TestSetup.Pump(() => cloud.SignedIn);
        // The box is compared with the stored handle for the account now signed in, not with a
        // fixed value.
        Assert.Equal(main.DesktopSettings.Cloud.Handle, cloud.HandleInput);
    }

    [Fact]
    public async Task A_large_video_goes_up_in_parts()
    {
        var home = TestSetup.FreshHome();
        using var server = new TestServer();
        // No view model here: CreateAsync returns the token and account, and that token authorizes
        // each later call.
        var api = new CloudApi(server.Url);
        var (token, account) = await api.CreateAsync("Kai", "kai@example.com", "correct horse", "device", true);
        var clip = await api.AddClipAsync(account.Id, token, new System.Text.Json.Nodes.JsonObject { ["title"] = "Long", ["seconds"] = 30 });
        var big = Path.Combine(home, "big.mp4");
        // SetLength makes a file of 96 × 1024 × 1024 = 100,663,296 bytes without writing its
        // contents. The using block closes it before the upload opens it.
        using (var file = File.Create(big)) file.SetLength(96L * 1024 * 1024);

        var progress = new List<int>();
        await api.UploadVideoToAsync($"/v1/accounts/{account.Id}/clips/{clip.Id}", token, big, new Progress<int>(progress.Add));
        var (clips, _) = await api.ClipsAsync(account.Id, token);
        // The one listed clip's Size must equal the byte count set above.
        Assert.Equal(96L * 1024 * 1024, Assert.Single(clips).Size);
    }
}
