/*
 * Shows the team's shared clips and keeps the list current while the page is on screen. Bind hooks
 * the page to the shared services, and every later change from the team library, sign-in or sheet
 * settings is posted to the UI thread as an UpdateChrome call, which sets button visibility and
 * the status note. RefreshAsync picks one of three renderers (the clip list, a relay listing or a
 * clean-up result), and each renderer rebuilds the List panel from scratch and sets _openUrl. Row
 * builds each card, and the clip actions call back into the team service. The _busy flag keeps a
 * refresh and a download from running at the same time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RenroLor.Models;
using RenroLor.Services;

namespace RenroLor.Desktop.Views;

// The Team page: the team's shared clips. The page only reads the cached list,
// and keeps it fresh while it is actually showing.
public partial class TeamView : UserControl
{
    /// <summary>
    /// Stays null until Bind runs, so every handler checks it (or _team) first and does nothing on
    /// an unbound page.
    /// </summary>
    private AppServices? _services;
    private TeamLibraryService? _team;
    /// <summary>
    /// Created in Bind and started or stopped by OnOpen and OnClosed, so it only ticks between
    /// those two events.
    /// </summary>
    private DispatcherTimer? _poll;
    /// <summary>
    /// Shared by RefreshAsync and DownloadAsync: while either is awaiting, the other returns at
    /// once. Timer ticks that land during a slow refresh are dropped, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Link for the Copy button. RenderList sets it to the listing URL, RenderRemoved sets it to
    /// the first removed item's link, and a sign-out or RenderClips clears it. UpdateChrome shows
    /// the Copy button only when it is non-empty.
    /// </summary>
    private string? _openUrl;

    public TeamView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Call once after construction. Each call adds another set of handlers to the services' events
    /// and replaces the poll timer.
    /// </summary>
    public void Bind(AppServices services)
    {
        _services = services;
        _team = services.Team;
        DataContext = _team;
        // Service events may fire off the UI thread, so the chrome update is posted to the
        // dispatcher rather than run inline.
        _team.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateChrome);
        services.Auth.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateChrome);
        services.MotionSheets.SettingsChanged +=
            () => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateChrome);
        // A refresh every 15 seconds.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _poll.Tick += (_, _) =>
        {
            // The timer keeps running while the control is hidden, so this check is what stops
            // background network calls for a page nobody sees.
            if (IsVisible)
            {
                // Fire-and-forget; RefreshAsync catches its own load errors and resets _busy
                // itself.
                _ = RefreshAsync();
            }
        };
    }

    private void OnOpen(object? sender, RoutedEventArgs e)
    {
        // Starts polling and loads at once, without waiting for the first 15-second tick.
        _poll?.Start();
        _ = RefreshAsync();
    }

    private void OnClosed(object? sender, RoutedEventArgs e) => _poll?.Stop();

    private void UpdateChrome()
    {
        if (_team is null || _services is null)
        {
            return;
        }

        // The sign-in hint and Subscribe both follow the auth state. Subscribe also needs the team
        // folder to exist on disk, so a signed-in user with nothing downloaded sees only the
        // hint-free page.
        SignInHint.IsVisible = !_services.Auth.IsSignedIn;
        CopyButton.IsVisible = !string.IsNullOrEmpty(_openUrl);
        // TeamFolder may be a file or a directory; either counts as local content.
        var local = File.Exists(_team.TeamFolder) || Directory.Exists(_team.TeamFolder);
        OpenButton.IsVisible = local;
        SubscribeButton.IsVisible = _services.Auth.IsSignedIn && local;
        SubscribeLabel.Text = _services.MotionSheets.SubscriberPath is not null
            ? "Keep updated"
            : "Subscribe";
        // Always rewrites the status note: with no error it receives null, which clears it, so a
        // message from ReportStatus only lasts until the next UpdateChrome call.
        OpenStatus(
            _team.HasError ? (_team.ErrorMessage ?? "Couldn't reach the team's clip bank.") : null,
            isError: true);
        // A service status message is shown only when there is no error, so an error is never
        // overwritten.
        if (!_team.HasError && !string.IsNullOrWhiteSpace(_team.StatusMessage))
        {
            OpenStatus(_team.StatusMessage, isError: false);
        }
    }

    private async Task RefreshAsync()
    {
        if (_team is null || _services is null || _busy)
        {
            return;
        }

        // Signed out: the list is replaced by a prompt and no network call is made, so the busy
        // flag is never set on this path.
        if (!_services.Auth.IsSignedIn)
        {
            List.Children.Clear();
            List.Children.Add(Caption(
                 "Sign in to see the team's clip bank — and to add to it."));
            _openUrl = null;
            UpdateChrome();
            return;
        }

        _busy = true;
        try
        {
            // A null listing means the service has no relay listing, so the page falls back to the
            // clean-up result or the cached clips.
            var listing = await _team.RefreshAsync();
            if (listing is null)
            {
                // A clean-up carrying a warning counts as a result even when
                // nothing was removed — an empty list still warrants rebuilding.
                if (_team.Removed.Items.Count > 0
                    || _team.Removed.Warnings.Count > 0
                    || _team.Removed.Tombstoned.Count > 0)
                {
                    // The clean-up result takes priority over the cached clips whenever it holds
                    // any item, warning or tombstone count.
                    RenderRemoved(_team.Removed);
                }
                else
                {
                    RenderClips();
                }
            }
            else
            {
                RenderList(listing);
            }
        }
        catch (Exception ex)
        {
            // Any load failure replaces the whole list with one caption carrying the exception
            // message; the chrome is not updated here.
            List.Children.Clear();
            List.Children.Add(Caption("That didn't load. " + ex.Message));
        }
        finally
        {
            // Reset in finally so a failed load does not lock out later refreshes and downloads.
            _busy = false;
        }
    }

    private void RenderClips()
    {
        if (_team is null)
        {
            return;
        }

        // Cached clips have no page-wide link, which hides the Copy button.
        _openUrl = null;
        List.Children.Clear();
        foreach (var clip in _team.Clips)
        {
            // Labels must match the cases in Row exactly, since Row picks each button's look by
            // label string. The pin label flips with the clip's current state, and both values
            // fall through to Row's default case.
            List.Children.Add(Row(
                clip.OriginalName,
                $"Added by {clip.AddedBy}",
                pinned: clip.Pinned,
                note: null,
                ("Download", () => _ = DownloadAsync(clip)),
                ("Link…", () => _ = ShareClipAsync(clip)),
                (clip.Pinned ? "Unpin" : "Pin", () => _ = FlipPinAsync(clip)),
                ("Remove", () => _ = RemoveAsync(clip))));
        }

        // The empty-state caption is added after the loop, so it appears only when no rows were
        // built.
        if (_team.Clips.Count == 0)
        {
            List.Children.Add(Caption(
                "Nothing added yet — drop a clip onto the panel window to share it."));
        }
        UpdateChrome();
    }

    private void RenderList(RelayFileList listing)
    {
        if (_team is null)
        {
            return;
        }

        // A listing may carry a URL, which enables Copy.
        _openUrl = listing.ListingUrl;
        List.Children.Clear();
        foreach (var entry in listing.Entries)
        {
            // Folders show "Folder". Files show an ISO date and, when a size is known, a separator
            // and the formatted size, e.g. "… · 1.5 MB". These rows have no actions.
            List.Children.Add(Row(
                entry.Name,
                entry.IsFolder
                    ? "Folder"
                    : CoreReport.ToIsoDate(entry.ModifiedUtc)
                      + (entry.SizeBytes is long size ? "  ·  " + ByteSize(size) : "")));
        }

        if (listing.Entries.Count == 0)
        {
            List.Children.Add(Caption("Nothing shared yet."));
        }
        UpdateChrome();
    }

    private void RenderRemoved(RelayRemovedResult removed)
    {
        if (_team is null)
        {
            return;
        }

        List.Children.Clear();
        // Uses the first removed item's previous link, then its new link, and null when nothing
        // was removed.
        _openUrl = removed.Items.Count > 0
            ? removed.Items[0].PreviousUrl ?? removed.Items[0].NewUrl
            : null;
        foreach (var item in removed.Items)
        {
            // Only the reason "size_cap" gets the size wording; any other reason is shown as an
            // expiry with its age in days.
            List.Children.Add(Row(
                item.OriginalName,
                item.Reason == "size_cap"
                    ? $"Made room — moved to Removed ({ByteSize(item.SizeBytes)})"
                    : $"Expired — moved to Removed ({item.AgeDays} days old)"));
        }

        if (removed.Items.Count == 0)
        {
            List.Children.Add(Caption(
                "Nothing to move — every clip is pinned or still recent."));
        }

        // Warnings come after the items or the empty caption, one caption each.
        foreach (var warning in removed.Warnings)
        {
            List.Children.Add(Caption(warning));
        }

        if (removed.Tombstoned.Count > 0)
        {
            List.Children.Add(Caption(
                $"{removed.Tombstoned.Count} removed earlier already expired from "
                + "Removed — those are gone for good."));
        }
        UpdateChrome();
    }

    /// <summary>
    /// Single-line grey text, cut with an ellipsis, so long messages such as exception text stay on
    /// one line.
    /// </summary>
    private static StackPanel Caption(string text) => new()
    {
        Spacing = 3,
        Margin = new Avalonia.Thickness(0, 0, 16, 0),
        Children =
        {
            new TextBlock { Classes = { "caption" }, Text = text, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }
        }
    };

    // A listing row: a card with name and metadata on the left and its actions
    // on the right. Removing asks for a second click right in the row. Rows
    // without actions, such as on the Removed page, show none.
    private Plate Row(
        string name,
        string detail,
        bool pinned = false,
        string? note = null,
        params (string Label, Action Run)[] actions)
    {
        // Plate takes its card styling from the "card" class added below.
        var card = new Plate
        {
            Padding = new Avalonia.Thickness(22, 14, 22, 14),
            Margin = new Avalonia.Thickness(0, 0, 0, 10)
        };
        card.Classes.Add("card");
        // The name column takes the remaining width and the actions column is sized to its
        // buttons, so long names get trimmed instead of pushing the buttons off.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        var meta = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Spacing = 3, Margin = new Avalonia.Thickness(0, 0, 16, 0) };
        var title = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        // The star is always built but only visible for pinned clips, which keeps the title layout
        // the same for every row.
        var badge = new PathIcon { Data = (Avalonia.Media.Geometry)this.FindResource("IconStar")!, Width = 12, Height = 12, IsVisible = pinned };
        // Bound to the resource observable rather than read once, so the star follows a theme
        // change.
        badge.Bind(PathIcon.ForegroundProperty, badge.GetResourceObservable("AccentBrush"));
        ToolTip.SetTip(badge, "Pinned: never removed");
        title.Children.Add(badge);
        title.Children.Add(new TextBlock { Text = name, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 14, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        meta.Children.Add(title);
        meta.Children.Add(new TextBlock { Classes = { "caption" }, Text = detail, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        // The note line is hidden when empty, so rows without a note get no blank gap.
        meta.Children.Add(new TextBlock { Classes = { "caption" }, Text = note, IsVisible = !string.IsNullOrEmpty(note) });

        var side = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        Grid.SetColumn(side, 1);
        var actionWrap = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        // Hidden confirmation strip that swaps places with the normal buttons when Remove is
        // clicked.
        var confirm = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, IsVisible = false };
        foreach (var (label, run) in actions)
        {
            switch (label)
            {
                case "Download":
                    // Labels are matched by exact text, so a caller using a different spelling
                    // gets the default button instead.
                    var download = new Button { Classes = { "secondary" }, Content = "Download" };
                    download.Click += (_, _) => run();
                    ToolTip.SetTip(download, "Save it in your clips folder, under Team");
                    actionWrap.Children.Add(download);
                    break;
                case "Link…":
                    var link = new Button { Classes = { "secondary" } };
                    link.Content = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new PathIcon { Data = (Avalonia.Media.Geometry)this.FindResource("IconLink")!, Width = 13, Height = 13 },
                            new TextBlock { Text = "Review link" }
                        }
                    };
                    link.Click += (_, _) => run();
                    ToolTip.SetTip(link, "Make a review link for someone outside the team");
                    actionWrap.Children.Add(link);
                    break;
                case "Remove":
                    var remove = new Button { Classes = { "icon", "danger" }, Width = 34, Height = 34 };
                    // The first click only swaps to the confirmation strip; the action is not run
                    // yet.
                    remove.Click += (_, _) =>
                    {
                        actionWrap.IsVisible = false;
                        confirm.IsVisible = true;
                    };
                    ToolTip.SetTip(remove, "Remove from the team library");
                    remove.Content = new PathIcon { Data = (Avalonia.Media.Geometry)this.FindResource("IconTrash")!, Width = 14, Height = 14 };
                    actionWrap.Children.Add(remove);
                    confirm.Children.Add(new TextBlock
                    {
                        Classes = { "caption" },
                        Text = "Gone for everyone, with its review links.",
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    });
                    var confirmRemove = new Button { Classes = { "record" }, Content = "Remove" };
                    // Runs the remove action, which in RemoveAsync still asks for a dialog
                    // confirmation before anything is deleted.
                    confirmRemove.Click += (_, _) => run();
                    confirm.Children.Add(confirmRemove);
                    var keep = new Button { Classes = { "secondary" }, Content = "Keep" };
                    // Keep swaps back without running anything.
                    keep.Click += (_, _) =>
                    {
                        confirm.IsVisible = false;
                        actionWrap.IsVisible = true;
                    };
                    confirm.Children.Add(keep);
                    break;
                default:
                    // The catch-all case: any label not matched above, which for clip rows is Pin
                    // or Unpin, gets the pin tooltip.
                    var pinButton = new Button { Classes = { "secondary" }, Content = label };
                    pinButton.Click += (_, _) => run();
                    ToolTip.SetTip(pinButton, "Pinned clips are never removed by the team's clean-up");
                    actionWrap.Children.Add(pinButton);
                    break;
            }
        }

        side.Children.Add(actionWrap);
        side.Children.Add(confirm);
        grid.Children.Add(meta);
        grid.Children.Add(side);
        return card;
    }

    private async Task DownloadAsync(WorkspaceClipSummary clip)
    {
        if (_team is null || _busy)
        {
            return;
        }

        _busy = true;
        try
        {
            var path = await _team.DownloadAsync(clip);
            // Any non-null path counts as success. The path is joined to the clips folder, though
            // Path.Combine returns it unchanged if it is already absolute.
            switch ((path, _team.ErrorMessage))
            {
                case (not null, _):
                    ReportStatus("Saved to " + Path.Combine(
                        _services!.Settings.Current.ClipFolder, path));
                    break;
                default:
                    // Without a path, the service error wins; otherwise the clip is assumed to be
                    // gone from the library.
                    ReportStatus(
                        _team.ErrorMessage ?? $"{clip.OriginalName} is no longer there.", true);
                    break;
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ShareClipAsync(WorkspaceClipSummary clip)
    {
        if (_team is null)
        {
            return;
        }

        // Has no busy guard, so sharing can run during a refresh or download.
        var link = await _team.ShareAsync(clip);
        if (link is null)
        {
            ReportStatus(_team.ErrorMessage ?? "Share didn't come back with a link.", true);
            return;
        }

        // The link goes straight to the clipboard, and the status names the clip that came back
        // with the link.
        await _services!.Clipboard.SetTextAsync(link.Url);
        ReportStatus($"Copied a review link for {link.Name}.");
    }

    private async Task FlipPinAsync(WorkspaceClipSummary clip)
    {
        if (_team is null)
        {
            return;
        }

        // The message is chosen from the pinned state read before the call, and it is shown
        // whatever the service call returned.
        if (clip.Pinned)
        {
            await _team.UnpinAsync(clip);
            ReportStatus($"{clip.OriginalName} is back on the timer.");
        }
        else
        {
            await _team.PinAsync(clip);
            ReportStatus($"{clip.OriginalName} is pinned — it'll stay put.");
        }
    }

    private async Task RemoveAsync(WorkspaceClipSummary clip)
    {
        if (_team is null)
        {
            return;
        }

        if (!await _services!.Dialogs.ConfirmDangerAsync(
                "Remove from the team library?",
                $"{clip.OriginalName} will be taken out for everyone on the team, "
                + "together with its review links. Your own copy on this machine is "
                + "unaffected."))
        {
            return;
        }

        // Success is only reported when the service returns true; otherwise the status is left as
        // it is.
        if (await _team.RemoveAsync(clip))
        {
            ReportStatus($"Removed {clip.OriginalName} from the team library.");
        }
    }

    private async Task CopyLinkAsync()
    {
        // Does nothing when no page-wide link is set.
        if (_openUrl is not null && _services is not null)
        {
            await _services.Clipboard.SetTextAsync(_openUrl);
        }
    }

    private void OpenTeamFolder()
    {
        if (_team is null || _services is null)
        {
            return;
        }

        var path = _team.TeamFolder;
        // Reveals the team folder when it exists. Otherwise it falls back to opening the clips
        // folder in the shell, and to a hint when that is missing too.
        if (File.Exists(path) || Directory.Exists(path))
        {
            PlatformGlue.Reveal(path);
            return;
        }

        var clips = _services.Settings.Current.ClipFolder;
        if (Directory.Exists(clips))
        {
            Process.Start(new ProcessStartInfo(clips) { UseShellExecute = true });
        }
        else
        {
            ReportStatus("Nothing downloaded yet — use Download on a clip to open it here.");
        }
    }

    // Put this page behind the Motion Transfer ingest: never subscribe somebody
    // whom it won't be able to sign in.
    private async Task SubscribeAsync()
    {
        if (_services is null)
        {
            return;
        }

        if (!_services.Auth.IsSignedIn)
        {
            // The return value only decides whether the hint below is shown; either way
            // subscribing does not go ahead while signed out.
            if (!await _services.Dialogs.ConfirmAsync(
                    "Sign in first to keep the shared Sheets updated.",
                    "Subscribing hands Motion Transfer your team's token so it can refresh "
                    + "the linked Google Sheets on its own. Open the Workspace tab to sign in.",
                    "Not now"))
            {
                return;
            }

            ReportStatus("Open the Library tab to sign in first.");
            return;
        }

        try
        {
            // Any failure is written to the service log and shown as a red status, leaving the
            // page usable.
            await _services.MotionSheets.SubscribeAsync(_services.Auth);
            ReportStatus(
                "Keeping the shared Sheets updated — turn it off from Settings any time.");
        }
        catch (Exception ex)
        {
            ServiceLog.Line("team page: Motion Transfer", ex.Message);
            ReportStatus("That didn't go through. " + ex.Message, true);
        }
    }

    private void OpenMotionTransfer()
    {
        if (_services is null)
        {
            return;
        }

        var folder = _services.MotionSheets.SubscriberPath;
        switch (folder)
        {
            // A path that is set but no longer on disk is treated the same as no path.
            case not null when Directory.Exists(folder):
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                ReportStatus("Keeping the shared Sheets updated.");
                break;
            default:
                ReportStatus("Motion Transfer isn't installed on this machine.", true);
                break;
        }
    }

    private void OpenStatus(string? message, bool isError)
    {
        // Clears inline runs first so earlier formatted content does not stay alongside the new
        // plain text.
        StatusNote.Inlines?.Clear();
        StatusNote.Text = message ?? string.Empty;
        // Errors use the danger brush and plain notes the soft ink brush; both are looked up from
        // resources on each call.
        StatusNote.Foreground = (Avalonia.Media.IBrush?)(isError
            ? this.FindResource("DangerBrush")
            : this.FindResource("InkSoftBrush"));
    }

    private void ReportStatus(string message, bool isError = false)
    {
        OpenStatus(message, isError);
    }

    /// <summary>
    /// Sizes from 1 MiB up show as MB, smaller ones as kB, with at most one decimal: 1572864 gives
    /// "1.5 MB", 2048 gives "2 kB", 500 gives "0.5 kB".
    /// </summary>
    private static string ByteSize(long bytes) => bytes >= 1L << 20
        ? $"{bytes / (double)(1 << 20):0.#} MB"
        : $"{bytes / 1024.0:0.#} kB";
}
