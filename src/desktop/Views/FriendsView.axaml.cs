/*
 * Code-behind for a friends view. On load it binds the view model's copy-invite, login and watch
 * callbacks to UI actions, then starts a loop that refreshes friend activity every five seconds.
 * Watching joins a media hub by party code and opens the stream view if the join succeeds. Leaving
 * the visual tree cancels and disposes the poll's token source, and each Loaded cancels the
 * previous loop before starting a new one.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenroLor.Desktop.Models;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Microsoft.Win32;

namespace RenroLor.Desktop.Views;

public partial class FriendsView : UserControl
{
    private CancellationTokenSource? _activityCts;
    /// <summary>
    /// Keeps the callbacks from being wired more than once when Loaded fires again, so they stay
    /// bound to the first FriendsViewModel seen.
    /// </summary>
    private bool _handlersWired;

    public FriendsView()
    {
        InitializeComponent();

        // Cancel the activity poll when this view leaves the visual tree.
        DetachedFromVisualTree += (_, _) =>
        {
            _activityCts?.Cancel();
            _activityCts?.Dispose();
            _activityCts = null;
        };
    }

    /// <summary>
    /// Wires the view model's callbacks once the DataContext is known, then
    /// (re)starts the activity poll.
    /// Failures are swallowed: a throw out of a Loaded handler would
    /// bubble up and tear down whatever is navigating to this view.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!_handlersWired && DataContext is FriendsViewModel vm)
            {
                _handlersWired = true;
                // The returned tasks are discarded; both async methods catch Exception themselves
                // and report failures through status text.
                vm.CopyInviteRequested = () => _ = CopyInviteCodeAsync(vm);
                vm.LoginRequested = () => NavigationService.NavigateTo(new LoginView());
                vm.WatchRequested = p => _ = StartWatchingAsync(vm, p);
            }
        }
        catch (System.Exception ex) { Services.Logger.Log("FriendsView handler wiring", ex); }

        try
        {
            // Cancelling the earlier source stops the loop started by a previous Loaded, so only
            // one poll keeps running.
            _activityCts?.Cancel();
            _activityCts = new CancellationTokenSource();
            _ = ActivityPollLoopAsync(_activityCts.Token);
        }
        catch (System.Exception ex) { Services.Logger.Log("FriendsView activity poll", ex); }
    }

    private async Task StartWatchingAsync(FriendsViewModel vm, Party party)
    {
        // The finally block clears IsBusy on every path, including the early return after a failed
        // join.
        vm.IsBusy = true;
        try
        {
            var ok = await AppState.JoinMediaHubAsync(party.Code);
            if (!ok)
            {
                // Prefers the hub's own error message and falls back to a generic one when it is
                // null.
                vm.StatusText = AppState.LastWatchError ?? "Couldn't start the watch party.";
                return;
            }

            // MediaHub joined: drop into the stream view immediately.
            AppState.ImmediateWatch = true;
            NavigationService.NavigateTo(new StreamView());
        }
        catch (System.Exception ex)
        {
            Services.Logger.Log("Friends watch join", ex);
            vm.StatusText = "Couldn't start the watch party.";
        }
        finally { vm.IsBusy = false; }
    }

    private async Task ActivityPollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // DataContext is read again on each pass, so a replaced view model is picked up;
                // any other DataContext skips the refresh but still waits.
                if (DataContext is FriendsViewModel vm)
                    await vm.RefreshActivityAsync();
                // The first refresh runs at once, before any wait. The token ends the delay early
                // with OperationCanceledException, which the catch below swallows.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { } // _activityCts disposed mid-await
        catch (System.Exception ex) { Services.Logger.Log("FriendsView activity poll", ex); }
    }

    private async Task CopyInviteCodeAsync(FriendsViewModel vm)
    {
        try
        {
            var invite = vm.Invite;
            // With no invite or a blank code, nothing is copied and the status text is left
            // unchanged.
            if (invite is null || string.IsNullOrWhiteSpace(invite.Code)) return;
            // The clipboard comes from the TopLevel hosting this view; when VisualRoot is not a
            // TopLevel, the user gets a status message instead.
            var clipboard = VisualRoot is TopLevel root ? root.Clipboard : null;
            if (clipboard is null) { vm.InviteStatusText = "Clipboard unavailable."; return; }
            await clipboard.SetTextAsync(invite.Code);
            vm.InviteStatusText = "Invite code copied.";
        }
        catch (System.Exception ex)
        {
            Services.Logger.Log("Friends copy invite code", ex);
            vm.InviteStatusText = "Couldn't copy the code.";
        }
    }
}
