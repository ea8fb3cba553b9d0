using Avalonia.Threading;
using RenroLor.Desktop.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace RenroLor.Desktop.ViewModels;

/// <summary>The Invite page: the user's own link with its running count, a box for a friend's code, and the reward when enough friends join.</summary>
public sealed class InviteViewModel : ObservableObject
{
    /// <summary>
    /// The timer refreshes quietly, so a failed look every three hours shows no message.
    /// </summary>
    private static readonly TimeSpan LookEvery = TimeSpan.FromHours(3);
    private static readonly TimeSpan CodeBoxFor = TimeSpan.FromDays(7);

    private readonly DesktopSettings _desktop;
    private readonly Func<string> _server;
    private readonly PlanViewModel? _plan;
    private readonly Func<string, string, Task>? _copy;
    private readonly Action<string>? _notify;
    private readonly Action? _save;
    private readonly DispatcherTimer? _timer;
    private readonly System.Net.Http.HttpClient? _http;

    private ReferralStatus? _status;
    private string _message;
    private bool _messageIsError;
    private bool _busy;
    private string _codeInput = "";

    /// <summary>The pro keys earned so far.</summary>
    public ObservableCollection<string> Rewards { get; } = new();

    internal InviteViewModel(DesktopSettings desktop, Func<string> server, PlanViewModel? plan,
        bool? freshInstall, Func<string, string, Task>? copy = null, Action<string>? notify = null,
        Action? save = null, System.Net.Http.HttpClient? http = null)
    {
        _http = http;
        _desktop = desktop;
        _server = server;
        _plan = plan;
        _copy = copy;
        _notify = notify;
        _save = save;

        // The first start is recorded once, together with whether it was a fresh install.
        var record = desktop.Referral;
        // With freshInstall null nothing is recorded, so a later start that knows the answer can
        // still record it.
        if (record.FirstStart == null && freshInstall is { } fresh)
        {
            record.FirstStart = DateTimeOffset.UtcNow;
            record.FreshInstall = fresh;
            Save();
        }

        // The canExecute checks are re-read only when NotifyCanExecuteChanged is called, which the
        // IsBusy and CodeInput setters do.
        GetLinkCommand = new RelayCommand(() => GetLinkAsync(), () => !IsBusy);
        CopyLinkCommand = new RelayCommand(() => CopyAsync(Link, "Invite link copied"), () => HasLink);
        RefreshCommand = new RelayCommand(() => RefreshAsync(), () => HasLink && !IsBusy);
        AddCodeCommand = new RelayCommand(() => AddCodeAsync(), () => CodeInput.Trim().Length > 0 && !IsBusy);
        UseRewardCommand = new RelayCommand(p => { if (p is string key) UseRewardAsync(key); });
        CopyRewardCommand = new RelayCommand(p => { if (p is string key) CopyAsync(key, "Pro key copied"); });

        // Returning here keeps a preview from starting the timer or reaching the server.
        if (save == null) return; // A preview: only the shape matters there.

        _timer = new DispatcherTimer { Interval = LookEvery };
        _timer.Tick += (_, _) => RefreshAsync(quiet: true);
        _timer.Start();

        // Not awaited: the constructor returns before the announcement finishes.
        StartAsync();
    }

    public RelayCommand GetLinkCommand { get; }
    public RelayCommand CopyLinkCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand AddCodeCommand { get; }
    public RelayCommand UseRewardCommand { get; }
    public RelayCommand CopyRewardCommand { get; }

    private ReferralSettings State => _desktop.Referral;

    public bool HasLink => State.Code.Length > 0;
    public bool NoLink => !HasLink;

    /// <summary>What gets shared: the web link when there is one, the bare code otherwise.</summary>
    public string Link => State.Link.Length > 0 ? State.Link : State.Code;

    public string Code => State.Code;

    public string CodeText => "Your invite code is " + State.Code + ", if a friend would rather type it in the app.";

    /// <summary>The count on screen: the server's when there is one, the last counted figure meanwhile.</summary>
    public int Friends => _status?.Friends ?? State.Friends;

    /// <summary>
    /// Defaults of 3 friends and 30 days are shown until the server answers.
    /// </summary>
    public int Needed => _status?.Needed ?? 3;
    public int RewardDays => _status?.RewardDays ?? 30;

    /// <summary>
    /// With Needed 3 and ToGo 1 this is (3 - 1) / 3 ≈ 0.67; Done forces 1, and the clamp keeps odd
    /// counts inside 0..1.
    /// </summary>
    public double Progress => _status is { } status
        ? (status.Done ? 1 : Math.Clamp((Needed - status.ToGo) / (double)Needed, 0, 1))
        : 0;

    public string Headline => $"Invite {Needed} friends, get {MonthText} of Pro";

    /// <summary>How the reward reads: "a month" rather than "30 days", since that is how everyone says it.</summary>
    private string MonthText => RewardDays is 30 or 31 ? "a month" : $"{RewardDays} days";

    public string Caption =>
        $"Send your link to friends. When {Needed} of them install RenroLor on their own PC and start it, you get {MonthText} of Pro free. " +
        "Each friend needs their own PC and their own internet connection, so a second PC at home doesn't count.";

    /// <summary>
    /// Before any server answer only the stored count is shown, with "friend" singular for exactly
    /// one.
    /// </summary>
    public string ProgressText
        => _status is not { } status
            ? (Friends == 1 ? "1 friend so far" : Friends + " friends so far")
            : status.Done
                ? (status.Rewards.Count > 0 ? "You earned your free Pro. Thanks for spreading the word!"
                    : "All rewards earned.")
                : (Needed - status.ToGo) + " of " + Needed + " friends"
                  + (status.NotCounted > 0 ? " · " + status.NotCounted + " didn't count" : "");

    public bool HasRewards => Rewards.Count > 0;

    /// <summary>The "I was invited" box shows only on a fresh install with no inviter yet, for a week after the first start.</summary>
    public bool ShowCodeBox =>
        State.FreshInstall && State.InvitedBy.Length == 0 && State.InviteCode.Length == 0
        && State.FirstStart is { } when && DateTimeOffset.UtcNow - when < CodeBoxFor;

    /// <summary>Who sent this copy, shown once it is known.</summary>
    public string InvitedText => State.InviteCode.Length == 0 ? "" :
        State.InvitedBy.Length > 0
            ? "You joined from " + State.InvitedBy + "'s invite."
            : "You joined from a friend's invite.";

    public bool HasInvitedText => InvitedText.Length > 0;

    public string CodeInput
    {
        get => _codeInput;
        // Null is stored as empty, and the add button is re-checked because it depends on the
        // trimmed input.
        set { if (Set(ref _codeInput, value ?? "")) AddCodeCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>The last outcome worth saying (link taken, invite counted, a failure).</summary>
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

    /// <summary>True while a step is going to the server, so nothing is pressed twice and waiting reads as waiting.</summary>
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value)) return;
            GetLinkCommand.NotifyCanExecuteChanged();
            RefreshCommand.NotifyCanExecuteChanged();
            AddCodeCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>The PC as the server reads it; the device id stands in where the hardware can't be read.</summary>
    private string Pc
    {
        get
        {
            var machine = MachineId.Get();
            // A null or empty machine id falls back to the device id.
            return machine is { Length: > 0 } ? machine : Device;
        }
    }

    private string Device => Online.DeviceId(_desktop);

    private ReferralClient Client()
    {
        // A new client per call reads the server address at that moment, so a changed address
        // takes effect on the next step.
        return new ReferralClient(_server(), _http);
    }

    /// <summary>Announces this install to the server once, then refreshes the count when there is a link.</summary>
    private async Task StartAsync()
    {
        if (!State.Announced)
        {
            var answer = await Client().ActivateAsync(Pc, Device, State.FreshInstall);
            if (answer.Ok)
            {
                // Announced is set only on success; a failure is retried on the next start.
                State.Announced = true;
                TakeActivation(answer, typed: false);
                Save();
            }
            // A failed announcement is tried again on the next start.
        }
        if (HasLink) await RefreshAsync(quiet: true);
    }

    internal async Task GetLinkAsync()
    {
        IsBusy = true;
        try
        {
            var (status, problem) = await Client().CreateAsync(Pc, Device, _desktop.Squad.PlayerName.Trim());
            if (status is null) { Show(problem, error: true); return; }

            State.Code = status.Code;
            State.Link = status.Link;
            // The secret is replaced only when the server sends one, and is stored protected.
            if (status.Secret.Length > 0) State.Secret = Online.Protect(status.Secret);
            Save();
            await TakeStatusAsync(status);
            // No text clears any earlier message.
            Show();
        }
        finally { IsBusy = false; }
    }

    internal async Task RefreshAsync(bool quiet = false)
    {
        if (!HasLink) return;
        // A missing or unreadable secret is sent as empty.
        var secret = Online.Unprotect(State.Secret) ?? "";
        var (status, problem) = await Client().StatusAsync(State.Code, secret, Pc, Device);
        if (status is not null)
        {
            await TakeStatusAsync(status);
            if (!quiet) Show();
            return;
        }

        // This matches the server's wording exactly; if the wording changes, the new-link branch
        // stops firing.
        if (problem.Contains("isn't yours", StringComparison.Ordinal))
        {
            // The server no longer takes this link from this PC: get a new one.
            await GetLinkAsync();
            return;
        }
        if (!quiet) Show(problem, error: true);
    }

    internal async Task AddCodeAsync()
    {
        var code = CodeInput.Trim();
        // Whitespace-only input sends nothing.
        if (code.Length == 0) return;

        IsBusy = true;
        try
        {
            var answer = await Client().ActivateAsync(Pc, Device, State.FreshInstall, code);
            if (answer.Ok)
            {
                // A typed code also counts as the announcement, so StartAsync will not announce
                // again.
                State.Announced = true;
                TakeActivation(answer, typed: true);
                Save();
            }
            else Show(answer.Error, error: true);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Records what came back from joining: who gave credit, said once so it isn't said again.</summary>
    private void TakeActivation(ReferralActivation answer, bool typed)
    {
        // No inviter code means there is nothing to record or raise.
        if (answer.Code.Length == 0) return;

        if (answer.Counted)
        {
            State.InviteCode = answer.Code;
            State.InvitedBy = answer.Inviter;
            CodeInput = "";
            var who = answer.Inviter.Length > 0 ? answer.Inviter : "your friend";
            Show("Thanks for joining! " + who + " gets credit for inviting you.");
            _notify?.Invoke("You joined RenroLor from " + who + "'s invite. Welcome!");
        }
        else if (typed)
        {
            // Only a typed code reports why it didn't count; the automatic announcement stays
            // silent.
            Show(answer.Reason.Length > 0 ? answer.Reason : "That invite didn't count for this PC.", error: true);
        }

        Raise(nameof(ShowCodeBox));
        Raise(nameof(InvitedText));
        Raise(nameof(HasInvitedText));
    }

    /// <summary>Applies counts from the server: stores them, rings when they go up, and turns new rewards on.</summary>
    internal async Task TakeStatusAsync(ReferralStatus status)
    {
        // Read before it is overwritten: stored 1 and server 3 gives "2 friends installed".
        var before = State.Friends;
        _status = status;
        State.Friends = status.Friends;
        if (status.Link.Length > 0) State.Link = status.Link;

        if (status.Friends > before)
        {
            var newly = status.Friends - before;
            _notify?.Invoke(newly == 1
                ? "A friend installed RenroLor from your invite (" + ProgressText + ")."
                : newly + " friends installed RenroLor from your invite (" + ProgressText + ").");
        }

        // The list is rebuilt from the server each time, so keys the server drops disappear.
        Rewards.Clear();
        foreach (var key in status.Rewards) Rewards.Add(key);

        // A new reward key is offered once: turned on now when Pro is off, and remembered either way
        // so it isn't offered again.
        foreach (var key in status.Rewards.Where(k => !State.SeenRewards.Contains(k)).ToList())
        {
            // The loop adds to SeenRewards, which the filter reads, so the matches are copied to a
            // list first.
            State.SeenRewards.Add(key);

            // When Pro is already on, the key waits on this page.
            var active = _plan is { IsActive: false } && await _plan.UseKeyAsync(key);
            // UseKeyAsync runs only when there is a plan and Pro is off; the key is marked seen
            // even if turning it on fails.
            if (active)
            {
                _notify?.Invoke("Your friends earned you " + MonthText + " of Pro. It's on now!");
                Show("Pro is on for " + MonthText + ", thanks to your friends.");
            }
            else
            {
                _notify?.Invoke("Your friends earned you " + MonthText + " of Pro. Your key is on the Friends page.");
            }
        }

        Save();
        // An empty name raises every bound property at once.
        Raise(string.Empty);
        // These depend on HasLink, which a new code may have just changed.
        CopyLinkCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Turns a reward key on right now through the Plan page.</summary>
    private async Task UseRewardAsync(string key)
    {
        // Without a plan the key cannot be turned on, and no message is shown.
        if (_plan is null) return;

        if (await _plan.UseKeyAsync(key))
            Show("Pro is on for " + MonthText + ". The key's month started now.");
        else
            Show(_plan.Message ?? "That key couldn't be turned on.", error: true);
    }

    /// <summary>Drops a friend's code into the box; nothing is sent until the user adds it.</summary>
    internal void PrefillCode(string code)
    {
        // Once the box is hidden, a prefilled code is ignored.
        if (!ShowCodeBox) return;
        CodeInput = code;
    }

    private async Task CopyAsync(string text, string done)
    {
        // Empty text copies nothing.
        if (_copy is not null && text.Length > 0) await _copy(text, done);
    }

    private void Show(string? text = null, bool error = false)
    {
        MessageIsError = error;
        Message = string.IsNullOrEmpty(text) ? null : text;
    }

    private void Save() => _save?.Invoke();

    /// <summary>Fills the page with made-up figures, for checking the layout without a server.</summary>
    internal void ShowSample()
    {
        State.Code = "K7QM-2X9D";
        State.Link = "https://invite.example/r/K7QM2X9D";
        // Not awaited; with no save callback the sample figures are not persisted.
        TakeStatusAsync(new ReferralStatus("K7QM-2X9D", State.Link, 2, 0, 3, 1, 30, Array.Empty<string>(), false, ""));
    }
}
