using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json.Nodes;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Cloud;
using RenroLor.Desktop.Services.Editing;
using RenroLor.Desktop.Services.Squad;

namespace RenroLor.Desktop.ViewModels;

/// <summary>A person's team (Ultra): its clips, brand kits and review links,
/// and the five-seat list. The server checks everything this asks for again:
/// the UI only decides what to show.</summary>
public sealed class TeamViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private TeamList? _list;
    private TeamInfo? _team;
    private string? _message;
    private bool _messageIsError;
    private bool _isBusy;
    private TeamKitRow? _selectedKit;
    private BrandEditorViewModel? _kitEditor;
    private bool _kitIsDefault;
    private bool _kitChanged;
    private TeamClipRow? _reviewClip;
    private ReviewLength _reviewLength;
    private TeamReviewRow? _openReview;
    private string? _uploadStatus;
    private int _openGeneration;

    internal TeamViewModel(MainViewModel main)
    {
        _main = main;
        // ReviewLengths[1] is "3 days" (72 hours), so new review links default to three days.
        _reviewLength = ReviewLengths[1];
        RefreshCommand = new RelayCommand(() => LoadAsync());
        CreateCommand = new RelayCommand(() => CreateAsync(), () => !_isBusy);
        GoToCloudCommand = new RelayCommand(() => _main.GoToCommand.Execute(Page.Cloud));
        SeePlansCommand = new RelayCommand(() => _main.GoToCommand.Execute(Page.Settings));
        ShowSectionCommand = new RelayCommand(o => { if (o is string section) Section = section; });
        AddClipCommand = new RelayCommand(() => AddClipAsync(), () => !_isBusy && _uploadStatus is null);
        InviteCommand = new RelayCommand(() => InviteAsync(), () => !_isBusy);
        LeaveCommand = new RelayCommand(() => LeaveAsync(), () => !_isBusy);
        DeleteTeamCommand = new RelayCommand(() => DeleteTeamAsync(), () => !_isBusy);
        NewKitCommand = new RelayCommand(() => NewKitAsync(), () => !_isBusy);
        SaveKitCommand = new RelayCommand(() => SaveKitAsync(), () => !_isBusy);
        DeleteKitCommand = new RelayCommand(() => DeleteKitAsync(), () => !_isBusy);
        CreateReviewCommand = new RelayCommand(() => CreateReviewAsync(), () => !_isBusy);
        CloseReviewCommand = new RelayCommand(() => OpenReview = null);

        // The Cloud page signing in or out, or the plan changing, re-reads
        // everything rather than leaving the page stale.
        main.Cloud.AccountChanged += () => LoadAsync();
        // The task is discarded: LoadAsync shows its own errors in the panel.
        main.Plan.PlanChanged += _ => LoadAsync();
    }

    /// <summary>Called from <see cref="TeamInviteRow"/>: answers the invite,
    /// then re-reads the panel.</summary>
    internal System.Threading.Tasks.Task AcceptAsync(TeamSummary team) =>
        RunAsync(async api =>
        {
            await api.AcceptAsync(team.Id);
            // Stored before the reload that RunAsync runs next, so LoadAsync opens the team just
            // joined.
            _main.DesktopSettings.Team = team.Id;
        }, done: "You're in " + team.Name + ".");

    internal System.Threading.Tasks.Task DeclineAsync(TeamSummary team) =>
        RunAsync(api => api.DeclineAsync(team.Id), done: "Turned down the invite to " + team.Name + ".");

    public RelayCommand RefreshCommand { get; }
    public RelayCommand CreateCommand { get; }
    public RelayCommand GoToCloudCommand { get; }
    public RelayCommand SeePlansCommand { get; }
    public RelayCommand ShowSectionCommand { get; }
    public RelayCommand AddClipCommand { get; }
    public RelayCommand InviteCommand { get; }
    public RelayCommand LeaveCommand { get; }
    public RelayCommand DeleteTeamCommand { get; }
    public RelayCommand NewKitCommand { get; }
    public RelayCommand SaveKitCommand { get; }
    public RelayCommand DeleteKitCommand { get; }
    public RelayCommand CreateReviewCommand { get; }
    public RelayCommand CloseReviewCommand { get; }

    /// <summary>Teams waiting on an answer, from anyone who named this person.</summary>
    public ObservableCollection<TeamInviteRow> Invites { get; } = [];
    /// <summary>Every team the person is in, for the picker. Invites stay in
    /// the separate list above until they're answered.</summary>
    public ObservableCollection<TeamSummary> Teams { get; } = [];
    public ObservableCollection<TeamMemberRow> Members { get; } = [];
    /// <summary>The team's clip library, whoever added each one.</summary>
    public ObservableCollection<TeamClipRow> Clips { get; } = [];
    /// <summary>The team's named brand kits. The one marked default is used
    /// unless whoever exports picks another.</summary>
    public ObservableCollection<TeamKitRow> Kits { get; } = [];
    /// <summary>Every review link the team has opened, live or ended.</summary>
    public ObservableCollection<TeamReviewRow> Reviews { get; } = [];
    /// <summary>Feedback on the review whose timeline is open below.</summary>
    public ObservableCollection<TeamFeedbackRow> Feedback { get; } = [];

    public bool SignedIn => _main.Cloud.SignedIn;
    public bool NotSignedIn => !SignedIn;
    public bool IsUltra => _main.Plan.IsUltra;

    /// <summary>A line saying what happened, and whether to read it as a
    /// warning. Null hides it.</summary>
    public string? Message { get => _message; private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); } }
    public bool HasMessage => _message is not null;
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value))
            {
                return;
            }
            // Only the commands with a busy condition are listed. AddClipCommand also depends on
            // UploadStatus, which notifies it separately.
            foreach (RelayCommand command in new[] { CreateCommand, AddClipCommand, InviteCommand, LeaveCommand, DeleteTeamCommand, NewKitCommand, SaveKitCommand, DeleteKitCommand, CreateReviewCommand })
            {
                command.NotifyCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// An invite, or any state other than "member", counts as no team.
    /// </summary>
    public bool HasTeam => _team is not null && _team.State == "member";
    public bool NoTeam => SignedIn && !HasTeam;
    public bool CanCreate => _list?.CanCreate == true;

    /// <summary>Why this person can't make a team, in their words. Mirrors the
    /// server, which refuses again: the UI only decides whether to show it.</summary>
    public string CreateReason => _list is null ? ""
        : _list.CanCreate ? $"A team has {_list.Seats} seats: you and four others, as editors or viewers."
        : _list.Reason.Length > 0 ? _list.Reason
        : "Teams come with Ultra, the Small Team plan.";
    public bool ShowUpgrade => SignedIn && !IsUltra && !HasTeam;

    /// <summary>Teams waiting on an answer. The empty-state wording changes
    /// when some show up with no team made yet.</summary>
    public bool HasInvites => Invites.Count > 0;
    /// <summary>The picker only shows once there's a choice to make.</summary>
    public bool ManyTeams => Teams.Count > 1;
    private string _newTeamName = "";
    /// <summary>The name typed before creating a team. Empty uses the
    /// account's own name.</summary>
    public string NewTeamName { get => _newTeamName; set => Set(ref _newTeamName, value ?? ""); }
    private TeamSummary? _picked;
    /// <summary>The team shown below: picked from <see cref="Teams"/>, or the
    /// one picked last time, or the person's own team.</summary>
    public TeamSummary? PickedTeam
    {
        get => _picked;
        set
        {
            if (value is null || value == _picked)
            {
                return;
            }
            _picked = value;
            Raise(nameof(PickedTeam));
            _main.DesktopSettings.Team = value.Id;
            _main.SaveDesktopSettingsSoon();
            // Not awaited. The generation check in OpenTeamAsync keeps a slower earlier open from
            // overwriting this one.
            OpenTeamAsync(value.Id);
        }
    }

    public string TeamName => _team?.Name ?? "";
    /// <summary>
    /// For example: "Editor · 3 of 5 seats · 1 clip · owned by" followed by the owner's name. The
    /// owner's own view leaves off the last part.
    /// </summary>
    public string TeamLine => _team is null ? ""
        : $"{RoleLabel(_team.Role)} · {_team.SeatsUsed} of {_team.SeatsMax} seats · {_team.Clips} {(_team.Clips == 1 ? "clip" : "clips")}"
            + (_team.Role == "owner" ? "" : " · owned by " + _team.OwnerName);

    /// <summary>The pool the whole team shares: the owner's space, used by
    /// every clip anyone added, counted.</summary>
    public string StorageText => _team is null ? ""
        : Format.Bytes(_team.Used) + " of " + Format.Bytes(_team.Limit) + " · the owner's Ultra space, shared with their own cloud library";
    /// <summary>
    /// A percentage from 0 to 100, not a 0–1 fraction. For example, Used 3 GB of a 10 GB Limit
    /// gives 30. A zero or negative Limit gives 0 instead of dividing by it, and use over the limit
    /// is capped at 100.
    /// </summary>
    public double StorageFraction => _team is null || _team.Limit <= 0 ? 0 : Math.Min(100.0, _team.Used * 100.0 / _team.Limit);
    public bool IsPaused => _team is not null && !_team.Active;
    public bool CanUpload => _team?.CanUpload == true;
    public bool CanBrand => _team?.CanBrand == true;
    public bool CanReview => _team?.CanReview == true;
    public bool CanManage => _team?.CanManage == true;
    public bool CanLeave => _team is not null && _team.Role != "owner";
    public string ArchiveText => _team is null ? ""
        : $"Clips older than {_team.ArchiveDays} days move to colder storage: still there to watch and download, just slower to start. Pin a clip to keep it from being removed.";

    // -- the sections --

    private string _section = "library";
    public string Section
    {
        get => _section;
        set { if (Set(ref _section, value)) { Raise(nameof(IsLibrary)); Raise(nameof(IsPeople)); Raise(nameof(IsBrand)); Raise(nameof(IsReviews)); } }
    }
    public bool IsLibrary => _section == "library";
    public bool IsPeople => _section == "people";
    public bool IsBrand => _section == "brand";
    public bool IsReviews => _section == "reviews";

    // -- the library --

    /// <summary>The line shown while a clip uploads: null hides it and lets
    /// another upload start.</summary>
    public string? UploadStatus { get => _uploadStatus; private set { if (Set(ref _uploadStatus, value)) { Raise(nameof(IsUploading)); AddClipCommand.NotifyCanExecuteChanged(); } } }
    public bool IsUploading => _uploadStatus is not null;
    public bool NoClips => HasTeam && Clips.Count == 0;

    // -- people --

    /// <summary>Who the next invite goes to: an @username or an 8-character friend code.</summary>
    private string _inviteWho = "";
    public string InviteWho { get => _inviteWho; set => Set(ref _inviteWho, value ?? ""); }
    private string _inviteRole = "editor";
    /// <summary>
    /// Anything other than "editor" or "viewer" is ignored and the previous role is kept.
    /// </summary>
    public string InviteRole { get => _inviteRole; set { if (value is "editor" or "viewer") Set(ref _inviteRole, value); } }
    public static IReadOnlyList<string> InviteRoles { get; } = ["editor", "viewer"];
    /// <summary>Deleting the team needs the word DELETE typed here first.</summary>
    private string _deleteConfirm = "";
    public string DeleteConfirm { get => _deleteConfirm; set => Set(ref _deleteConfirm, value ?? ""); }
    public string SeatsText => _team is null ? "" : $"{_team.SeatsUsed} of {_team.SeatsMax} seats used (invites count until they're answered)";

    // -- the team's brand kits --

    public static IReadOnlyList<RemoveAfterChoice> RemoveAfterChoices { get; } =
    [
        new("Keep them", null), new("After 30 days", 30), new("After 60 days", 60),
        new("After 90 days", 90), new("After 6 months", 180), new("After a year", 365),
    ];
    public RemoveAfterChoice RemoveAfter
    {
        // A server value that matches no choice shows as "Keep them". For example, 45 days
        // displays as the first choice even though archiving is on.
        get => RemoveAfterChoices.FirstOrDefault(c => c.Days == _team?.RemoveAfterDays) ?? RemoveAfterChoices[0];
        // Picking the choice already in effect sends nothing.
        set { if (value is not null && value.Days != _team?.RemoveAfterDays) SetRemoveAfterAsync(value.Days); }
    }

    /// <summary>The kit open in the editor below. Switching kits throws away
    /// anything still unsaved, files included.</summary>
    public TeamKitRow? SelectedKit
    {
        get => _selectedKit;
        set
        {
            if (!Set(ref _selectedKit, value))
            {
                return;
            }
            foreach (TeamKitRow kit in Kits)
            {
                kit.IsSelected = kit == value;
            }
            KitEditor = value is null ? null : new BrandEditorViewModel(
                value.Kit.ToBrand(
                    value.Kit.Logo > 0 ? "In the team's cloud" : null,
                    value.Kit.Intro > 0 ? "In the team's cloud" : null,
                    value.Kit.Outro > 0 ? "In the team's cloud" : null),
                () => _main.Dialogs, _ => KitChanged = true)
            { IsEnabled = CanBrand };
            // Written to the field, not through KitIsDefault, so opening a kit doesn't mark it as
            // changed.
            _kitIsDefault = value?.Kit.IsDefault == true;
            Raise(nameof(KitIsDefault));
            // Cleared after the editor is built, so nothing the new editor sets up counts as an
            // unsaved edit.
            KitChanged = false;
        }
    }

    /// <summary>The same editor the local brand kits use, over the picked
    /// team kit. Null with nothing picked: the panel shows a prompt then.</summary>
    public BrandEditorViewModel? KitEditor { get => _kitEditor; private set { if (Set(ref _kitEditor, value)) Raise(nameof(HasKit)); } }
    public bool HasKit => _kitEditor is not null;
    public bool NoKits => HasTeam && Kits.Count == 0;

    /// <summary>Whether this kit is the team's default.</summary>
    public bool KitIsDefault { get => _kitIsDefault; set { if (Set(ref _kitIsDefault, value)) KitChanged = true; } }
    public bool KitChanged { get => _kitChanged; private set => Set(ref _kitChanged, value); }

    // -- the team's review links --

    public static IReadOnlyList<ReviewLength> ReviewLengths { get; } =
    [
        new("1 day", 24), new("3 days", 72), new("A week", 168),
        new("2 weeks", 336), new("30 days", 720),
    ];
    /// <summary>The team clips that finished uploading, for the review form.</summary>
    public IEnumerable<TeamClipRow> ReviewableClips => Clips.Where(c => c.Clip.Uploaded);
    public TeamClipRow? ReviewClip { get => _reviewClip; set => Set(ref _reviewClip, value); }
    public ReviewLength ReviewLength { get => _reviewLength; set { if (value is not null) Set(ref _reviewLength, value); } }
    private string _reviewPassword = "";
    /// <summary>Empty makes a link anyone with it can open.</summary>
    public string ReviewPassword { get => _reviewPassword; set => Set(ref _reviewPassword, value ?? ""); }
    private string _reviewTitle = "";
    public string ReviewTitle { get => _reviewTitle; set => Set(ref _reviewTitle, value ?? ""); }
    public bool NoReviews => HasTeam && Reviews.Count == 0;
    /// <summary>The review row whose feedback timeline below is open.</summary>
    public TeamReviewRow? OpenReview { get => _openReview; set { if (Set(ref _openReview, value)) { Raise(nameof(HasOpenReview)); Feedback.Clear(); if (value is not null) LoadFeedbackAsync(value); } } }
    public bool HasOpenReview => _openReview is not null;

    // -- loading --

    /// <summary>Every team kit the person can take to (theirs and ones
    /// invited to), kept from the last load so an export can offer them
    /// without a network listing of its own.</summary>
    private IReadOnlyList<(TeamSummary Team, TeamKit Kit)> _cachedKits = [];
    internal IReadOnlyList<(TeamSummary Team, TeamKit Kit)> CachedKits => _cachedKits;

    /// <summary>Every team kit, for the export panel to pick from. Tolerant:
    /// a failed listing just means nothing new to offer, never a failed export.</summary>
    internal async Task<IReadOnlyList<(TeamSummary Team, TeamKit Kit)>> LoadKitsAsync()
    {
        TeamApi? api = Api();
        if (api is null)
        {
            return _cachedKits;
        }
        try
        {
            // Reuses the list from the last LoadAsync when there is one, so only the kits are
            // fetched here.
            TeamList list = _list ?? await api.ListAsync();
            var kits = new List<(TeamSummary Team, TeamKit Kit)>();
            foreach (TeamSummary team in list.Teams.Where(t => !t.IsInvite))
            {
                foreach (TeamKit kit in await api.KitsAsync(team.Id))
                {
                    kits.Add((team, kit));
                }
            }
            _cachedKits = kits;
        }
        catch (SquadException)
        {
            // Offers what was already fetched.
        }
        return _cachedKits;
    }

    /// <summary>Fetches the brand a team kit's files describe, for the editor to
    /// render by: the same renders as a local kit, the logo and the intro cards
    /// taken out of the team's own cloud first.</summary>
    internal Task<BrandStyle> FetchKitAsync(string team, TeamKit kit, System.Threading.CancellationToken cancel) =>
        Api() is { } api ? api.FetchKitAsync(team, kit, cancel)
            : throw new SquadException("Sign in on the Cloud page to use your team's brand kits.");

    /// <summary>Null while signed out: every team is attached to an account.</summary>
    private TeamApi? Api() => _main.Cloud is { SignedIn: true } c && c.Api is not null
        ? new TeamApi(c.Api, _main.Cloud.Settings.AccountId, _main.Cloud.Token!)
        : null;

    /// <summary>Reads the team this person is in (or isn't), and the clips,
    /// kits and review links of a team they pick. A failed read shows its
    /// message in the panel.</summary>
    internal async Task LoadAsync()
    {
        // Raised first so signed-in state and flags update at once, before the network read
        // finishes.
        RaiseAll();
        TeamApi? api = Api();
        if (api is null)
        {
            _list = null;
            _team = null;
            RaiseAll();
            return;
        }
        try
        {
            _list = await api.ListAsync();
            Invites.Clear();
            foreach (TeamSummary invite in _list.Teams.Where(t => t.IsInvite))
            {
                Invites.Add(new TeamInviteRow(invite, this));
            }
            Teams.Clear();
            foreach (TeamSummary team in _list.Teams.Where(t => !t.IsInvite))
            {
                Teams.Add(team);
            }
            // The team picked earlier if it still exists, else the person's
            // own, else the first one they're in.
            TeamSummary? initial = Teams.FirstOrDefault(t => t.Id == _main.DesktopSettings.Team)
                ?? Teams.FirstOrDefault(t => t.Role == "owner")
                ?? Teams.FirstOrDefault();
            // Sets the field, not the property: the setter would save the choice and start a
            // second, unawaited open of the same team.
            _picked = initial;
            Raise(nameof(PickedTeam));
            if (initial is not null)
            {
                await OpenTeamAsync(initial.Id);
            }
            else
            {
                _team = null;
                // No team left to show: ClearTeam also closes the kit editor and the open review.
                ClearTeam();
            }
            Message = null;
        }
        catch (SquadException ex)
        {
            Show(ex.Message, error: true);
        }
        RaiseAll();
    }

    /// <summary>Reads the team <paramref name="id"/> names: its clips, kits
    /// and review links. Invites follow the full list.</summary>
    private async Task OpenTeamAsync(string id)
    {
        TeamApi? api = Api();
        if (api is null)
        {
            return;
        }
        // Each open takes a fresh number, and the reply below is applied only if no later open has
        // started since. Picking team A and then team B quickly leaves B on screen even when A's
        // four reads finish last.
        int generation = ++_openGeneration;
        try
        {
            TeamInfo team = await api.GetAsync(id);
            var clips = await api.ClipsAsync(id);
            IReadOnlyList<TeamKit> kits = await api.KitsAsync(id);
            var reviews = await api.ReviewsAsync(id);
            // All four reads finish before anything is cleared, so a failed or stale read leaves
            // the previous team's rows on screen instead of a half-filled panel.
            if (generation != _openGeneration)
            {
                return; // a different team was picked while this read came in
            }
            _team = team;
            ClearTeam();
            FillMembers();
            foreach (TeamClip clip in clips)
            {
                Clips.Add(new TeamClipRow(clip, this));
            }
            foreach (TeamKit kit in kits)
            {
                Kits.Add(new TeamKitRow(kit, this));
            }
            foreach (TeamReview review in reviews)
            {
                Reviews.Add(new TeamReviewRow(review, this));
            }
            SelectedKit = Kits.FirstOrDefault();
            if (_picked is { } one)
            {
                // Keep this team's entries in _cachedKits current while the
                // other teams' entries stay as they were.
                _cachedKits = _cachedKits.Where(k => k.Team.Id != one.Id)
                    .Concat(kits.Select(k => (one, k))).ToList();
            }
        }
        catch (SquadException ex)
        {
            Show(ex.Message, error: true);
        }
        RaiseAll();
    }

    private void ClearTeam()
    {
        Members.Clear();
        Clips.Clear();
        Kits.Clear();
        Reviews.Clear();
        // Setting SelectedKit to null also drops KitEditor. Setting OpenReview to null clears the
        // feedback list.
        SelectedKit = null;
        OpenReview = null;
    }

    private void FillMembers()
    {
        Members.Clear();
        if (_team is null)
        {
            return;
        }
        foreach (TeamMember member in _team.Members)
        {
            // The owner's row is never manageable, even by someone who can manage the team.
            Members.Add(new TeamMemberRow(member, this, _team.CanManage && member.Role != "owner"));
        }
    }

    private void RaiseAll()
    {
        foreach (string name in new[]
        {
            nameof(SignedIn), nameof(NotSignedIn), nameof(IsUltra), nameof(HasTeam), nameof(NoTeam),
            nameof(CanCreate), nameof(CreateReason), nameof(ShowUpgrade), nameof(HasInvites),
            nameof(ManyTeams),
            nameof(TeamName), nameof(TeamLine), nameof(StorageText), nameof(StorageFraction),
            nameof(IsPaused), nameof(CanUpload), nameof(CanBrand), nameof(CanReview), nameof(CanManage),
            nameof(CanLeave), nameof(ArchiveText), nameof(NoClips), nameof(SeatsText), nameof(RemoveAfter),
            nameof(NoKits), nameof(ReviewableClips), nameof(NoReviews),
        })
        {
            Raise(name);
        }
    }

    private void Show(string text, bool error = false)
    {
        MessageIsError = error;
        Message = text;
    }

    /// <summary>Runs one team action, shows what came of it, then re-reads
    /// the panel.</summary>
    private async Task RunAsync(Func<TeamApi, Task> work, bool refresh = true, string? done = null)
    {
        TeamApi? api = Api();
        // A second action while one runs is dropped without a message. The commands are also
        // disabled through IsBusy.
        if (api is null || _isBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            await work(api);
            if (done is not null)
            {
                Show(done);
            }
            else
            {
                Message = null;
            }
        }
        catch (SquadException ex)
        {
            Show(ex.Message, error: true);
        }
        // A file the system refuses to read: one line, not an exception in
        // the shell.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Show(ex.Message, error: true);
        }
        finally
        {
            IsBusy = false;
        }
        if (refresh)
        {
            // The re-read clears the panel's message; what came of the action stays.
            (string? shown, bool isError) = (Message, MessageIsError);
            await LoadAsync();
            if (shown is not null && Message is null)
            {
                Show(shown, isError);
            }
        }
    }

    // -- the team itself --

    private Task CreateAsync() => RunAsync(async api =>
    {
        // A blank or space-only name falls back to the account name followed by "'s team".
        string name = _newTeamName.Trim();
        TeamInfo team = await api.CreateAsync(name.Length > 0 ? name : _main.Cloud.AccountName + "'s team");
        // Stored before RunAsync reloads, so the new team is the one picked.
        _main.DesktopSettings.Team = team.Id;
        NewTeamName = "";
    }, done: "Your team is ready. Invite up to four people on the People tab.");

    private Task InviteAsync()
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        if (_inviteWho.Trim().Length == 0)
        {
            Show("Type their @username or friend code.", error: true);
            return Task.CompletedTask;
        }
        return RunAsync(async api =>
        {
            // The server's reply replaces the team, so members and seat counts update without a
            // full reload. This is why refresh is false.
            _team = await api.InviteAsync(team.Id, _inviteWho, _inviteRole);
            InviteWho = "";
            FillMembers();
            RaiseAll();
        }, refresh: false, done: "Invited. They'll see it on their Team page.");
    }

    internal Task SetRoleAsync(TeamMember member, string role)
    {
        TeamInfo? team = _team;
        if (team is null || member.Role == role)
        {
            return Task.CompletedTask;
        }
        return RunAsync(async api =>
        {
            _team = await api.SetRoleAsync(team.Id, member.Account, role);
            FillMembers();
            RaiseAll();
        }, refresh: false);
    }

    internal Task RemoveMemberAsync(TeamMember member)
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        return RunAsync(async api =>
        {
            _team = await api.RemoveAsync(team.Id, member.Account);
            FillMembers();
            RaiseAll();
        }, refresh: false, done: member.IsInvite
            ? "The invite to " + member.Name + " is off."
            : member.Name + " is out of the team.");
    }

    private Task LeaveAsync()
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        return RunAsync(api => api.LeaveAsync(team.Id),
            done: "You left " + team.Name + ".");
    }

    private Task DeleteTeamAsync()
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        // Spaces around the word are ignored, but the match is case-sensitive: "delete" is
        // refused.
        if (_deleteConfirm.Trim() != "DELETE")
        {
            Show("Type DELETE in the box first. Every clip, brand kit and review link in the team goes, for everyone.", error: true);
            return Task.CompletedTask;
        }
        return RunAsync(async api =>
        {
            await api.DeleteAsync(team.Id);
            DeleteConfirm = "";
        }, done: team.Name + " is deleted.");
    }

    /// <summary>Null turns archiving off and keeps every clip where it is.</summary>
    private Task SetRemoveAfterAsync(int? days)
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        return RunAsync(async api =>
        {
            _team = await api.SetRemoveAfterAsync(team.Id, days);
            RaiseAll();
        }, refresh: false);
    }

    // -- the library --

    /// <summary>Adds a file from this computer to the team library, with its
    /// markers and a thumbnail.</summary>
    private async Task AddClipAsync()
    {
        TeamInfo? team = _team;
        if (team is null || Api() is not { } api || _main.Dialogs is not { } dialogs)
        {
            return;
        }
        string? path = await dialogs.PickClipAsync();
        if (path is null)
        {
            return;
        }
        ClipItemViewModel? local = _main.Clips.FirstOrDefault(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));

        // The file's own length, else the duration the library already read.
        double seconds = Mp4Info.ReadDuration(path)?.TotalSeconds ?? local?.File.Metadata?.Seconds ?? 0;
        if (seconds <= 0)
        {
            Show("That file doesn't look like a video RenroLor can read.", error: true);
            return;
        }

        long size = new FileInfo(path).Length;
        (int Width, int Height)? size2 = Mp4Info.ReadVideoSize(path);
        var markers = new JsonArray();
        foreach (ClipEvent marker in local?.Events ?? [])
        {
            // Markers come from the clip's local library entry. A file the library doesn't know is
            // uploaded with none.
            markers.Add(new JsonObject { ["type"] = marker.Type, ["time"] = marker.Time, ["text"] = marker.Text });
        }
        var details = new JsonObject
        {
            ["localId"] = CloudApi.LocalId(path, size),
            ["title"] = local is null ? Path.GetFileNameWithoutExtension(path) : (local.HasSummary ? local.Summary : local.Title),
            ["game"] = local?.Game ?? ClipMetadataFile.Read(path)?.Game ?? "Clip",
            ["recorded"] = new DateTimeOffset(File.GetCreationTimeUtc(path)).ToUnixTimeMilliseconds(),
            ["seconds"] = seconds,
            ["width"] = size2?.Width ?? 0,
            ["height"] = size2?.Height ?? 0,
            ["markers"] = markers,
        };

        string name = Path.GetFileName(path);
        UploadStatus = $"Adding {name} to {team.Name}…";
        string? thumb = null;
        try
        {
            // The card on the team's clip list.
            thumb = await ThumbnailFile.MakeAsync(path, 640);
            TeamClip added = await api.AddClipAsync(team.Id, details, path, thumb,
                new Progress<int>(p => UploadStatus = $"Uploading {name} to {team.Name}… {p}%"));
            Show(added.Title + " is in the team library.");
            _main.AddActivity(ActivityKind.Clip, "Added a clip to the team library of " + team.Name);
        }
        catch (SquadException ex)
        {
            Show(ex.Message, error: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            Show("Couldn't upload " + name + ": " + ex.Message, error: true);
        }
        finally
        {
            if (thumb is not null)
            {
                // The thumbnail is a temporary file, removed whether or not the upload succeeded.
                ThumbnailFile.Delete(thumb);
            }
            // Cleared only after the upload ends, which re-enables AddClipCommand through the
            // UploadStatus setter.
            UploadStatus = null;
        }
        // Re-reads only this team, not the full list, so the message shown above stays.
        await OpenTeamAsync(team.Id);
    }

    /// <summary>Saves a team clip to the local library's Team folder.</summary>
    internal async Task DownloadAsync(TeamClipRow row)
    {
        TeamInfo? team = _team;
        if (team is null || Api() is not { } api)
        {
            return;
        }
        string folder = Path.Combine(_main.ClipsFolder, "Team");
        // Characters not allowed in a file name are dropped. For example, the title "Win: 3/4"
        // becomes "Win 34". A title left empty falls back to the clip's id.
        string name = string.Concat((row.Clip.Title.Length > 0 ? row.Clip.Title : row.Clip.Game)
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
        row.Status = "Downloading…";
        try
        {
            Directory.CreateDirectory(folder);
            // UniquePath picks a name that doesn't collide with a file already in the Team folder.
            string file = ClipSharing.UniquePath(folder, (name.Length > 0 ? name : row.Clip.Id) + ".mp4");
            await api.DownloadClipAsync(team.Id, row.Clip.Id, file);
            await _main.RefreshClipsAsync();
            // Where it landed, named where the reader will find it.
            _main.ShowToast($"Saved to {Path.GetFileName(folder)}\\{Path.GetFileName(file)} in your clips folder");
        }
        catch (Exception ex) when (ex is SquadException or IOException or UnauthorizedAccessException or HttpRequestException)
        {
            Show("Couldn't download it: " + ex.Message, error: true);
        }
        finally
        {
            row.Status = null;
        }
    }

    internal Task PinAsync(TeamClipRow row)
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        return RunAsync(api => api.UpdateClipAsync(team.Id, row.Clip.Id,
            new JsonObject { ["pinned"] = !row.Clip.Pinned }));
    }

    internal Task DeleteClipAsync(TeamClipRow row)
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        return RunAsync(api => api.DeleteClipAsync(team.Id, row.Clip.Id),
            done: row.Title + " is out of the team library.");
    }

    /// <summary>Fills the review form with this clip and opens its section; the
    /// clip's own Review button on the Library section comes through here.</summary>
    internal void StartReview(TeamClipRow row)
    {
        // Null if the clip hasn't finished uploading. CreateReviewAsync then asks for a clip
        // instead of sending a review.
        ReviewClip = ReviewableClips.FirstOrDefault(c => c.Clip.Id == row.Clip.Id);
        ReviewTitle = row.Title;
        Section = "reviews";
    }

    // -- the team's brand kits --

    /// <summary>A new kit with nothing to carry yet: the first one is named
    /// after the team.</summary>
    private Task NewKitAsync()
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        return RunAsync(api => api.AddKitAsync(team.Id, new JsonObject
        {
            ["name"] = Kits.Count == 0 ? team.Name : $"Brand kit {Kits.Count + 1}",
        }), done: "A new brand kit. Give it a logo and a line of text, then save it.");
    }

    /// <summary>Saves the wordmark and the name, the caption style, whether
    /// this kit carries the team, and any new files. A file left at None is
    /// removed from the kit.</summary>
    private Task SaveKitAsync()
    {
        TeamInfo? team = _team;
        if (team is null || _selectedKit is not { } row || _kitEditor is not { } editor)
        {
            return Task.CompletedTask;
        }
        return RunAsync(async api =>
        {
            BrandStyle style = editor.ToStyle();
            await api.UpdateKitAsync(team.Id, row.Kit.Id, new JsonObject
            {
                ["name"] = style.Name,
                ["text"] = style.Text,
                ["font"] = style.Font,
                ["position"] = style.Corner,
                ["size"] = style.LogoSize,
                ["opacity"] = style.Opacity,
                ["colors"] = new JsonObject { ["accent"] = style.TextColor },
                ["captions"] = new JsonObject
                {
                    ["color"] = style.CaptionColor,
                    ["background"] = style.CaptionBox,
                },
                ["isDefault"] = _kitIsDefault,
            });
            foreach ((string role, string? file) in new[]
            {
                ("logo", style.LogoPath), ("intro", style.IntroPath), ("outro", style.OutroPath),
            })
            {
                long count = role == "logo" ? row.Kit.Logo : role == "intro" ? row.Kit.Intro : row.Kit.Outro;
                // A file is uploaded only if it was chosen in this editing session and still
                // exists on disk. It is deleted on the server only when the editor has none and
                // the kit had one (count above 0). A chosen file that has since gone missing is
                // neither uploaded nor deleted.
                if (editor.NewFiles.Contains(role) && file is not null && File.Exists(file))
                {
                    await api.PutKitFileAsync(team.Id, row.Kit.Id, role, file);
                }
                else if (file is null && count > 0)
                {
                    await api.DeleteKitFileAsync(team.Id, row.Kit.Id, role);
                }
            }
            // Reached only when every update above succeeded. After a failure the new files stay
            // marked, so the next save sends them again.
            editor.NewFiles.Clear();
        }, done: "Brand kit saved. Everyone in the team can pick it when they export.");
    }

    private Task DeleteKitAsync()
    {
        TeamInfo? team = _team;
        if (team is null || _selectedKit is not { } row)
        {
            return Task.CompletedTask;
        }
        return RunAsync(api => api.DeleteKitAsync(team.Id, row.Kit.Id), done: row.Kit.Name + " is deleted.");
    }

    // -- the team's review links --

    private Task CreateReviewAsync()
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        if (_reviewClip is not { } clip)
        {
            Show("Pick the team clip to send for review.", error: true);
            return Task.CompletedTask;
        }
        // An empty password is allowed and means no password. One to three characters are refused
        // before any request is made.
        if (_reviewPassword.Length > 0 && _reviewPassword.Length < 4)
        {
            Show("A review link's password is at least 4 characters, or leave it empty for none.", error: true);
            return Task.CompletedTask;
        }
        return RunAsync(async api =>
        {
            TeamReview review = await api.AddReviewAsync(team.Id, clip.Clip.Id, _reviewTitle, _reviewLength.Hours, _reviewPassword);
            // Cleared once the link is made, so the next link doesn't reuse the password by
            // accident.
            ReviewPassword = "";
            if (_main.Dialogs is { } dialogs && await dialogs.CopyTextAsync(review.Link))
            {
                _main.ShowToast("Review link copied. Send it with the password, if it has one.");
            }
        }, done: "Review link made and copied. Feedback shows up here, on the clip's timeline.");
    }

    internal async Task CopyLinkAsync(TeamReviewRow row)
    {
        if (_main.Dialogs is { } dialogs && await dialogs.CopyTextAsync(row.Review.Link))
        {
            _main.ShowToast("Review link copied");
        }
    }

    /// <summary>Turns the link off now; the feedback on it stays. Same as its
    /// own time running out, only here before then.</summary>
    internal Task EndReviewAsync(TeamReviewRow row)
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        // Zero hours ends the link now; any feedback already given stays.
        return RunAsync(api => api.SetReviewHoursAsync(team.Id, row.Review.Id, 0),
            done: "That review link is off.");
    }

    /// <summary>Opens the link for another seven days.</summary>
    internal Task ExtendReviewAsync(TeamReviewRow row)
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        // 168 hours is 7 × 24, one week.
        return RunAsync(api => api.SetReviewHoursAsync(team.Id, row.Review.Id, 168),
            done: "That review link is open for another week.");
    }

    internal Task DeleteReviewAsync(TeamReviewRow row)
    {
        TeamInfo? team = _team;
        if (team is null)
        {
            return Task.CompletedTask;
        }
        return RunAsync(api => api.DeleteReviewAsync(team.Id, row.Review.Id),
            done: "Review link and its feedback deleted.");
    }

    /// <summary>Puts the review's feedback under its video: one read of the
    /// whole review (its feedback rides along). A failed read shows its
    /// message.</summary>
    private async Task LoadFeedbackAsync(TeamReviewRow row)
    {
        TeamInfo? team = _team;
        if (team is null || Api() is not { } api)
        {
            return;
        }
        try
        {
            IReadOnlyList<TeamFeedback> all = (await api.ReviewAsync(team.Id, row.Review.Id)).Feedback;
            // The open review may have changed while this read was in flight. Only the row still
            // open gets its feedback filled in.
            if (!ReferenceEquals(_openReview, row))
            {
                return; // a different review was opened while this read came in
            }
            Feedback.Clear();
            foreach (TeamFeedback entry in all)
            {
                Feedback.Add(new TeamFeedbackRow(entry, row, this));
            }
        }
        catch (SquadException ex)
        {
            Show(ex.Message, error: true);
        }
    }

    /// <summary>Flips whether a feedback entry is resolved.</summary>
    internal async Task ResolveAsync(TeamFeedbackRow row)
    {
        TeamInfo? team = _team;
        if (team is null || Api() is not { } api)
        {
            return;
        }
        try
        {
            // The row takes the server's reply instead of flipping its own flag.
            row.Feedback = await api.ResolveAsync(team.Id, row.Review.Review.Id, row.Feedback.Id, !row.Feedback.Resolved);
        }
        catch (SquadException ex)
        {
            Show(ex.Message, error: true);
        }
    }

    internal static string RoleLabel(string role) => role switch
    {
        "owner" => "Owner",
        "editor" => "Editor",
        _ => "Viewer",
    };
}
