/*
 * Tests the update path end to end. Zips built under a fresh temporary home act as release assets,
 * and a TestServer serves them from a releases folder, reached through the RENROLOR_GITHUB_API
 * environment variable. The first test checks how the feed and the updates view model answer when
 * there are no releases, an older one, or a newer one. The second test checks that the installer
 * refuses a zip without the app, then unpacks, installs and cleans up.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The update feed, through the stand-in's releases answer, and the installer.</summary>
public class UpdateTests
{
    /// <summary>
    /// Each entry's text is "new " plus its name, so tests can tell installed files from old ones;
    /// for example, entry "RenroLor-9.1.0/RenroLor.exe" holds "new RenroLor-9.1.0/RenroLor.exe".
    /// </summary>
    private static string Zip(string folder, string name, params string[] files)
    {
        Directory.CreateDirectory(folder);
        var zip = Path.Combine(folder, name);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var file in files)
            using (var writer = new StreamWriter(archive.CreateEntry(file).Open())) writer.Write("new " + file);
        return zip;
    }

    [AvaloniaFact]
    public async Task A_newer_release_is_found_and_an_older_one_or_none_is_not()
    {
        var home = TestSetup.FreshHome();
        var releases = Path.Combine(home, "releases");
        Directory.CreateDirectory(releases);
        using (var none = new TestServer("--releases", releases))
        {
            Environment.SetEnvironmentVariable("RENROLOR_GITHUB_API", none.Url);
            // An empty releases folder makes the feed throw, not return null.
            var error = await Assert.ThrowsAsync<UpdateException>(() => UpdateFeed.CheckAsync(UpdateFeed.DefaultRepo, "", default));
            Assert.EndsWith("has no releases, or it is private and needs a token.", error.Message);
        }
        Zip(releases, "RenroLor-0.9.0.zip", "RenroLor.exe");
        using (var old = new TestServer("--releases", releases))
        {
            Environment.SetEnvironmentVariable("RENROLOR_GITHUB_API", old.Url);
            // A version older than the app's own gives null, meaning no update.
            Assert.Null(await UpdateFeed.CheckAsync(UpdateFeed.DefaultRepo, "", default));
        }

        Zip(releases, "RenroLor-9.1.0.zip", "RenroLor.exe");
        using var server = new TestServer("--releases", releases);
        Environment.SetEnvironmentVariable("RENROLOR_GITHUB_API", server.Url);
        var updates = new UpdatesViewModel(DesktopSettings.Load(null), live: true);
        await updates.CheckAsync(quiet: false);
        Assert.True(updates.HasUpdate);
        Assert.Equal($"9.1.0 is out. You have {updates.CurrentVersion}.", updates.Status);
        var release = (await UpdateFeed.CheckAsync(UpdateFeed.DefaultRepo, "", default))!;
        using var http = new HttpClient();
        (await http.GetAsync(release.PageUrl)).EnsureSuccessStatusCode();
        // Clears the variable so it does not carry into later tests, which share this process and
        // run one at a time.
        Environment.SetEnvironmentVariable("RENROLOR_GITHUB_API", null);
    }

    [Fact]
    public void A_zip_without_the_app_is_refused_and_one_with_it_replaces_the_files()
    {
        var home = TestSetup.FreshHome();
        var wrong = Zip(home, "wrong.zip", "readme.txt");
        Assert.Throws<UpdateException>(() => UpdateInstaller.Unpack(wrong, Path.Combine(home, "staging")));

        var app = Path.Combine(home, "app");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "RenroLor.exe"), "old");
        // The app sits one folder down in this zip, yet after Install it lands directly in the app
        // folder, with the engine subfolder kept.
        var unpacked = UpdateInstaller.Unpack(Zip(home, "right.zip", "RenroLor-9.1.0/RenroLor.exe", "RenroLor-9.1.0/engine/renrolor.exe"),
            Path.Combine(home, "staging"));
        UpdateInstaller.Install(unpacked, app);
        Assert.Equal("new RenroLor-9.1.0/RenroLor.exe", File.ReadAllText(Path.Combine(app, "RenroLor.exe")));
        Assert.True(File.Exists(Path.Combine(app, "engine", "renrolor.exe")));
        // Install keeps the replaced file under a ".old" name, and CleanUp removes it.
        Assert.True(File.Exists(Path.Combine(app, "RenroLor.exe.old")));
        UpdateInstaller.CleanUp(app);
        Assert.False(File.Exists(Path.Combine(app, "RenroLor.exe.old")));
    }
}
