using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// Looks for a newer RenroLor, downloads it, and puts it in.
///
/// <para>The check runs only when "check for updates" is on or the person
/// presses the button. The token is optional and is kept in protected form;
/// it is not shown again once saved.</para>
///
/// <para>Installing downloads the next release and unpacks it beside these
/// files. RenroLor then stops, the files are installed, and a restart is
/// requested. A failed download changes nothing.</para>
/// </summary>
public sealed class UpdatesViewModel : ObservableObject
{
    // ───── What the window is about ────────────────────────────────────────
    readonly DesktopSettings _desktop;
    readonly bool _live;
    UpdateRelease? _available;
    string _status;
    bool _statusIsError;
    bool _busy;
    string _repoInput;
    /// <summary>
    /// -1 means no fixed percentage, so ShowProgress hides it.
    /// </summary>
    double _progress = -1;

    internal UpdatesViewModel(DesktopSettings desktop, bool live)
    {
        _desktop = desktop;
        _live = live;
        _repoInput = desktop.UpdateRepo;
        _status = $"You have {CurrentVersion}.";

        CheckCommand = new RelayCommand(
            () => _ = CheckAsync(quiet: false), () => !Busy);
        InstallCommand = new RelayCommand(
            () => _ = InstallAvailableAsync(), () => !Busy && _available is not null);
        InstallFromZipCommand = new RelayCommand(
            () => _ = InstallFromZipAsync(), () => !Busy);
        SaveTokenCommand = new RelayCommand(SaveToken, () => TokenInput.Trim().Length > 0);
        RemoveTokenCommand = new RelayCommand(RemoveToken, () => HasToken);
        OpenReleaseCommand = new RelayCommand(() =>
        {
            // Nothing opens unless a release was found with a non-empty page URL.
            if (_available is { PageUrl.Length: > 0 } release)
            {
                Shell.Open(release.PageUrl);
            }
        });
    }

    /// <summary>Looks for a newer release now.</summary>
    public RelayCommand CheckCommand { get; }

    /// <summary>Downloads the release that was found, and installs it.</summary>
    public RelayCommand InstallCommand { get; }

    /// <summary>Picks up an update archive the person has already fetched.</summary>
    public RelayCommand InstallFromZipCommand { get; }

    /// <summary>Keeps the token that private updates travel with.</summary>
    public RelayCommand SaveTokenCommand { get; }

    /// <summary>Forgets the saved GitHub token.</summary>
    public RelayCommand RemoveTokenCommand { get; }

    /// <summary>Opens the release in a browser, for updating by hand.</summary>
    public RelayCommand OpenReleaseCommand { get; }

    /// <summary>Asks the person for an update archive; null when none was chosen.</summary>
    internal Func<Task<string?>>? PickZip { get; set; }

    /// <summary>Stops the engine ready for the install.</summary>
    internal Func<Task>? StopEngine { get; set; }

    /// <summary>Starts the engine again after a failed install.</summary>
    internal Func<Task>? StartEngine { get; set; }

    /// <summary>Asks for a restart once the update is in place.</summary>
    internal event Action? RestartRequested;

    /// <summary>Fires when a newer release is found.</summary>
    internal event Action<UpdateRelease>? UpdateFound;

    #region What the Settings window shows -----------------------------------

    /// <summary>This build's version.</summary>
    public string CurrentVersion =>
        $"v{UpdateFeed.CurrentVersion}";

    /// <summary>Check for a new release once, when RenroLor starts.</summary>
    public bool CheckOnStart
    {
        get => _desktop.CheckForUpdates;
        set
        {
            if (_desktop.CheckForUpdates == value)
            {
                return;
            }

            _desktop.CheckForUpdates = value;
            // The change is raised even if saving failed, so the window shows the preference in
            // effect.
            TrySaveDesktop();
            Raise(nameof(CheckOnStart));
        }
    }

    /// <summary>The update repository, in the OWNER/REPO form.</summary>
    public string RepoInput
    {
        get => _repoInput;
        set
        {
            // Set returns false when the text is unchanged. An invalid repository stays in the box
            // but is not saved, so the setting keeps its last valid value. An empty entry is saved
            // and means the default.
            if (!Set(ref _repoInput, value ?? "", nameof(RepoInput)))
            {
                return;
            }

            string repo = _repoInput.Trim();
            if (repo.Length > 0 && !IsRepo(repo))
            {
                return;
            }

            _desktop.UpdateRepo = repo;
            TrySaveDesktop();
            Raise(nameof(RepoShown));
        }
    }

    /// <summary>The repository actually asked, with the default where none is given.</summary>
    public string RepoShown
    {
        get
        {
            string repo = _desktop.UpdateRepo;
            // Empty or whitespace falls back to UpdateFeed.DefaultRepo.
            return string.IsNullOrWhiteSpace(repo) ? UpdateFeed.DefaultRepo : repo;
        }
    }

    /// <summary>Types a GitHub token in before it is first saved.</summary>
    public string TokenInput
    {
        get => _tokenInput;
        set
        {
            if (Set(ref _tokenInput, value ?? "", nameof(TokenInput)))
            {
                SaveTokenCommand.NotifyCanExecuteChanged();
            }
        }
    }

    string _tokenInput = "";

    /// <summary>Whether a token is kept, without ever showing it.</summary>
    public bool HasToken => _desktop.UpdateToken.Length > 0;

    /// <summary>The place to type a token, while none is kept.</summary>
    public bool ShowTokenBox => !HasToken;

    /// <summary>Whether a release has been found past this version.</summary>
    public bool HasUpdate => _available is not null;

    /// <summary>The release found past this version.</summary>
    public string? AvailableTitle =>
        _available is null ? null : $"RenroLor {_available.Version} is ready to install";

    /// <summary>The entries of the release found past this version.</summary>
    public string? AvailableNotes
    {
        get
        {
            string? notes = _available?.Notes;

            // Null or empty notes give null, so nothing is shown.
            return notes is null or "" ? null : Summarize(notes);
        }
    }

    /// <summary>What the last check or install said, for the person to read.</summary>
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value, nameof(Status));
    }

    /// <summary>Whether the status line says something went wrong.</summary>
    public bool StatusIsError
    {
        get => _statusIsError;
        private set => Set(ref _statusIsError, value, nameof(StatusIsError));
    }

    /// <summary>Whether a check or a download is running.</summary>
    public bool Busy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value, nameof(Busy)))
            {
                return;
            }

            // Each command re-reads its CanExecute when Busy flips.
            CheckCommand.NotifyCanExecuteChanged();
            InstallCommand.NotifyCanExecuteChanged();
            InstallFromZipCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>The download's progress, from 0 to 1, or below 0 when it is not fixed.</summary>
    public double Progress
    {
        get => _progress;
        private set
        {
            if (Set(ref _progress, value, nameof(Progress)))
            {
                Raise(nameof(ShowProgress));
            }
        }
    }

    /// <summary>Whether the download's percentage is worth showing.</summary>
    public bool ShowProgress => _progress >= 0;

    #endregion Settings

    #region Unwinding an update that was left half done ----------------------

    static string UpdatesDir => Path.Combine(AppPaths.DataDir, "updates");

    /// <summary>Clears what an earlier update left behind, then checks when asked to.</summary>
    internal void OnStarted()
    {
        if (!_live)
        {
            return;
        }

        // Leftovers beside the program are cleared before the download folder is deleted.
        UpdateInstaller.CleanUp(AppContext.BaseDirectory);

        try
        {
            if (Directory.Exists(UpdatesDir))
            {
                Directory.Delete(UpdatesDir, true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // leftover downloads are cleared on a later start
        }

        // A quiet check after this only replaces the status if it finds a release.
        if (Program.StartedAfterUpdate)
        {
            SetStatus($"Updated to {CurrentVersion}.", error: false);
        }

        if (CheckOnStart)
        {
            _ = CheckAsync(quiet: true);
        }
    }

    #endregion Unwinding

    void TrySaveDesktop()
    {
        // When not live, preferences change in memory but nothing is written.
        if (!_live)
        {
            return;
        }

        try
        {
            _desktop.Save();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // the preference applies now; it is kept once the disk allows it
        }
    }

    #region Finding, downloading, installing ----------------------------------

    CancellationTokenSource? _work;

    /// <summary>Looks on GitHub for a release past this version.</summary>
    /// <param name="quiet">When asked on start, nothing is said unless there is news.</param>
    internal async Task CheckAsync(bool quiet)
    {
        // One check or install runs at a time. A start-up check is skipped if another is already
        // running. When not live, nothing touches the network.
        if (Busy || !_live)
        {
            return;
        }

        Busy = true;

        // A quiet check says nothing while looking, on no result, or on failure. A found release
        // is always announced.
        if (!quiet)
        {
            SetStatus("Looking for updates…", error: false);
        }

        try
        {
            UpdateRelease? release = await UpdateFeed.CheckAsync(
                RepoShown, Token(), CancellationToken.None);

            // A null result clears a release found earlier and disables InstallCommand.
            SetAvailable(release);

            if (release is null)
            {
                if (!quiet)
                {
                    SetStatus($"You have the latest version, {CurrentVersion}.", error: false);
                }
            }
            else
            {
                SetStatus($"{release.Version} is out. You have {CurrentVersion}.", error: false);
                UpdateFound?.Invoke(release);
            }
        }
        catch (UpdateException exception)
        {
            if (!quiet)
            {
                SetStatus(exception.Message, error: true);
            }
        }
        catch (Exception exception) when (exception is TaskCanceledException or
                                              System.Text.Json.JsonException)
        {
            if (!quiet)
            {
                SetStatus(
                    "GitHub didn't answer properly. Try again in a minute.",
                    error: true);
            }
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Downloads the found release and installs it.</summary>
    async Task InstallAvailableAsync()
    {
        UpdateRelease? release = _available;
        // The release is held in a local copy, so a later check that clears _available cannot
        // change what this install downloads.
        if (release is null || Busy)
        {
            return;
        }

        Busy = true;

        try
        {
            // The archive lands under UpdatesDir, which is removed on the next start, whether or
            // not the install worked.
            string zip = Path.Combine(UpdatesDir, release.AssetName);

            SetStatus($"Downloading {release.Version}…", error: false);
            Progress = 0;

            // Each report is posted to the UI thread before the bound Progress property is set.
            var progress = new Progress<double>(
                p => Dispatcher.UIThread.Post(() => Progress = p));

            await UpdateFeed.DownloadAsync(release, Token(), zip, progress, CancellationToken.None);
            // Going back to -1 hides the percentage while unpacking and installing.
            Progress = -1;

            await InstallZipAsync(zip, release.Version);
        }
        catch (UpdateException exception)
        {
            SetStatus(exception.Message, error: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                              TaskCanceledException)
        {
            SetStatus($"The update couldn't be installed: {exception.Message}", error: true);
        }
        finally
        {
            Progress = -1;
            Busy = false;
        }
    }

    /// <summary>Installs an archive fetched by hand.</summary>
    async Task InstallFromZipAsync()
    {
        if (Busy || PickZip is null)
        {
            return; // no archive asked for, or the window is occupied
        }

        string? zip = await PickZip();
        if (zip is null)
        {
            return; // the person closed the dialog
        }

        // Busy is set only after the dialog closes, so a cancelled pick leaves nothing to reset.
        Busy = true;

        try
        {
            await InstallZipAsync(zip, expected: null);
        }
        catch (UpdateException exception)
        {
            SetStatus(exception.Message, error: true);
        }
        catch (Exception exception) when (exception is IOException or
                                              UnauthorizedAccessException)
        {
            SetStatus($"The update couldn't be installed: {exception.Message}", error: true);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Unpacks the archive, stops the engine and installs the unpacked files.
    /// </summary>
    /// <param name="expected">The version the release said it holds, when one
    /// was downloaded rather than chosen — so a mismatched download is refused.</param>
    async Task InstallZipAsync(string zip, Version? expected)
    {
        string staging = Path.Combine(UpdatesDir, "staged");

        SetStatus("Unpacking the update…", error: false);
        string unpacked;

        {
            // Unpacking runs off the UI thread. The staging folder sits under UpdatesDir, which
            // OnStarted deletes on the next start.
            unpacked = await Task.Run(() => UpdateInstaller.Unpack(zip, staging));
            Version? found = UpdateInstaller.VersionOf(Path.Combine(unpacked, "RenroLor.exe"));

            // A null version means it could not be read from the unpacked RenroLor.exe. Both
            // checks are then skipped rather than refusing the archive.
            if (expected is not null && found is not null && found != expected)
            {
                throw new UpdateException(
                    $"The download holds {found}, not {expected}. Try again, " +
                    "or install it from a zip.");
            }

            // Only a hand-picked archive is compared with this build. An equal version passes, so
            // the same build can be put in again.
            if (expected is null && found is not null && found < UpdateFeed.CurrentVersion)
            {
                throw new UpdateException(
                    $"That zip is {found}, older than the {CurrentVersion} you have.");
            }

            SetStatus($"Installing… RenroLor restarts in a moment.", error: false);

            // The engine is stopped only once both version checks have passed, so a refused
            // archive leaves it running and nothing changed.
            if (StopEngine is not null)
            {
                await StopEngine();
            }

            try
            {
                // If installing fails, the engine is started again before the error goes on to the
                // caller, which shows it. RestartRequested is then never raised, so RenroLor keeps
                // running on the old files.
                await Task.Run(() => UpdateInstaller.Install(unpacked, AppContext.BaseDirectory));
            }
            catch
            {
                if (StartEngine is not null)
                {
                    await StartEngine();
                }
                throw;
            }
        }

        // This is reached only when Install returned without throwing.
        RestartRequested?.Invoke();
    }

    void SetAvailable(UpdateRelease? release)
    {
        _available = release;
        Raise(nameof(HasUpdate));
        Raise(nameof(AvailableTitle));
        Raise(nameof(AvailableNotes));
        InstallCommand.NotifyCanExecuteChanged();
    }

    void SaveToken()
    {
        try
        {
            // If protecting fails, nothing is stored and the typed token stays in the box for
            // another try.
            _desktop.UpdateToken = UpdateToken.Protect(TokenInput.Trim());
        }
        catch (CryptographicException exception)
        {
            SetStatus($"Couldn't keep the token: {exception.Message}", error: true);
            return;
        }

        // The plain token is cleared from the box once protected. The setter also disables
        // SaveTokenCommand.
        TokenInput = "";
        TrySaveDesktop();
        RaiseToken();
        SetStatus("Token saved. Looking for updates with it…", error: false);
        // If a check is already running, this call returns and the "Token saved" status stays.
        _ = CheckAsync(quiet: false);
    }

    void RemoveToken()
    {
        // An empty string is what HasToken reads as no token kept.
        _desktop.UpdateToken = "";
        TrySaveDesktop();
        RaiseToken();
        SetStatus("Token removed from this PC.", error: false);
    }

    void RaiseToken()
    {
        Raise(nameof(HasToken));
        Raise(nameof(ShowTokenBox));
        RemoveTokenCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The saved token, unprotected for use.</summary>
    string Token() => UpdateToken.Unprotect(_desktop.UpdateToken);

    void SetStatus(string text, bool error)
    {
        Status = text;
        StatusIsError = error;
    }

    #endregion Update

    /// <summary>Whether a string is OWNER/REPO.</summary>
    internal static bool IsRepo(string text)
    {
        // Example: "a/b" passes. "a/b/c" has three parts and fails. "/b" fails because one part is
        // empty. "a b/c" fails because of the space.
        string[] parts = text.Split('/');
        return parts.Length == 2
               && parts.All(
                   p => p.Length > 0 &&
                        p.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'));
    }

    /// <summary>The first few entries of a release's notes, for the update window.</summary>
    internal static string Summarize(string notes)
    {
        // Only trimmed lines starting with "- " count. A line that opens in bold gives just the
        // bold text, minus trailing dots, and is not shortened. Other lines are cut to 80
        // characters plus "…". At most 6 entries are joined with " · ".
        var entries = notes.Replace("\r", "")
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("- ", StringComparison.Ordinal))
            .Select(
                l =>
                {
                    string text = l[2..];
                    if (text.StartsWith("**", StringComparison.Ordinal))
                    {
                        int end = text.IndexOf("**", 2, StringComparison.Ordinal);
                        // end > 2 requires non-empty bold text, so "- ****x" falls through to the
                        // plain-text branch.
                        if (end > 2)
                        {
                            return text[2..end].TrimEnd('.');
                        }
                    }
                    return text.Length > 80 ? text[..80] + "…" : text;
                })
            .Take(6)
            .ToList();

        return string.Join(" · ", entries);
    }
}
