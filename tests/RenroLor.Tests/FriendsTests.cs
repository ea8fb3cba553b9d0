/*
 * Runs two signed-in MainViewModels against one TestServer to test friend requests, acceptance and
 * presence notices. Each step runs a command on one side, then a refresh on the other. It pumps
 * until the matching Has… flag or count turns true, and only then checks that app's notification
 * history.
 */
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>Friends and their notices, between two apps on the stand-in service.</summary>
public class FriendsTests
{
    private static MainViewModel SignedIn(TestServer server, string name)
    {
        var main = new MainViewModel(false);
        var cloud = main.Cloud;
        cloud.ServerAddress = server.Url;
        (cloud.NameInput, cloud.EmailInput, cloud.PasswordInput, cloud.OldEnoughInput) = (name, name + "@example.com", "correct horse", true);
        cloud.CreateCommand.Execute(null);
        TestSetup.Pump(() => cloud.SignedIn);
        main.Friends.RefreshCommand.Execute(null);
        // The friend code arrives only after a refresh, and AddInput on the other side needs it,
        // so a non-empty code marks the account as ready.
        TestSetup.Pump(() => main.Friends.FriendCode.Length > 0);
        return main;
    }

    [AvaloniaFact]
    public void A_request_is_accepted_and_a_friend_coming_online_is_announced()
    {
        TestSetup.FreshHome();
        using var server = new TestServer();
        using var vex = SignedIn(server, "Vex");
        using var pax = SignedIn(server, "Pax");

        vex.Friends.AddInput = pax.Friends.FriendCode[..4] + "-" + pax.Friends.FriendCode[4..]; // as the page's hint writes it
        vex.Friends.AddCommand.Execute(null);
        TestSetup.Pump(() => vex.Friends.HasSent);
        pax.Friends.RefreshCommand.Execute(null);
        TestSetup.Pump(() => pax.Friends.HasReceived);
        Assert.Contains(pax.Notifications.History, n => n.Title == "Friend request" && n.Text == "Vex wants to be friends");

        pax.Friends.Received[0].AcceptCommand.Execute(null);
        TestSetup.Pump(() => pax.Friends.HasFriends);
        vex.Friends.RefreshCommand.Execute(null);
        TestSetup.Pump(() => vex.Friends.HasFriends);
        Assert.Contains(vex.Notifications.History, n => n.Title == "Request accepted");

        // Pax's app says it is playing, as its heartbeat does; Vex's next look announces it.
        using var http = new HttpClient();
        // The bearer token and account id are Pax's, so this presence post is made as Pax.
        // EnsureSuccessStatusCode fails the test if the service refuses it.
        http.DefaultRequestHeaders.Authorization = new("Bearer", pax.Cloud.Token);
        http.PostAsJsonAsync($"{server.Url}/v1/accounts/{pax.DesktopSettings.Cloud.AccountId}/presence", new { game = "Overwatch" }).Result.EnsureSuccessStatusCode();
        vex.Friends.RefreshCommand.Execute(null);
        // Vex's refresh must count Pax online and add a Friends notice naming Pax.
        TestSetup.Pump(() => vex.Friends.OnlineCount == 1);
        Assert.Contains(vex.Notifications.History, n => n.Kind == NoticeKind.Friends && n.Text.Contains("Pax"));
    }

    [AvaloniaFact]
    public void An_unknown_code_is_refused_with_the_services_message()
    {
        TestSetup.FreshHome();
        using var server = new TestServer();
        using var vex = SignedIn(server, "Vex");
        // No account was given this code, so the add must end with the service's error in Message.
        vex.Friends.AddInput = "ZZZZ2222";
        vex.Friends.AddCommand.Execute(null);
        TestSetup.Pump(() => vex.Friends.HasMessage);
        Assert.True(vex.Friends.MessageIsError);
        Assert.Equal("No one has that friend code.", vex.Friends.Message);
    }
}
