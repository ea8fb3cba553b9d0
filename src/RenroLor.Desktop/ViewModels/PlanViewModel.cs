using Avalonia.Media;
using Avalonia.Threading;
using RenroLor.Desktop.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RenroLor.Desktop.ViewModels;

/// <summary>The plan a person can be on: what it gives, and where to get it.
/// Free by default, so the app is usable from the first launch; a licence
/// key unlocks Pro or Ultra once added.</summary>
public sealed class PlanViewModel : ObservableObject
{
    private readonly string _file;
    private readonly Services.DesktopSettings? _desktop;
    /// <summary>
    /// Read on every call, so a changed server address applies to the next request.
    /// </summary>
    private readonly Func<string> _server;
    private readonly LicenseState _state;
    private readonly IReadOnlyList<string> _fileCredits;
    private readonly DispatcherTimer? _recheck;
    private Credits _credits = new([], []);
    private Plan _plan;
    private bool _active;
    private string _keyInput = "";
    private string _creditInput;
    private string? _message;
    private bool _messageIsError;
    private bool _busy;
    private string _contactInput = "";
    private string? _contactMessage;
    private bool _contactIsError;
    private bool _contactBusy;
    private IReadOnlyList<ContactMessageView> _contactMessages = [];

    internal PlanViewModel(string file, Services.DesktopSettings? desktop,
        Func<string> server, IReadOnlyList<string>? credits = null)
    {
        _file = file;
        _desktop = desktop;
        _server = server;
        // Without a file, everything stays in memory: Save does nothing, and no timer or server
        // calls start.
        _state = file is null ? new LicenseState() : LicenseState.Load(file);
        _plan = LicenseRules.Effective(_state, DateTimeOffset.UtcNow);
        _active = LicenseRules.IsActive(_state, DateTimeOffset.UtcNow);
        _creditInput = _state.CreditName.Length > 0 ? _state.CreditName : desktop?.Squad.PlayerName ?? "";
        _fileCredits = credits ?? LoadCredits();
        // The custom option goes last and carries the wheel colour as it stands at start-up.
        Themes = AccentThemes.All.Append(AccentThemes.Custom(CustomAccent))
            .Select(t => new ThemeOption(t, Select)).ToList();
        LoadWheel();
        Offers = Plans.All.Where(p => p.Plan != Plan.Free)
            .Select(p => new PlanOffer(p, this)).ToList();
        DonateOptions = Donations.Amounts.Select(a => new DonateOption(a))
            .Append(new DonateOption(0)).ToList();
        // Needs Themes to exist already, and it runs before the commands, because it does not
        // touch them.
        UpdateThemes();
        ActivateCommand = new RelayCommand(() => _ = ActivateAsync(),
            () => KeyInput.Trim().Length > 0 && !IsBusy);
        RemoveCommand = new RelayCommand(Remove, () => _state.HasKey);
        ManageCommand = new RelayCommand(() =>
            Shell.Open(PlanConfig.ManageUrl), () => HasManage);
        SaveCreditCommand = new RelayCommand(() => _ = SaveCreditAsync(),
            () => CanBeCredited && !IsBusy);
        SendMessageCommand = new RelayCommand(() => _ = SendContactAsync("message"),
            () => CanSend(HasDirectLine));
        SendBugCommand = new RelayCommand(() => _ = SendContactAsync("bug"),
            () => CanSend(HasBugReports));

        if (file is not null)
        {
            // Ticks every hour, but RecheckAsync itself decides through NeedsCheck whether a check
            // is actually due.
            _recheck = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            _recheck.Tick += (_, _) =>
            {
                _ = RecheckAndTellAsync();
                _ = LoadContactAsync();
            };
            _recheck.Start();
            _ = RecheckAndTellAsync();
            _ = LoadServerCreditsAsync();
            _ = LoadContactAsync();
        }
    }

    public RelayCommand ActivateCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand ManageCommand { get; }
    public RelayCommand SaveCreditCommand { get; }
    public RelayCommand SendMessageCommand { get; }
    public RelayCommand SendBugCommand { get; }

    /// <summary>Raised when the plan changes, so the rest of the app follows.</summary>
    public event Action<Plan>? PlanChanged;

    /// <summary>When the licence last proved itself against the server.</summary>
    internal event Action? Checked;

    /// <summary>When a licence that had been active proved no longer to be.
    /// A subscription that lapsed or was cancelled, or a key that was taken
    /// away, as distinct from one that never worked in the first place.</summary>
    internal event Action<string?>? Lapsed;

    /// <summary>When the plan next renews, or ends if it was cancelled.
    /// Missing for a special key, which does not renew, and when there is
    /// no active paid plan at all.</summary>
    internal DateTimeOffset? Renews =>
        _active && IsPaid && !IsSpecial ? _state.Renews : null;

    /// <summary>A plan that will not renew, because it was cancelled.</summary>
    internal bool RenewalEnding => _state.Ending;

    /// <summary>The plan in effect right now.</summary>
    public Plan Plan => _plan;
    internal PlanInfo Info => Plans.For(_plan);
    internal string? LicenseKey => _state.HasKey ? _state.Key : null;
    public bool IsPaid => _plan != Plan.Free;
    /// <summary>Whether the person's chosen name can go in the credits: always
    /// on a paid plan, and for a supporter or a special key when the licence
    /// allows it.</summary>
    public bool CanBeCredited => IsSpecial ? _state.CreditsAllowed : IsPaid || (IsSupporter && _state.CreditsAllowed);
    public bool IsUltra => _plan == Plan.Ultra;

    /// <summary>A donor whose licence is active.</summary>
    public bool IsSupporter => _active && _state.Supporter;

    /// <summary>The band name on a plan or a band, for the tier a person
    /// earned or was given rather than one they bought.</summary>
    public string? RoleLabel => IsSpecial || IsSupporter ? _state.RoleLabel is { Length: > 0 } r ? r : null : null;
    public bool HasRole => RoleLabel is not null;

    /// <summary>The badge next to the name: the plan, or the tier.</summary>
    public string Badge => (RoleLabel ?? _plan.ToString()).ToUpperInvariant();

    /// <summary>Whether to show the badge at all. A plan card always shows
    /// one; a free card only shows one when there is a tier to show.</summary>
    public bool ShowBadge => IsPaid || HasRole;
    /// <summary>Why the key was given, for the middle of the card.</summary>
    public string? Reason => IsSpecial && _state.Reason.Length > 0 ? "Given for: " + _state.Reason : null;
    public bool HasReason => Reason is not null;

    /// <summary>Whether a licence is active at all, special or not.</summary>
    internal bool IsActive => _active;

    /// <summary>The plan is a special key's, not a purchase.</summary>
    internal bool IsSpecial => _active && _state.IsSpecial;

    /// <summary>What was saved to the cloud goes at most at this many lines:
    /// the plan's, or the special key's own.</summary>
    internal int CloudLines => IsSpecial && _state.Lines is { } lines ? lines : Info.CloudLines;

    /// <summary>What is recorded, before upload, goes at most at this many
    /// lines: the plan's, or a special key's own when that is higher.</summary>
    internal int RecordLines =>
        Math.Max(IsSpecial && _state.Lines is { } lines ? lines : Info.RecordLines, Info.RecordLines);

    /// <summary>Whether clips in the cloud carry the free badge.</summary>
    internal bool CloudBadge => Info.CloudBadge;
    /// <summary>Storage above the plan's own, for a supporter and for a
    /// special key.</summary>
    internal long ExtraStorage => IsSpecial || IsSupporter ? _state.ExtraStorage : 0;

    /// <summary>Whether a theme can be picked: the default and anything this
    /// plan includes, or on a special key, whatever it unlocks.</summary>
    internal bool IsUnlocked(AccentTheme theme) =>
        IsSpecial && _state.Themes is { } themes ? theme.IsDefault || themes.Contains(theme.Id)
        : theme.IsUnlocked(_plan);

    /// <summary>Whether the feature can be used: on a special key, when the
    /// key unlocks it; otherwise on Ultra.</summary>
    public bool CanUseWheel => Allows(Wheel);
    public bool CanUseAdaptive => Allows(Adaptive);

    /// <summary>
    /// On a special key with a themes list, feature ids sit in the same list as theme ids. A
    /// special key without a list falls back to the plan, like any other key.
    /// </summary>
    private bool Allows(string feature) =>
        IsSpecial && _state.Themes is { } themes ? themes.Contains(feature)
        : _plan == Plan.Ultra;
    public IReadOnlyList<ThemeOption> Themes { get; }
    public IReadOnlyList<PlanOffer> Offers { get; }

    /// <summary>The theme in use right now: the custom wheel colour on Ultra,
    /// the chosen one if this key unlocks it, the default otherwise.</summary>
    internal AccentTheme Theme
    {
        get
        {
            // A saved wheel choice without the allowance shows the default, but the saved id is
            // kept, so regaining the allowance brings the custom colour back.
            if (SavedThemeId == Wheel)
                return CanUseWheel ? AccentThemes.Custom(CustomAccent) : AccentThemes.Default;
            var chosen = AccentThemes.Find(SavedThemeId);
            return IsUnlocked(chosen) ? chosen : AccentThemes.Default;
        }
    }
    public string ThemeCaption =>
        IsSpecial && _state.Themes is not null
            ? "Changes the accent colour across the app. Your special key unlocks the ones you can pick."
            : Plan switch
            {
                Plan.Pro => "Changes the accent colour across the app. The last three and the colour wheel come with Ultra.",
                Plan.Ultra => "Changes the accent colour across the app. The last three and the colour wheel are Ultra's own.",
                _ => "Pro unlocks the first thirteen. Ultra adds three more, a colour wheel for any colour and adaptive themes.",
            };

    public string Title =>
        HasRole ? "RenroLor " + RoleLabel
        : Plan switch { Plan.Pro => "RenroLor Pro", Plan.Ultra => "RenroLor Ultra", _ => "RenroLor Free" };

    public string Detail
    {
        get
        {
            if (Plan == Plan.Free)
            {
                if (IsSpecial)
                    return $"Your special key gives {SpecialText}{UntilText}{KeyText}.";
                if (IsSupporter)
                    return $"Thank you for {DonationText}. It keeps RenroLor going, and adds {Gb(ExtraStorage)} to your cloud library{KeyText}.";
                return "Every recording feature is yours, up to 1080p, with nothing "
                    + "on your clips. Pro and Ultra record and export in 4K, keep 4K, bigger and longer clips in the cloud "
                    + "without the free badge, add more storage and a few thank-yous, and keep RenroLor going.";
            }
            if (HasRole)
                return $"{Info.Label} features: {CloudText}, {StorageText} in the cloud{UntilText}{KeyText}.";
            return IsSupporter
                ? $"{CloudText}, {StorageText} in the cloud{KeyText}. Thank you for backing RenroLor, and for {DonationText}."
                : $"{CloudText}, {StorageText} in the cloud{UntilText}{KeyText}. Thank you for backing RenroLor.";
        }
    }

    /// <summary>
    /// A zero or missing amount falls back to wording without a figure.
    /// </summary>
    private string DonationText => _state.Donated is > 0 and var cents
        ? "your " + Donations.Money(cents) + " in donations" : "your donation";

    private string KeyText => _state.Display.Length > 0 ? ", key " + _state.Display : "";

    /// <summary>
    /// The 1024L makes the product long. For example, 50 GB is 53687091200 bytes, which is past the
    /// range of an int.
    /// </summary>
    private string StorageText => Gb(Info.StorageGb * 1024L * 1024 * 1024 + ExtraStorage);

    private string CloudText =>
        $"{Resolutions.Name(CloudLines)} clips up to {ClipSize(Info.ClipMb)} and " +
        $"{Info.ClipSeconds / 60} minutes";

    private static string ClipSize(int mb) =>
        mb < 1024 ? $"{mb} MB" : $"{mb / 1024} GB";

    private static string Gb(long bytes) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{bytes / (1024.0 * 1024 * 1024):0.#} GB");

    /// <summary>What a special key adds to the plan it sits on, in words.</summary>
    private string SpecialText
    {
        get
        {
            List<string> extras = [];
            if (CloudLines != Info.CloudLines)
                extras.Add(Resolutions.Name(CloudLines) + " clips in the cloud");
            if (ExtraStorage > 0)
                extras.Add(Gb(ExtraStorage) + " more cloud storage");
            if (_state.Themes is { Count: > 0 } names &&
                names.Any(t => t != AccentThemes.Default.Id))
                extras.Add("extra colour themes");
            return extras.Count switch
            {
                0 => "nothing extra right now",
                1 => extras[0],
                _ => string.Join(", ", extras.Take(extras.Count - 1)) + " and " + extras[^1],
            };
        }
    }

    /// <summary>When a plan stops being active, or next comes around: a
    /// special key's end, or the day a paid plan renews, with "ends" when it
    /// will not.</summary>
    private string UntilText => IsSpecial && _state.Expires is { } ends
        ? $", until {ends.ToLocalTime():MMM d, yyyy}"
        : Renews is { } when
            ? $", {(RenewalEnding ? "ends" : "renews")} {when.ToLocalTime():MMM d, yyyy}"
            : "";

    public IReadOnlyList<DonateOption> DonateOptions { get; }

    /// <summary>What giving brings, for the tab that holds the donation.</summary>
    public IReadOnlyList<string> DonationPerks => Donations.Perks;
    /// <summary>Whether there is a checkout to send anyone to.</summary>
    public bool CanDonate => PlanConfig.DonateUrl.Length > 0;
    public string DonateCaption => IsSupporter
        ? "Thank you for donating. Every bit more helps keep RenroLor developed and maintained, and adds to your thank-yous."
        : "Donate any amount, once, to keep RenroLor developed and maintained. It's never needed: every recording feature stays free.";
    /// <summary>How far a supporter is from being in the credits, while still
    /// short of it. Nothing once there.</summary>
    public string? DonateStatus => IsSupporter && !CanBeCredited && _state.Donated is { } paid && paid < 500
        ? $"You've given {Donations.Money(paid)} so far. From {Donations.Money(500)} in all, your name can go in the credits."
        : null;
    public bool HasDonateStatus => DonateStatus is not null;
    public string DonateHint => CanDonate
        ? "Polar emails you a key. Paste it below, or if you subscribe with the same email, the thank-yous join your plan on their own."
        : "Donations open soon.";

    public string? StatusText
    {
        get
        {
            if (!_state.HasKey)
                return null;
            if (!_active)
                return "This key doesn't give a plan right now. Check it again, or remove it.";
            // Only shown after more than a day without a successful check.
            if (_state.LastOk is { } last
                && DateTimeOffset.UtcNow - last > TimeSpan.FromDays(1))
            {
                // Never shown below 1, even when less than a day is left or the grace has run out.
                // With 2.7 days left it says 2.
                var left = LicenseRules.OfflineGrace - (DateTimeOffset.UtcNow - last);
                return $"Couldn't check the key lately. The plan keeps working for {Math.Max(1, (int)left.TotalDays)} more days offline.";
            }
            return null;
        }
    }

    public bool HasStatus => StatusText is not null;

    /// <summary>Whether to show the key box. A proven licence replaces it
    /// with the details card, so a live key is only managed, not pasted over.</summary>
    public bool ShowKeyBox => !_state.HasKey || !_active;

    /// <summary>Whether there is anywhere to manage the subscription: a key
    /// on a paid plan, with a portal address. Nothing to do at the free end,
    /// and nothing to do for a special key, which has no subscription.</summary>
    public bool HasManage => IsPaid && !IsSpecial && PlanConfig.ManageUrl.Length > 0;

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (Set(ref _busy, value))
            {
                ActivateCommand.NotifyCanExecuteChanged();
                SaveCreditCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string KeyInput
    {
        get => _keyInput;
        set
        {
            if (Set(ref _keyInput, value ?? ""))
                ActivateCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>The name to go in the credits with.</summary>
    public string CreditInput
    {
        get => _creditInput;
        set => Set(ref _creditInput, value ?? "");
    }

    /// <summary>Off unless the person has agreed here.</summary>
    public bool InCredits
    {
        get => _state.InCredits;
        set
        {
            if (_state.InCredits == value)
                return;
            _state.InCredits = value;
            Save();
            Raise(nameof(InCredits));
            // The local choice is saved first. SaveCreditAsync then returns early when there is no
            // key or no credit allowance, so only the local flag changes.
            _ = SaveCreditAsync();
        }
    }

    public string CreditCaption => _state.InCredits && _state.CreditName.Length > 0
        ? "Listed as " + _state.CreditName + "."
        : "Your name in the thank-you list, in the app and on the website.";

    public string? Message
    {
        get => _message;
        private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); }
    }

    public bool HasMessage => _message is not null;
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    /// <summary>Names in the thank-you list, for everyone playing to read.</summary>
    public IReadOnlyList<CreditName> Credits =>
        [.. _credits.Ultra.Select(n => new CreditName(n, true)),
           .. _credits.Pro.Concat(_fileCredits).Distinct(StringComparer.OrdinalIgnoreCase)
              .Where(n => !_credits.Ultra.Contains(n, StringComparer.OrdinalIgnoreCase))
              .Select(n => new CreditName(n, false)),
           .. _credits.Supporter.Select(n => new CreditName(n, false, "Supporter")),
           .. _credits.Exclusive.Select(n => new CreditName(n, false, "Exclusive")),
           .. _credits.Creator.Select(n => new CreditName(n, false, "Content Creator")),
           .. _credits.Special.Select(n => new CreditName(n, false, "Special"))];

    public bool HasCredits => Credits.Count > 0;

    /// <summary>Shows a plan as if an account belonged to someone, for
    /// screenshots.</summary>
    internal void ShowSample(Plan plan, Credits credits)
    {
        _state.Key = "preview";
        _state.Display = "****-7Q4K";
        _state.Plan = plan;
        _state.LastChecked = _state.LastOk = DateTimeOffset.UtcNow;
        _state.CreditName = _creditInput = "Nightowl";
        _credits = credits;
        // Not forced, so PlanChanged is only raised when the sample plan differs from the current
        // one.
        SetPlan(LicenseRules.Effective(_state, DateTimeOffset.UtcNow), force: false);
    }

    /// <summary>Shows the Supporter plan, for screenshots: a donation, the
    /// storage it adds, and a band on the free plan.</summary>
    internal void ShowSampleSupporter(Plan plan, long donatedCents, Credits credits)
    {
        _state.Key = "preview";
        _state.Display = "****-D0N8";
        _state.Plan = plan;
        _state.LastChecked = _state.LastOk = DateTimeOffset.UtcNow;
        _state.Supporter = true;
        _state.Donated = donatedCents;
        // One GB for each whole 100 cents, at least 1 and at most 25. For example, 1250 cents
        // gives 12 GB, 50 cents gives 1 and 4000 gives 25.
        _state.ExtraStorage = Math.Min(25, Math.Max(1, donatedCents / 100)) * 1024L * 1024 * 1024;
        _state.Role = plan == Plan.Free ? "supporter" : null;
        _state.RoleLabel = plan == Plan.Free ? "Supporter" : null;
        // The same 500-cent threshold that DonateStatus counts towards.
        _state.CreditsAllowed = plan != Plan.Free || donatedCents >= 500;
        _state.CreditName = _creditInput = "Nightowl";
        _credits = credits;
        SetPlan(LicenseRules.Effective(_state, DateTimeOffset.UtcNow), force: true);
    }

    /// <summary>Shows a direct line with the developer, for screenshots: a
    /// real exchange in each direction, so the tab shows what it does.</summary>
    internal void ShowSampleMessages(IReadOnlyList<ContactMessage> messages) => ShowContact(messages);

    internal async Task ActivateAsync()
    {
        var key = KeyInput.Trim();
        if (key.Length == 0)
            return;
        IsBusy = true;
        Message = null;
        try
        {
            var check = await new LicenseClient(_server(), null)
                .CheckAsync(key, CreditFor(), Device());
            // A failed check leaves the state untouched, so a key already held stays in place.
            if (check.Outcome != LicenseOutcome.Ok)
            {
                MessageIsError = true;
                Message = check.Message;
                return;
            }
            Accept(key, check);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Adds a key from elsewhere, with the same checks a typed one gets.</summary>
    internal async Task<bool> UseKeyAsync(string key)
    {
        KeyInput = key;
        await ActivateAsync();
        // Success means the trimmed key is now the stored one. That is what Accept stores, because
        // ActivateAsync trims it.
        return _state.HasKey && _state.Key == key.Trim();
    }

    internal void Accept(string key, LicenseCheck check)
    {
        _state.Key = key;
        Apply(check);
        KeyInput = "";
        MessageIsError = false;
        Message = check.IsSpecial
            ? check.RoleLabel is { Length: > 0 } r ? $"Your {r} key is on. Welcome!"
              : check.Plan == Plan.Free ? "Your special key is on."
              : Plans.For(check.Plan).Label + " is on from your special key."
            : check.Plan == Plan.Free && check.Supporter ? "You're a Supporter. Thank you for helping keep RenroLor going!"
            : Plans.For(check.Plan).Label + " is on. Thank you!";
        // Forced, so that listeners hear about the new key even when the plan value is unchanged.
        SetPlan(check.Plan, force: true);
        // The key is set, so the messages that go with it can be loaded.
        _ = LoadContactAsync();
    }

    private async Task RecheckAndTellAsync()
    {
        await RecheckAsync(force: false);
        Checked?.Invoke();
    }

    /// <summary>Saves the name for the credits, or none, and checks the key
    /// with it so the server takes the change, then reloads the credits.</summary>
    private async Task SaveCreditAsync()
    {
        if (!_state.HasKey || !CanBeCredited)
            return;
        // Saved locally before the server hears of it, so the name stays even if the check fails.
        _state.CreditName = CreditInput.Trim();
        Save();
        IsBusy = true;
        try
        {
            var check = await new LicenseClient(_server(), null)
                .CheckAsync(_state.Key, CreditFor(), Device());
            MessageIsError = check.Outcome != LicenseOutcome.Ok;
            Message = check.Outcome != LicenseOutcome.Ok ? check.Message
                : CreditFor() is { Length: > 0 } name ? "You're in the credits as " + name + "."
                : "Your name is out of the credits.";
            await LoadServerCreditsAsync();
        }
        finally
        {
            IsBusy = false;
            // In finally, so the caption follows the saved name even when the check throws.
            Raise(nameof(CreditCaption));
        }
    }

    /// <summary>The credits the server keeps, drawn the same whether they were
    /// loaded just now or came up at start-up: Ultra at the top, then Pro.</summary>
    private async Task LoadServerCreditsAsync()
    {
        var server = _server();
        // Without a server address, the credits stay as they were.
        if (server.Length == 0)
            return;
        var credits = await new LicenseClient(server, null).CreditsAsync();
        _credits = credits;
        Raise(nameof(Credits));
        Raise(nameof(HasCredits));
    }

    /// <summary>Checks and applies the key, when it is due for a check or
    /// when forced, so a lapse shows the moment it lands rather than at the
    /// next timer tick.</summary>
    internal async Task RecheckAsync(bool force = false)
    {
        if (!_state.HasKey || (!force && !LicenseRules.NeedsCheck(_state, DateTimeOffset.UtcNow)))
            return;
        var check = await new LicenseClient(_server(), null)
            .CheckAsync(_state.Key, CreditFor(), Device());
        // Stamped whatever the outcome. Outcomes other than Ok and Invalid leave the plan and
        // LastOk as they were, so the offline grace keeps running from the last success.
        _state.LastChecked = DateTimeOffset.UtcNow;
        if (check.Outcome == LicenseOutcome.Ok)
        {
            Apply(check);
        }
        else if (check.Outcome == LicenseOutcome.Invalid)
        {
            // The server said no: the key was removed, or taken.
            if (_active && (IsPaid || IsSpecial || IsSupporter))
                Lapsed?.Invoke(check.Message);
            _state.Plan = Plan.Free;
            _state.LastOk = null;
            MessageIsError = true;
            Message = check.Message;
        }
        Save();
        // Worked out again from the saved state so that an expiry or the end of the grace shows
        // even when nothing came back from the server.
        SetPlan(LicenseRules.Effective(_state, DateTimeOffset.UtcNow), force: true);
    }

    private void Apply(LicenseCheck check)
    {
        _state.Plan = check.Plan;
        _state.Display = check.Display;
        _state.Expires = check.Expires;
        _state.IsSpecial = check.IsSpecial;
        _state.Lines = check.Lines;
        // ToList copies the lists, so later changes to the check's collections do not reach the
        // saved state.
        _state.Themes = check.Themes?.ToList();
        _state.ExtraStorage = check.ExtraStorage;
        _state.Role = check.Role;
        _state.RoleLabel = check.RoleLabel;
        _state.Perks = check.Perks?.ToList();
        _state.CreditsAllowed = check.CreditsAllowed;
        _state.Reason = check.Reason;
        _state.Supporter = check.Supporter;
        _state.Donated = check.Donated;
        _state.Renews = check.Renews;
        _state.Ending = check.Ending;
        // Both stamps move together on success. The grace and the next due check are measured from
        // them.
        _state.LastChecked = _state.LastOk = DateTimeOffset.UtcNow;
        Save();
    }

    internal void Remove()
    {
        _state.Clear();
        Save();
        Message = null;
        // Cleared directly. SetPlan's raise of every property then updates the list and its flag.
        _contactMessages = [];
        ContactMessage = null;
        SetPlan(Plan.Free, force: true);
    }

    // ----- contact with the developer ------------------------------------------
    // Offered only to special keys that carry the perk.
    public bool HasDirectLine => IsSpecial && (_state.Perks?.Contains("contact") ?? false);
    public bool HasBugReports => IsSpecial && (_state.Perks?.Contains("bugs") ?? false);
    public bool HasContact => HasDirectLine || HasBugReports;

    /// <summary>
    /// Bugs only gives "Report a bug", a direct line only gives its own title, and both give "Talk
    /// to the developer".
    /// </summary>
    public string ContactTitle => !HasDirectLine || !HasBugReports
        ? !HasDirectLine ? "Report a bug" : "Direct line to the developer"
        : "Talk to the developer";

    public string ContactCaption => !HasDirectLine || !HasBugReports
        ? !HasDirectLine
            ? "Your key sends bug reports straight to the developer. Say what happened and what you expected; answers show up here."
            : "Your key comes with a direct line. Your message goes straight to the developer, who answers here."
        : "Your key comes with a direct line. Send a message or a bug report and it goes straight to the developer, who answers here.";

    public string ContactInput
    {
        get => _contactInput;
        set
        {
            if (!Set(ref _contactInput, value ?? ""))
                return;
            SendMessageCommand.NotifyCanExecuteChanged();
            SendBugCommand.NotifyCanExecuteChanged();
        }
    }

    public string? ContactMessage
    {
        get => _contactMessage;
        private set { if (Set(ref _contactMessage, value)) Raise(nameof(HasContactMessage)); }
    }

    public bool HasContactMessage => _contactMessage is not null;
    public bool ContactIsError { get => _contactIsError; private set => Set(ref _contactIsError, value); }

    public IReadOnlyList<ContactMessageView> ContactMessages => _contactMessages;
    public bool HasContactMessages => _contactMessages.Count > 0;

    private bool CanSend(bool perk) => perk && !_contactBusy && ContactInput.Trim().Length > 0;

    internal async Task SendContactAsync(string kind)
    {
        var text = ContactInput.Trim();
        // A special key is needed to send, so without a stored key nothing is sent.
        if (text.Length == 0 || !_state.HasKey)
            return;
        SetContactBusy(true);
        try
        {
            var name = _state.CreditName.Length > 0 ? _state.CreditName : _desktop?.Squad.PlayerName ?? "";
            var sent = await new ContactClient(_server(), null)
                .SendAsync(_state.Key, Device(), kind, text, name);
            ContactIsError = !sent.Ok;
            if (sent.Ok)
            {
                // Cleared only on success, so text that failed to send stays for another try.
                ContactInput = "";
                ContactMessage = kind == "bug" ? "Bug report sent. Thank you!" : "Sent. The developer's answer shows up here.";
                ShowContact(sent.Messages);
            }
            else
            {
                ContactMessage = sent.Message;
            }
        }
        finally
        {
            SetContactBusy(false);
        }
    }

    internal async Task LoadContactAsync()
    {
        if (!HasContact || !_state.HasKey)
            return;
        var loaded = await new ContactClient(_server(), null)
            .ListAsync(_state.Key, Device());
        if (loaded.Ok)
            ShowContact(loaded.Messages);
    }

    private void ShowContact(IReadOnlyList<ContactMessage> messages)
    {
        _contactMessages = messages.Select(m => new ContactMessageView(m)).ToList();
        Raise(nameof(ContactMessages));
        Raise(nameof(HasContactMessages));
    }

    private void SetContactBusy(bool busy)
    {
        _contactBusy = busy;
        SendMessageCommand.NotifyCanExecuteChanged();
        SendBugCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The settings id as the server keys allowances by, one per
    /// install. Made and saved the first time it is asked for if there is
    /// nothing saved yet, for a settings a caller loaded without.</summary>
    private string Device()
    {
        if (_desktop is null)
            return "";
        // Read before DeviceId is asked for, so the save below only runs when there was no usable
        // id saved yet.
        var minted = _desktop.DeviceId.Length < 8;
        var device = Online.DeviceId(_desktop);
        // A failed save is ignored and the id is still returned. The next call then sees a short
        // saved id again and tries to save once more.
        if (minted)
            try { _desktop.Save(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return device;
    }

    /// <summary>
    /// An empty string means no name. It is sent with every check so that the server stays in step
    /// with the choice.
    /// </summary>
    private string CreditFor() =>
        CanBeCredited && _state.InCredits && CreditInput.Trim().Length > 0
            ? CreditInput.Trim() : "";

    private void SetPlan(Plan plan, bool force = false)
    {
        // Worked out before _plan is overwritten. With force, PlanChanged fires even when the plan
        // value stays the same, as on Free to a Free supporter.
        var changed = plan != _plan || force;
        _plan = plan;
        _active = LicenseRules.IsActive(_state, DateTimeOffset.UtcNow);
        // An empty property name tells every binding that all properties changed, which also
        // refreshes anything cleared beforehand, such as the contact messages in Remove.
        Raise(string.Empty);
        RemoveCommand.NotifyCanExecuteChanged();
        ManageCommand.NotifyCanExecuteChanged();
        SaveCreditCommand.NotifyCanExecuteChanged();
        SendMessageCommand.NotifyCanExecuteChanged();
        SendBugCommand.NotifyCanExecuteChanged();
        foreach (var offer in Offers)
            offer.Refresh();
        // A key that stops working goes back to Free, so the themes and the
        // look follow the new plan.
        UpdateThemes();
        RaiseLook();
        if (changed)
            PlanChanged?.Invoke(plan);
    }

    private void Save()
    {
        if (_file is null)
            return;
        // Write failures are ignored, and the state stays as it is in memory.
        try { _state.Save(_file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // ----- theme -----

    private void Select(AccentTheme theme)
    {
        // The wheel follows its own allowance; every other theme its unlock.
        if (!(theme.Id == Wheel ? CanUseWheel : IsUnlocked(theme)))
            return;
        SavedThemeId = theme.Id;
        SaveDesktop();
        UpdateThemes();
        RaiseLook();
    }

    private void UpdateThemes()
    {
        var current = Theme;
        foreach (var option in Themes)
            option.Update(option.Theme.Id == current.Id,
                option.Theme.Id == Wheel ? CanUseWheel : IsUnlocked(option.Theme));
        Raise(nameof(ThemeCaption));
        RaiseLookProperties();
    }

    private static IReadOnlyList<string> LoadCredits()
    {
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://RenroLor/Assets/Supporters.txt"));
            using var reader = new StreamReader(stream);
            // Splitting on '\n' and trimming also handles "\r\n" endings. Blank lines, and lines
            // that start with '#' after trimming, are dropped.
            return reader.ReadToEnd().Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            return [];
        }
    }

    internal event Action<ThemeLook>? LookChanged;

    /// <summary>What the rest of the app draws with: the accent, whether
    /// adaptive gradients are on, and whether the background moves.</summary>
    internal ThemeLook Look => new(Theme.Accent, AdaptiveOn, AdaptiveOn && BackgroundMotion);

    // ----- accent, inside Theme settings -----
    //
    // Ultra adds the wheel (any colour) and adaptive (neighbouring gradients,
    // snappier buttons); a special key may unlock either.

    private const string Wheel = "wheel";
    private const string Adaptive = "adaptive";
    public const double MinBrightness = 0.4;

    /// <summary>The accent theme id, as the settings file remembers the choice.
    /// Kept here when there are no settings to remember it in.</summary>
    private string? SavedThemeId
    {
        // The settings win when present, and _themeId is only used without them.
        get => _desktop?.AccentTheme ?? _themeId;
        set
        {
            if (_desktop is not null)
                _desktop.AccentTheme = value ?? AccentThemes.Default.Id;
            else
                _themeId = value;
        }
    }

    private string? _themeId;

    /// <summary>The wheel's last chosen colour, from the settings when they
    /// hold one.</summary>
    internal Color CustomAccent =>
        AccentThemes.ParseHex(_desktop?.CustomAccent) ?? _customAccent;

    private Color _customAccent = AccentThemes.Default.Accent;

    /// <summary>Whether the wheel is the chosen theme right now.</summary>
    public bool ShowWheel => CanUseWheel && Theme.Id == Wheel;

    // The wheel works in continuous hue, saturation and brightness rather than
    // converting back from hex, which would throw the hue away at zero
    // saturation and collapse to white.
    private double _wheelHue;
    private double _wheelSaturation;
    private double _wheelBrightness = 1.0;

    public double WheelHue
    {
        get => _wheelHue;
        // The hue is not clamped here, unlike saturation and brightness.
        set { if (Set(ref _wheelHue, value)) WheelMoved(); }
    }

    public double WheelSaturation
    {
        get => _wheelSaturation;
        set { if (Set(ref _wheelSaturation, Math.Clamp(value, 0, 1))) WheelMoved(); }
    }

    public double WheelBrightness
    {
        get => _wheelBrightness;
        // Brightness below MinBrightness becomes MinBrightness. For example, 0.2 is stored as 0.4.
        set { if (Set(ref _wheelBrightness, Math.Clamp(value, MinBrightness, 1))) WheelMoved(); }
    }

    /// <summary>The wheel's colour as the rest of the app will show it.</summary>
    public IBrush WheelPreview => new SolidColorBrush(AccentThemes.Legible(CustomAccent));

    /// <summary>The colour as hex, for the wheel's text box, and editable there:
    /// typing a value lands on the picker and drags to match.</summary>
    public string WheelHex
    {
        get => AccentThemes.Hex(CustomAccent);
        set
        {
            // An unreadable value or a missing wheel allowance leaves the colour as it was.
            if (AccentThemes.ParseHex(value) is not { } colour || !CanUseWheel)
                return;
            _typingHex = true;
            // LoadWheel writes the hue, saturation and brightness fields directly, not through
            // their setters, so syncing the sliders does not loop back into WheelMoved and
            // SetCustom.
            try { SetCustom(colour); LoadWheel(); }
            finally { _typingHex = false; }
        }
    }

    /// <summary>Whether typing into the box is what sets the colour right now,
    /// so the box is not rewritten out from under it.</summary>
    private bool _typingHex;

    /// <summary>Said next to the wheel when its pick would be adjusted before the
    /// rest of the app uses it, so the swatch is never the only way to see that.</summary>
    public string? WheelNote =>
        AccentThemes.IsLegible(CustomAccent)
            ? null
            : "Too dark for the panels as it is, so it shows as " + AccentThemes.Hex(AccentThemes.Legible(CustomAccent)) + ".";
    public bool HasWheelNote => WheelNote is not null;

    /// <summary>Whether the colour adapts: gradients from this colour and its
    /// neighbour, and buttons with more snap. Only where adaptive is unlocked.</summary>
    private bool _adaptive = true;
    public bool AdaptiveOn
    {
        // The saved choice is kept when adaptive is not allowed, so it comes back with the
        // allowance.
        get => CanUseAdaptive && _adaptive;
        set
        {
            // Ignored without the allowance, so the saved choice cannot change while it is hidden.
            if (!CanUseAdaptive || value == _adaptive)
                return;
            _adaptive = value;
            if (_desktop is not null) _desktop.AdaptiveTheme = value;
            SaveDesktop();
            RaiseLookProperties();
            RaiseLook();
        }
    }

    /// <summary>Whether the background moves, saved apart from the gradient
    /// so it can be turned off alone.</summary>
    private bool _motion = true;
    public bool BackgroundMotion
    {
        get => _motion;
        set
        {
            if (value == _motion)
                return;
            _motion = value;
            if (_desktop is not null) _desktop.BackgroundMotion = value;
            SaveDesktop();
            Raise(nameof(BackgroundMotion));
            RaiseLook();
        }
    }

    /// <summary>Where the Ultra marker shows, beside the adaptive option: gone
    /// once adaptive can be used.</summary>
    public bool ShowAdaptiveUltraTag => !CanUseAdaptive;

    public string AdaptiveCaption => CanUseAdaptive
        ? "Gradients from your colour and its neighbour on the wheel, and buttons with more snap."
        : "Comes with Ultra: gradients from your colour and its neighbour on the wheel, and buttons with more snap.";

    private void LoadWheel()
    {
        // Missing settings mean both adaptive and motion start on.
        _adaptive = _desktop?.AdaptiveTheme ?? true;
        _motion = _desktop?.BackgroundMotion ?? true;
        var (h, s, v) = AdaptiveLook.ToHsv(CustomAccent);
        _wheelHue = h;
        _wheelSaturation = s;
        // Brightness is floored to match the slider's range. A typed colour darker than that keeps
        // its own value until the wheel is next moved.
        _wheelBrightness = Math.Max(MinBrightness, v);
        Raise(nameof(WheelHue));
        Raise(nameof(WheelSaturation));
        Raise(nameof(WheelBrightness));
    }

    private void WheelMoved() => SetCustom(AdaptiveLook.FromHsv(_wheelHue, _wheelSaturation, _wheelBrightness));

    private void SetCustom(Color color)
    {
        if (!CanUseWheel)
            return;
        _customAccent = color;
        if (_desktop is not null) _desktop.CustomAccent = AccentThemes.Hex(color);
        // Any custom colour also selects the wheel as the theme in use.
        SavedThemeId = Wheel;
        UpdateThemes();
        // The box is skipped mid-typing, where raising it back would rewrite
        // what is being typed into it.
        if (!_typingHex)
            Raise(nameof(WheelHex));
        // Without a running application the dispatcher timers are not used, and the look is raised
        // at once.
        if (Avalonia.Application.Current is null)
        {
            RaiseLook();
            return;
        }
        // While the wheel is dragged, the look is raised at most every 90 ms...
        _lookTimer ??= Timer(90, () => { _lookTimer.Stop(); RaiseLook(); });
        if (!_lookTimer.IsEnabled)
            _lookTimer.Start();
        // ...and the colour itself is saved only once the drag has paused.
        _saveTimer ??= Timer(600, () => { _saveTimer.Stop(); SaveDesktop(); });
        // A debounce: every change restarts the wait, so the settings are written 600 ms after the
        // last movement, not on every step.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private DispatcherTimer? _lookTimer;
    private DispatcherTimer? _saveTimer;

    private static DispatcherTimer Timer(int ms, Action tick)
    {
        // Background priority keeps these ticks behind input and rendering.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(ms) };
        timer.Tick += (_, _) => tick();
        return timer;
    }

    private void RaiseLook() => LookChanged?.Invoke(Look);

    private void RaiseLookProperties()
    {
        Raise(nameof(CanUseWheel));
        Raise(nameof(CanUseAdaptive));
        Raise(nameof(ShowWheel));
        Raise(nameof(WheelPreview));
        Raise(nameof(WheelNote));
        Raise(nameof(HasWheelNote));
        Raise(nameof(AdaptiveOn));
        Raise(nameof(BackgroundMotion));
        Raise(nameof(ShowAdaptiveUltraTag));
        Raise(nameof(AdaptiveCaption));
    }

    private void SaveDesktop()
    {
        if (_desktop is null)
            return;
        try { _desktop.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
