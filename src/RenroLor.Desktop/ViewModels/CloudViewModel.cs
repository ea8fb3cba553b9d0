using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Cloud;
using RenroLor.Desktop.Services.Squad;

namespace RenroLor.Desktop.ViewModels;

/// <summary>The Cloud page: creating an account and signing in, the account itself, and uploading
/// clips to the cloud one at a time, each prepared as a copy first.</summary>
public sealed class CloudViewModel : ObservableObject
{
    private const string Site = "https://elvinix.github.io/RenroLor/";
    private const int MinPassword = 8;

    /// <summary>What a form says when its age box isn't ticked.</summary>
    private const string AgeText =
        "Tick the box to say you're 13 or older (16 in the EU and UK). RenroLor accounts are for them.";

    private readonly MainViewModel _main;
    private readonly DesktopSettings _desktop;
    private CloudApi? _api;
    private CloudAccount? _account;
    private string _token = "";

    // Each step's own boxes, so nothing you type for one is left in another.
    private string _codeInput = "";
    private string _nameInput = "";
    private string _emailInput = "";
    private string _passwordInput = "";
    private string _signInEmail = "";
    private string _signInPassword = "";
    private string? _googleState;
    private DateTimeOffset _googleUntil;
    private string _handleInput = "";
    private bool _busy;
    private string? _message;
    private bool _messageIsError;
    private string? _linkCode;
    private string? _uploadStatus;
    private readonly Queue<(ClipItemViewModel Clip, bool Copy)> _queue = new();
    private readonly HashSet<string> _queued = new(StringComparer.OrdinalIgnoreCase);
    private bool _uploading;
    private bool _confirmSignOut;
    private bool _oldEnough;
    private bool _confirmDelete;
    private string _deletePassword = "";
    private string _deleteConfirmText = "";

    public ObservableCollection<CloudClipRow> Clips { get; } = [];

    internal CloudViewModel(MainViewModel main, DesktopSettings desktop)
    {
        _main = main;
        _desktop = desktop;
        _nameInput = Settings.Name.Length > 0
            ? Settings.Name
            : desktop.Squad.PlayerName.Length > 0 ? desktop.Squad.PlayerName : Environment.UserName;
        _handleInput = Settings.Handle;

        CreateCommand = new RelayCommand(() => _ = CreateAsync(), () => !IsBusy);
        SignInCommand = new RelayCommand(() => _ = SignInAsync(), () => !IsBusy);
        SignInWithEmailCommand = new RelayCommand(() => _ = SignInWithEmailAsync(), () => !IsBusy);
        ForgotPasswordCommand = new RelayCommand(() => _ = ForgotPasswordAsync(), () => !IsBusy);
        GoogleCommand = new RelayCommand(() => StartGoogle(false), () => !IsBusy);
        GoogleSignUpCommand = new RelayCommand(() => StartGoogle(true), () => !IsBusy);
        SignOutCommand = new RelayCommand(() => ConfirmSignOut = true);
        CancelSignOutCommand = new RelayCommand(() => ConfirmSignOut = false);
        ConfirmSignOutCommand = new RelayCommand(SignOut);
        DeleteAccountCommand = new RelayCommand(() => ConfirmDelete = true);
        CancelDeleteCommand = new RelayCommand(() => ConfirmDelete = false);
        ConfirmDeleteCommand = new RelayCommand(() => _ = DeleteAccountAsync(), () => !IsBusy);
        OpenTermsCommand = new RelayCommand(() => Shell.Open("https://elvinix.github.io/RenroLor/terms"));
        OpenPrivacyCommand = new RelayCommand(() => Shell.Open("https://elvinix.github.io/RenroLor/privacy"));
        SaveProfileCommand = new RelayCommand(() => _ = SaveProfileAsync(), () => !IsBusy);
        CopyProfileCommand = new RelayCommand(() => _ = CopyAsync(ProfileLink, "Profile link copied"));
        OpenProfileCommand = new RelayCommand(() => { if (HasProfile) Shell.Open(ProfileLink); });
        MakeLinkCodeCommand = new RelayCommand(() => _ = MakeLinkCodeAsync(), () => !IsBusy);
        OpenHubCommand = new RelayCommand(() => _ = OpenHubAsync(), () => !IsBusy);
        RefreshCommand = new RelayCommand(() => _ = RefreshAsync());
        main.Plan.PlanChanged += plan => _ = SyncPlanAsync();

        if (main.IsLive && Settings.SignedIn) Start();
    }

    internal CloudSettings Settings => _desktop.Cloud;

    public RelayCommand CreateCommand { get; }
    public RelayCommand SignInCommand { get; }
    public RelayCommand SignInWithEmailCommand { get; }
    public RelayCommand ForgotPasswordCommand { get; }
    public RelayCommand GoogleCommand { get; }
    public RelayCommand GoogleSignUpCommand { get; }
    public RelayCommand DeleteAccountCommand { get; }
    public RelayCommand CancelDeleteCommand { get; }
    public RelayCommand ConfirmDeleteCommand { get; }
    public RelayCommand OpenTermsCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public RelayCommand CancelSignOutCommand { get; }
    public RelayCommand ConfirmSignOutCommand { get; }
    public RelayCommand SaveProfileCommand { get; }
    public RelayCommand CopyProfileCommand { get; }
    public RelayCommand OpenProfileCommand { get; }
    public RelayCommand MakeLinkCodeCommand { get; }
    public RelayCommand OpenHubCommand { get; }
    public RelayCommand RefreshCommand { get; }

    public bool SignedIn => Settings.SignedIn;
    public bool NotSignedIn => !Settings.SignedIn;

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value)) return;
            CreateCommand.NotifyCanExecuteChanged();
            SignInCommand.NotifyCanExecuteChanged();
            SignInWithEmailCommand.NotifyCanExecuteChanged();
            ForgotPasswordCommand.NotifyCanExecuteChanged();
            GoogleCommand.NotifyCanExecuteChanged();
            GoogleSignUpCommand.NotifyCanExecuteChanged();
            ConfirmDeleteCommand.NotifyCanExecuteChanged();
            SaveProfileCommand.NotifyCanExecuteChanged();
            MakeLinkCodeCommand.NotifyCanExecuteChanged();
            OpenHubCommand.NotifyCanExecuteChanged();
        }
    }

    public string? Message
    {
        get => _message;
        private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); }
    }

    public bool HasMessage => _message is not null;

    public bool MessageIsError
    {
        get => _messageIsError;
        private set => Set(ref _messageIsError, value);
    }

    public string NameInput { get => _nameInput; set => Set(ref _nameInput, value ?? ""); }
    public string CodeInput { get => _codeInput; set => Set(ref _codeInput, value ?? ""); }
    public string EmailInput { get => _emailInput; set => Set(ref _emailInput, value ?? ""); }
    public string PasswordInput { get => _passwordInput; set => Set(ref _passwordInput, value ?? ""); }
    public string SignInEmail { get => _signInEmail; set => Set(ref _signInEmail, value ?? ""); }
    public string SignInPassword { get => _signInPassword; set => Set(ref _signInPassword, value ?? ""); }
    public bool OldEnoughInput { get => _oldEnough; set => Set(ref _oldEnough, value); }

    /// <summary>The account's email with what it means, read from the account itself. Empty while
    /// there's no account, so the page shows nothing rather than a line with the words missing.</summary>
    public string EmailText => _account switch
    {
        null => "",
        { Email: null } => "No email yet. Add one on the hub so you can sign in with it.",
        { EmailVerified: false } a => a.Email + ", not confirmed yet. Open the link we emailed you.",
        { Google: true } a => a.Email + " · Sign in with Google is on",
        var a => a.Email,
    };
    public string HandleInput { get => _handleInput; set => Set(ref _handleInput, value ?? ""); }

    /// <summary>The address of the online service the cloud library lives on, saved with the
    /// desktop settings.</summary>
    public string ServerAddress
    {
        get => _desktop.OnlineServer;
        set
        {
            if (_desktop.OnlineServer == (value ?? "").Trim()) return;
            _desktop.OnlineServer = (value ?? "").Trim();
            _main.SaveDesktopSettingsSoon();
            Raise(nameof(ServerAddress));
            Raise(nameof(NeedsServer));
        }
    }

    public string ServerHint => Online.BuiltInServer.Length > 0 ? Online.BuiltInServer : "https://renrolor.<you>.workers.dev";
    public bool NeedsServer => Online.ServerUrl(_desktop).Length == 0;

    public string AccountName => _account?.Name ?? Settings.Name;

    /// <summary>The plan line of the account page, with the account's role in front when it has one,
    /// or the empty string while there's no account yet.</summary>
    public string PlanLabel => _account is { } a
        ? $"{(a.RoleLabel is { } r ? $"{r} · " : "")}{a.PlanLabel} plan" : "";

    /// <summary>How much of the library is used, as the account counts it.</summary>
    public string StorageText => _account is { Limit: > 0 } a
        ? $"{Format.Bytes(a.Used)} of {Format.Bytes(a.Limit)} used" : "";

    /// <summary>Percent of the library used, capped at full, for the page's bar.</summary>
    public double StorageFraction => _account is { Limit: > 0 } a
        ? Math.Clamp((double)a.Used / a.Limit, 0, 1) * 100 : 0;

    public string ClipsText => _account is { } a
        ? a.Clips == 1 ? "1 clip in the cloud" : $"{a.Clips} clips in the cloud" : "";

    /// <summary>The account's profile page, from its username. Empty while there's no account, or
    /// one that has no username, so nothing is copied or opened that doesn't resolve.</summary>
    public string ProfileLink
    {
        get
        {
            if (_api is null) return "";
            var name = _account?.Handle ?? Settings.Handle;
            return name is { Length: > 0 } ? _api.ProfileLink(name) : "";
        }
    }

    public bool HasProfile => ProfileLink.Length > 0;

    /// <summary>When a name change is allowed again, read to the user, or how often it can be
    /// changed when there's no wait.</summary>
    public string HandleLimitText => _account?.HandleChangeAt is { } at && at > DateTimeOffset.UtcNow
        ? $"You can change your username again on {at.ToLocalTime():MMMM d}." : "You can change it once a month on Free, or once a week with Pro or Ultra.";

    /// <summary>The code that signs another PC in as this account.</summary>
    public string? LinkCode
    {
        get => _linkCode;
        private set { if (Set(ref _linkCode, value)) Raise(nameof(HasLinkCode)); }
    }

    public bool HasLinkCode => _linkCode is not null;

    /// <summary>The visibility new uploads get. It applies to the clips uploaded from now on; the
    /// ones already in the cloud keep theirs.</summary>
    public bool DefaultUnlisted
    {
        get => Settings.DefaultVisibility == "unlisted";
        set { if (value) SetDefault("unlisted"); }
    }
    public bool DefaultPublic
    {
        get => Settings.DefaultVisibility == "public";
        set { if (value) SetDefault("public"); }
    }
    public bool DefaultPrivate
    {
        get => Settings.DefaultVisibility == "private";
        set { if (value) SetDefault("private"); }
    }

    public string DefaultCaption => Settings.DefaultVisibility switch
    {
        "public" => "Anyone with the link can watch, and the clip is listed on your profile and in the hub.",
        "private" => "Kept in the cloud as a backup. Its link plays for no one.",
        _ => "Anyone with the link can watch. It isn't listed anywhere.",
    };

    public bool HasBadge => _account?.BadgeLabel is not null;
    public string BadgeText => _account?.BadgeLabel is { } b ? $"Show my {b} badge" : "";

    /// <summary>Whether the account's badge shows on its clips and profile. The change shows on
    /// screen at once and is undone if the cloud can't save it.</summary>
    public bool ShowBadge
    {
        get => _account is { } a && !a.HideBadge;
        set
        {
            if (_api is not { } api || _account is not { } a || a.HideBadge == !value) return;
            _account = a with { HideBadge = !value };
            Raise(nameof(ShowBadge));
            _ = SetBadgeAsync(api, !value);
        }
    }

    /// <summary>Saves the badge toggle, undoing it on screen if the cloud can't.</summary>
    private async Task SetBadgeAsync(CloudApi api, bool hidden)
    {
        try
        {
            _account = await api.SetBadgeHiddenAsync(Settings.AccountId, _token, hidden);
            _main.ShowToast(hidden ? "Your badge is hidden" : "Your badge shows again");
        }
        catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException)
        {
            if (_account is { } a) _account = a with { HideBadge = !hidden };   // the change didn't save
            Fail(ex.Message);
        }
        Raise(nameof(ShowBadge));
    }

    /// <summary>Whether clips are added to the cloud as they're starred. Off keeps the old behaviour:
    /// only the Share button puts one up. Turning it on also uploads the clips already starred, so
    /// nothing is left out of the cloud by the order things were done in.</summary>
    public bool SyncStarred
    {
        get => Settings.SyncStarred;
        set
        {
            if (Settings.SyncStarred == value) return;
            Settings.SyncStarred = value;
            _main.SaveDesktopSettingsSoon();
            Raise(nameof(SyncStarred));
            if (value) QueueStarred();
        }
    }

    /// <summary>What the queue is working on, for the account page: which clip goes up next and how
    /// far in the copy is. Null while nothing is uploading, so the page shows nothing rather than an
    /// empty line.</summary>
    public string? UploadStatus
    {
        get => _uploadStatus;
        private set { if (Set(ref _uploadStatus, value)) Raise(nameof(IsUploading)); }
    }

    public bool IsUploading => _uploadStatus is not null;

    public bool HasClips => Clips.Count > 0;
    public bool HasNoClips => Clips.Count == 0;

    /// <summary>True while Sign out is waiting on the second press.</summary>
    public bool ConfirmSignOut
    {
        get => _confirmSignOut;
        private set { if (Set(ref _confirmSignOut, value)) Raise(nameof(NotConfirmingSignOut)); }
    }

    public bool NotConfirmingSignOut => !_confirmSignOut;

    /// <summary>True while Delete my account is waiting on its second press, with the form open.
    /// Opening or closing the form clears what was typed in it.</summary>
    public bool ConfirmDelete
    {
        get => _confirmDelete;
        private set
        {
            if (!Set(ref _confirmDelete, value)) return;
            Raise(nameof(NotConfirmingDelete));
            DeletePassword = "";
            DeleteConfirmText = "";
        }
    }

    public bool NotConfirmingDelete => !_confirmDelete;

    /// <summary>An account that got in with Google has no password on it, so asking for one here would
    /// lock it away forever.</summary>
    public bool DeleteNeedsPassword => _account?.HasPassword ?? true;

    public string DeletePassword { get => _deletePassword; set => Set(ref _deletePassword, value ?? ""); }
    public string DeleteConfirmText { get => _deleteConfirmText; set => Set(ref _deleteConfirmText, value ?? ""); }

    /// <summary>Shows a signed-in account and its library without signing in, for previewing the
    /// page.</summary>
    internal void ShowSample(string server, CloudAccount account, IEnumerable<CloudClip> clips)
    {
        _api = new CloudApi(server);
        _account = account;
        Settings.AccountId = account.Id;
        Settings.Token = "preview";
        Settings.Name = account.Name;
        Settings.Handle = account.Handle ?? "";
        HandleInput = Settings.Handle;
        Clips.Clear();
        foreach (var clip in clips) Clips.Add(new CloudClipRow(clip, _api, this));
        RaiseAccount();
    }

    private async Task CreateAsync()
    {
        if (NameInput.Trim() is var name && (name.Length == 0 || name.Length > 32))
        { Fail("Pick a name of up to 32 characters. It's shown on your clips and profile."); return; }
        if (!EmailInput.Contains('@')) { Fail("Type your email. It's how you sign in on other PCs and get back in if you forget your password."); return; }
        if (PasswordInput.Length < MinPassword) { Fail($"Pick a password of at least {MinPassword} characters."); return; }
        if (!OldEnoughInput) { Fail(AgeText); return; }

        await RunAsync(async api =>
        {
            var (token, account) = await api.CreateAsync(NameInput.Trim(), EmailInput.Trim(), PasswordInput, Online.DeviceId(_desktop), true);
            SignedInAs(token, account);
            _main.ShowToast("Check " + account.Email + " for a link to confirm it");
        });
    }

    private async Task SignInWithEmailAsync()
    {
        if (SignInEmail.Trim().Length == 0 || SignInPassword.Length == 0)
        { Fail("Type the email and password of your RenroLor account."); return; }

        await RunAsync(async api =>
        {
            var (token, account) = await api.SignInWithPasswordAsync(SignInEmail.Trim(), SignInPassword, Online.DeviceId(_desktop));
            SignedInAs(token, account);
        });
    }

    private async Task ForgotPasswordAsync()
    {
        if (!SignInEmail.Contains('@')) { Fail("Type your account's email above, then press Forgot your password? again."); return; }

        await RunAsync(async api =>
        {
            await api.ForgotPasswordAsync(SignInEmail.Trim());
            MessageIsError = false;
            Message = "If " + SignInEmail.Trim() + " has an account, a link to reset its password is on its way. It works for 30 minutes.";
        });
    }

    /// <summary>Starts signing in with Google in the browser. The state made here is remembered for
    /// ten minutes, so a finished sign-in is only believed if it was started on this PC.</summary>
    private void StartGoogle(bool signUp)
    {
        var server = Online.ServerUrl(_desktop);
        if (server.Length == 0) { Fail("Add the address of RenroLor's online service first."); return; }
        if (signUp && !OldEnoughInput) { Fail(AgeText); return; }
        _googleState = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _googleUntil = DateTimeOffset.UtcNow.AddMinutes(10);   // a sign-in left that long in the browser has been abandoned
        MessageIsError = false;
        Message = "Finish signing in with Google in your browser. RenroLor opens again when it's done.";
        Shell.Open((_api ?? new CloudApi(server)).GoogleSignInLink(_googleState, signUp));
    }

    /// <summary>Reads a <c>cloud/signin/code</c> link and its state. The host counts as the path's
    /// first part, since a custom-scheme link puts it in the authority's place. Null for any other
    /// path.</summary>
    internal static (string Code, string State)? ReadSignInLink(Uri link)
    {
        var parts = (link.Host + link.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts is not ["cloud", "signin", var action]) return null;
        var state = link.Query.TrimStart('?').Split('&')
            .Select(p => p.Split('=', 2)).FirstOrDefault(p => p.Length == 2 && p[0] == "state")?[1] ?? "";
        return (Uri.UnescapeDataString(action), Uri.UnescapeDataString(state));
    }

    /// <summary>A finished Google sign-in, handed here by the protocol link, only believed if a
    /// sign-in was started on this PC with that same state. The comparison is constant-time, so the
    /// state can't be learned a character at a time.</summary>
    internal void CompleteGoogleSignIn(string code, string state)
    {
        var expected = _googleState;
        var fresh = expected is not null && DateTimeOffset.UtcNow < _googleUntil;
        _googleState = null;                                   // one answer each
        if (!fresh || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(state), System.Text.Encoding.UTF8.GetBytes(expected!)))
        { Fail("That sign-in link didn't come from a Google sign-in started on this PC. Press Sign in with Google here to start one."); return; }
        if (SignedIn) return;                                  // a different account is already here; don't trade it
        CodeInput = code;
        _ = SignInAsync();
    }

    /// <summary>Signs in with a code made on a PC that's already signed in, under "Link another
    /// PC".</summary>
    private async Task SignInAsync()
    {
        if (CodeInput.Trim().Length == 0) { Fail("On a PC that's signed in, press \"Link another PC\" on this page and type the code here."); return; }

        await RunAsync(async api =>
        {
            var (token, account) = await api.SignInAsync(CodeInput.Trim(), Online.DeviceId(_desktop));
            SignedInAs(token, account);
        });
    }

    private void SignedInAs(string token, CloudAccount account)
    {
        Settings.AccountId = account.Id;
        Settings.Token = Online.Protect(token);
        Settings.Name = account.Name;
        Settings.Handle = account.Handle ?? "";
        HandleInput = Settings.Handle;
        Settings.Uploaded.Clear();      // nothing of this account is here yet
        _main.SaveDesktopSettingsNow();
        CodeInput = "";
        PasswordInput = "";             // not left in a box
        SignInPassword = "";
        Message = null;
        Start(token: token);
        _main.AddActivity(ActivityKind.Info, "Signed in to the cloud library as " + account.Name);
    }

    /// <summary>Asks the cloud to take every clip and the account with it. The first press on Delete
    /// my account opens a form with its consequences; this runs on the second, behind the typed word
    /// and the account's password rather than a dialog anyone could click through.</summary>
    private async Task DeleteAccountAsync()
    {
        if (DeleteConfirmText.Trim() != "DELETE") { Fail("Type DELETE in capitals to delete your account."); return; }
        if (DeleteNeedsPassword && DeletePassword.Length == 0) { Fail("Type your password to delete your account."); return; }
        if (_api is not { } api) return;

        var name = Settings.Name;
        IsBusy = true;
        try
        {
            await api.DeleteAccountAsync(Settings.AccountId, _token, DeleteNeedsPassword ? DeletePassword : null);
            ConfirmDelete = false;
            SignOut();
            Message = "Your account is deleted, with its clips in the cloud, its links and its profile. "
                      + "The clips on this PC are still here.";
            _main.AddActivity(ActivityKind.Info, "Deleted the cloud account " + name);
            _main.ShowToast("Account deleted");
        }
        catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException)
        {
            Fail(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SignOut()
    {
        ConfirmSignOut = false;
        ConfirmDelete = false;
        Settings.SignOut();
        _main.SaveDesktopSettingsNow();
        _api = null;
        _token = "";
        _account = null;
        _queue.Clear();                 // nothing from the last account carries into the next sign-in
        _queued.Clear();
        Clips.Clear();
        LinkCode = null;
        Message = "Signed out. Your clips stay in the cloud; sign in again with your email and password.";
        MessageIsError = false;
        RaiseAccount();
    }

    /// <summary>Loads the account and its library.</summary>
    private void Start(string? token = null)
    {
        token ??= Online.Unprotect(Settings.Token);
        var server = Online.ServerUrl(_desktop);
        if (string.IsNullOrEmpty(token) || server.Length == 0)
        {
            Fail(server.Length == 0
                ? "Add the address of RenroLor's online service to reach your cloud library."
                : "This PC's cloud sign-in couldn't be read. Sign out and in again.");
            return;
        }
        _token = token;
        _api = new CloudApi(server);
        RaiseAccount();
        _ = RefreshAsync();
    }

    /// <summary>The account's library from the server.</summary>
    private async Task RefreshAsync()
    {
        if (_api is not { } api) return;
        try
        {
            var (clips, me) = await api.ClipsAsync(Settings.AccountId, _token);
            _account = me;
            RaiseAccount();

            var codes = clips.Select(c => c.Code).ToHashSet(StringComparer.Ordinal);
            foreach (var stale in Settings.Uploaded.Where(p => !codes.Contains(p.Value)).Select(p => p.Key).ToList())
                Settings.Uploaded.Remove(stale);

            Clips.Clear();
            foreach (var clip in clips) Clips.Add(new CloudClipRow(clip, api, this));
            RaiseAccount();     // the clip count is held here
        }
        catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>Moves the cloud account to the plan this PC's key pays for, when that's more than the
    /// account has.</summary>
    private async Task SyncPlanAsync()
    {
        if (_api is not { } api || _account is not { } account || _main.Plan.LicenseKey is not { } key) return;

        bool paidUpgrade = _main.Plan.IsSpecial
            ? account.PlanKey is null && (_main.Plan.ExtraStorage > 0 || Plans.FromId(account.Plan) < _main.Plan.Plan)
            : _main.Plan.IsPaid && Plans.FromId(account.Plan) < _main.Plan.Plan
              || account.PlanKey is null && _main.Plan.IsSupporter && _main.Plan.ExtraStorage > 0;
        if (!paidUpgrade)
            return;

        try
        {
            _account = await api.SetPlanAsync(Settings.AccountId, _token, key);
            RaiseAccount();
            _main.AddActivity(ActivityKind.Info,
                "Your cloud library is on " + _account.PlanLabel + " now: " + Format.Bytes(_account.Limit));
        }
        catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>The cloud's client while signed in, or null.</summary>
    internal CloudApi? Api => _api;
    /// <summary>The cloud session's token.</summary>
    internal string Token => _token;
    /// <summary>What the cloud holds for this account, or null while there's none.</summary>
    internal CloudAccount? Account => _account;

    private async Task SaveProfileAsync()
    {
        if (_api is not { } api) return;
        await RunAsync(async _ =>
        {
            var name = HandleInput.Trim().TrimStart('@');
            var account = await api.UpdateAccountAsync(Settings.AccountId, _token, null, name);
            _account = account;
            Settings.Handle = account.Handle ?? "";
            _main.SaveDesktopSettingsSoon();
            RaiseAccount();
            _main.ShowToast(Settings.Handle.Length > 0 ? "Your profile is at " + ProfileLink : "Profile turned off");
        });
    }

    private async Task MakeLinkCodeAsync()
    {
        if (_api is not { } api) return;
        await RunAsync(async _ =>
        {
            var code = await api.LinkCodeAsync(Settings.AccountId, _token);
            LinkCode = code;
        });
    }

    private async Task OpenHubAsync()
    {
        if (_api is not { } api) return;
        await RunAsync(async _ =>
        {
            var code = await api.LinkCodeAsync(Settings.AccountId, _token);
            Shell.Open(api.HubSignInLink(code));
        });
    }

    private async Task RunAsync(Func<CloudApi, Task> work)
    {
        var server = Online.ServerUrl(_desktop);
        if (server.Length == 0) { Fail("Add the address of RenroLor's online service first."); return; }
        IsBusy = true;
        Message = null;
        try
        {
            await work(_api ?? new CloudApi(server));
        }
        catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException)
        {
            Fail(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Fail(string text)
    {
        MessageIsError = true;
        Message = text;
    }

    private void SetDefault(string visibility)
    {
        if (Settings.DefaultVisibility == visibility) return;
        Settings.DefaultVisibility = visibility;
        _main.SaveDesktopSettingsSoon();
        Raise(nameof(DefaultUnlisted));
        Raise(nameof(DefaultPublic));
        Raise(nameof(DefaultPrivate));
        Raise(nameof(DefaultCaption));
    }

    internal async Task CopyAsync(string text, string done)
    {
        if (text.Length == 0) return;
        if (_main.Dialogs is { } dialogs && await dialogs.CopyTextAsync(text))
            _main.ShowToast(done);
        else
            _main.ShowToast("Couldn't put it on the clipboard.", true);
    }

    /// <summary>Raised after the account or its storage changes.</summary>
    internal event Action? AccountChanged;

    private void RaiseAccount()
    {
        AccountChanged?.Invoke();
        Raise(nameof(SignedIn));
        Raise(nameof(NotSignedIn));
        Raise(nameof(AccountName));
        Raise(nameof(EmailText));
        Raise(nameof(PlanLabel));
        Raise(nameof(StorageText));
        Raise(nameof(StorageFraction));
        Raise(nameof(ClipsText));
        Raise(nameof(ProfileLink));
        Raise(nameof(HasProfile));
        Raise(nameof(HandleLimitText));
        Raise(nameof(HasBadge));
        Raise(nameof(BadgeText));
        Raise(nameof(ShowBadge));
        Raise(nameof(HasClips));
        Raise(nameof(HasNoClips));
        Raise(nameof(DeleteNeedsPassword));
    }

    /// <summary>The share link for a clip this PC has already put up, or null.</summary>
    internal string? LinkFor(ClipItemViewModel clip)
    {
        if (_api is null || !Settings.Uploaded.TryGetValue(
                CloudApi.LocalId(clip.Path, clip.File.Bytes), out var code)) return null;
        return _api.ShareLink(code);
    }

    /// <summary>Copies a clip's share link, uploading the clip first when it isn't in the cloud yet.
    /// Not being signed in, or a clip too long for the plan, gets a toast instead.</summary>
    internal async Task CopyLinkAsync(ClipItemViewModel clip)
    {
        if (!SignedIn || _api is null)
        {
            _main.ShowToast("Sign in on the Cloud page to make share links.", true);
            _main.GoToCommand.Execute(Page.Cloud);
            return;
        }
        if (LinkFor(clip) is { } have)
        {
            await CopyAsync(have, "Link copied. It plays in any browser.");
            return;
        }
        if (TooLongText(clip) is { } tooLong)
        {
            _main.ShowToast(tooLong, true);
            return;
        }
        Queue(clip, copy: true);
    }

    /// <summary>Adds a clip to the cloud as it's starred, when the option is on, so playing it on
    /// another device, or getting its link later, doesn't mean waiting for the upload at that moment.
    /// Off, nothing happens: only the Share button puts one up. A clip already in the cloud, or one
    /// too long for the plan, is left alone rather than erroring for a setting the user didn't
    /// touch.</summary>
    internal void OnFavoriteChanged(ClipItemViewModel clip)
    {
        if (SignedIn && Settings.SyncStarred && clip.IsFavorite && LinkFor(clip) is null
                     && TooLongText(clip) is null)
            Queue(clip, copy: false);
    }

    /// <summary>Queues every starred clip that isn't in the cloud yet and fits the plan.</summary>
    private void QueueStarred()
    {
        foreach (var clip in _main.Clips.Where(c => c.IsFavorite && LinkFor(c) is null
                                                    && TooLongText(c) is null))
            Queue(clip, copy: false);
    }

    /// <summary>A clip's length for the cloud's limits: the file's duration, or the length its
    /// metadata records.</summary>
    private static double SecondsOf(ClipItemViewModel clip)
        => clip.File.Duration?.TotalSeconds ?? clip.File.Metadata?.Seconds ?? 0;

    /// <summary>Why a clip is too long to put in the cloud, worded for the plan holding it (below
    /// Ultra it says what buys longer), or null when it isn't.</summary>
    internal string? TooLongText(ClipItemViewModel clip)
    {
        var account = _account;
        int max = account?.MaxSeconds ?? 40;
        if (SecondsOf(clip) <= max + 1) return null;   // a little over is arriving through rounding
        string plan = account?.PlanLabel ?? "Free";
        string limit = max >= 60 ? $"{max / 60} minutes" : $"{max} seconds";
        return Plans.FromId(account?.Plan) != Plan.Ultra
            ? $"Your {plan} plan puts clips of up to {limit} in the cloud. Trim this one in the editor, or Pro and Ultra take longer ones."
            : $"Your {plan} plan puts clips of up to {limit} in the cloud. Trim this one in the editor to upload it.";
    }

    /// <summary>Adds a clip to the upload queue, skipping one already going up or waiting. A copy that
    /// asked for the link says that the moment it's made; a starring doesn't.</summary>
    private void Queue(ClipItemViewModel clip, bool copy)
    {
        if (!_queued.Add(clip.Path))
        {
            if (copy) _main.ShowToast("That clip is already on its way up. The link is copied when it's done.");
            return;
        }
        _queue.Enqueue((clip, copy));
        if (copy) _main.ShowToast("Uploading the clip for its link…");
        if (!_uploading) _ = RunQueueAsync();
    }

    /// <summary>Uploads the queue one clip at a time, until it's empty or the user signs out.</summary>
    private async Task RunQueueAsync()
    {
        _uploading = true;
        try
        {
            while (_queue.TryDequeue(out var job))
            {
                if (_api is not { } api) break;       // signed out part-way; what was sent stays there
                try
                {
                    var code = await UploadAsync(api, job.Clip);
                    if (job.Copy)
                        await CopyAsync(api.ShareLink(code), "Link copied. It plays in any browser, with the moments marked.");
                }
                catch (Exception ex) when (ex is SquadException or ShareFailedException or HttpRequestException
                    or IOException or TaskCanceledException or UnauthorizedAccessException)
                {
                    if (job.Copy)
                        _main.ShowToast("Couldn't upload the clip: " + ex.Message, true);
                    else
                        _main.AddActivity(ActivityKind.Warning,
                            "Couldn't sync a starred clip to the cloud: " + ex.Message);
                }
                _queued.Remove(job.Clip.Path);
            }
        }
        finally
        {
            _uploading = false;
            UploadStatus = null;
            _ = RefreshAsync();
        }
    }

    /// <summary>Uploads a clip (its capped copy, made first), returning its code. A clip already in
    /// the cloud, from any PC, is just asked for its link back.</summary>
    private async Task<string> UploadAsync(CloudApi api, ClipItemViewModel clip)
    {
        var meta = clip.File.Metadata;
        double seconds = SecondsOf(clip);
        if (TooLongText(clip) is { } tooLong) throw new ShareFailedException(tooLong);

        int lines = _account?.Lines ?? 1080;
        int limit = (int)Math.Max(8, (_account?.MaxClip ?? 100L * 1024 * 1024) / (1024 * 1024) * 9 / 10);
        bool watermark = _account?.Watermark ?? true;
        // The plan's resolution, with the scaled width rounded down to an even number.
        var size = Mp4Info.ReadVideoSize(clip.Path);
        int width = size is { } s && s.Height > lines
            ? (int)Math.Round((double)s.Width * lines / s.Height) & ~1 : size?.Width ?? 0;
        int height = size is { } t && t.Height > lines ? lines : size?.Height ?? 0;
        long recorded = meta?.UtcStart is > 0 ? meta.UtcStart : new DateTimeOffset(clip.File.Created).ToUnixTimeMilliseconds();
        string localId = CloudApi.LocalId(clip.Path, clip.File.Bytes);

        var markers = new JsonArray();
        foreach (var e in clip.Events)
            markers.Add(new JsonObject { ["type"] = e.Type, ["time"] = e.Time, ["text"] = e.Text });

        var draft = new JsonObject
        {
            ["localId"] = localId,
            ["title"] = clip.HasSummary ? clip.Summary : clip.Title,
            ["game"] = clip.Game,
            ["recorded"] = recorded,
            ["seconds"] = Math.Max(seconds, 0.1),
            ["width"] = width,
            ["height"] = height,
            // Every clip put up from here takes the default visibility.
            ["visibility"] = Settings.DefaultVisibility,
            ["markers"] = markers,
            ["watermarked"] = watermark,
        };

        var cloud = await api.AddClipAsync(Settings.AccountId, _token, draft);
        if (!cloud.Uploaded)
        {
            string making = size is { } f && f.Height > lines
                ? $"Making a {Resolutions.Name(lines)} copy of {clip.Title} for your {_account?.PlanLabel ?? "Free"} cloud library…"
                : !watermark
                    ? $"Making a copy of {clip.Title} under {limit} MB…"
                    : $"Making a copy of {clip.Title} with the Made with RenroLor badge…";
            UploadStatus = making;
            string box = clip.Path;
            int cut = limit, cutLines = lines;
            bool stamp = watermark;
            var progress = new Progress<int>(p => UploadStatus = $"{making} {p}%");
            string copyPath = (await ClipSharing.MakeShareCopyAsync(box, cut, progress, default, cutLines, stamp)).Item1;

            UploadStatus = "Uploading " + clip.Title + "…";
            await api.UploadVideoAsync(Settings.AccountId, _token, cloud.Id, copyPath,
                new Progress<int>(p => UploadStatus = $"Uploading {clip.Title}… {p}%"));

            // A frame for the clip's page, best effort: the clip is up whether or not it goes.
            string? thumb = await ThumbnailFile.MakeAsync(clip.Path, 640);
            if (thumb is not null)
            {
                try
                {
                    await api.UploadAsync(Settings.AccountId, _token, cloud.Id, "thumb", thumb, "image/png");
                }
                catch (SquadException) { /* the clip is up; the page makes its own frame */ }
                finally { ThumbnailFile.Delete(thumb); }
            }

            _main.Notify(NoticeKind.Clip, "Uploaded to the cloud",
                "Your " + clip.Game + " clip is in your cloud library",
                "cloud", "Uploaded a " + clip.Game + " clip to the cloud", ActivityKind.Clip);
        }
        Settings.Uploaded[localId] = cloud.Code;
        _main.SaveDesktopSettingsSoon();
        return cloud.Code;
    }

    internal async Task UpdateAsync(CloudClipRow row, JsonObject changes)
    {
        if (_api is not { } api) return;
        try { row.Clip = await api.UpdateClipAsync(Settings.AccountId, _token, row.Clip.Id, changes); }
        catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException)
        {
            _main.ShowToast("Couldn't change the clip: " + ex.Message, true);
            _ = RefreshAsync();     // the row the user sees is the one that failed
        }
    }

    internal async Task DeleteAsync(CloudClipRow row)
    {
        if (_api is not { } api) return;
        try
        {
            await api.DeleteClipAsync(Settings.AccountId, _token, row.Clip.Id);
            Clips.Remove(row);
            // Forget the local clips that pointed at it, so sharing them again uploads afresh.
            foreach (var local in Settings.Uploaded.Where(p => p.Value == row.Clip.Code).Select(p => p.Key).ToList())
                Settings.Uploaded.Remove(local);
            _main.SaveDesktopSettingsSoon();
            _main.ShowToast("Removed from the cloud. Its link no longer plays.");
            _ = RefreshAsync();
        }
        catch (Exception ex) when (ex is SquadException or HttpRequestException or TaskCanceledException)
        {
            _main.ShowToast("Couldn't remove the clip: " + ex.Message, true);
        }
    }
}
