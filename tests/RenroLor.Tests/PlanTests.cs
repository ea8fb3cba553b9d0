/*
 * Checks what plans gate. A key activation is refused by the TestServer, themes unlock per plan
 * and the picker refuses a locked one, and a feedback report is sent and listed. The plan and
 * feedback view models take the service address as a function returning server.Url.
 */
using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>Plans, the licence check, themes and feedback, against the stand-in service.</summary>
public class PlanTests
{
    [AvaloniaFact]
    public async Task A_key_is_refused_with_the_services_message_and_the_plan_stays_Free()
    {
        var home = TestSetup.FreshHome();
        using var server = new TestServer();
        var plan = new PlanViewModel(Path.Combine(home, "license.json"), DesktopSettings.Load(null), () => server.Url) { KeyInput = "RL-PRO-ABCD-1234" };
        await plan.ActivateAsync();
        Assert.Equal(Plan.Free, plan.Plan);
        Assert.True(plan.MessageIsError);
        Assert.Contains("accepts no licence keys", plan.Message);
        // The refused key leaves no key stored in license.json.
        Assert.False(LicenseState.Load(Path.Combine(home, "license.json")).HasKey);
    }

    [AvaloniaFact]
    public void Themes_unlock_only_by_plan()
    {
        // The default theme is open on Free, aurora needs Pro, and chrome needs Ultra.
        Assert.True(AccentThemes.Default.IsUnlocked(Plan.Free));
        Assert.False(AccentThemes.Find("aurora").IsUnlocked(Plan.Free));
        Assert.True(AccentThemes.Find("aurora").IsUnlocked(Plan.Pro));
        Assert.False(AccentThemes.Find("chrome").IsUnlocked(Plan.Pro));
        Assert.True(AccentThemes.Find("chrome").IsUnlocked(Plan.Ultra));

        var desktop = DesktopSettings.Load(null);
        var plan = new PlanViewModel(Path.Combine(TestSetup.FreshHome(), "license.json"), desktop, () => "");
        Assert.Equal([AccentThemes.Default.Id], plan.Themes.Where(t => t.IsAvailable).Select(t => t.Theme.Id));
        // Selecting aurora while on Free leaves the stored accent at hazard.
        plan.Themes.First(t => t.Theme.Id == "aurora").IsSelected = true;
        Assert.Equal("hazard", desktop.AccentTheme);
        Assert.False(plan.CanUseWheel);
    }

    [AvaloniaFact]
    public async Task A_report_is_sent_and_listed_with_its_status()
    {
        TestSetup.FreshHome();
        using var server = new TestServer();
        var desktop = DesktopSettings.Load(null);
        var feedback = new FeedbackViewModel(desktop, () => server.Url, () => { }, null) { Title = "The side panel flickers", Text = "It flickers when a clip saves." };
        // One send gives one report numbered #1 with the unread status, and the settings record it
        // in SentReports.
        await feedback.SendAsync();
        Assert.False(feedback.MessageIsError);
        var report = Assert.Single(feedback.Reports);
        Assert.Equal("#1 · The side panel flickers", report.Title);
        Assert.Equal("Sent, not read yet", report.Status);
        Assert.Single(desktop.SentReports);
    }
}
