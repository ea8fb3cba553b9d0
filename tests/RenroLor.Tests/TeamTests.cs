using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using RenroLor.Desktop.ViewModels;
using RenroLor.Desktop.Views;
using Xunit;

namespace RenroLor.Tests;

/// <summary>Teams on the stand-in service, which accepts no licence: the page says why, and a team can't be made.</summary>
public class TeamTests
{
    [AvaloniaFact]
    public void A_free_account_sees_the_reason_and_making_a_team_is_refused()
    {
        TestSetup.FreshHome();
        using var server = new TestServer();
        using var main = new MainViewModel(false);
        var window = new MainWindow { DataContext = main };
        window.Show();
        main.GoToCommand.Execute(Page.Team);
        var cloud = main.Cloud;
        cloud.ServerAddress = server.Url;
        (cloud.NameInput, cloud.EmailInput, cloud.PasswordInput, cloud.OldEnoughInput) = ("Kai", "kai@example.com", "correct horse", true);
        cloud.CreateCommand.Execute(null);

        var team = main.Team;
        // The reason arrives after the account is created on the service, so the test pumps until
        // it is non-empty.
        TestSetup.Pump(() => team.CreateReason.Length > 0);
        Assert.Equal("Teams come with Ultra. This account is on Free.", team.CreateReason);
        Assert.True(team.ShowUpgrade);
        Assert.False(team.CanCreate);
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == team.CreateReason && t.IsEffectivelyVisible);

        // Running the command anyway is refused with the same text, and no team is made.
        team.CreateCommand.Execute(null);
        TestSetup.Pump(() => team.HasMessage);
        Assert.True(team.MessageIsError);
        Assert.Equal("Teams come with Ultra. This account is on Free.", team.Message);
        Assert.False(team.HasTeam);
        window.Close();
    }
}
