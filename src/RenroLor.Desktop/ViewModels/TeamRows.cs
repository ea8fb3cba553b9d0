/*
 * Row models made for a TeamViewModel to show team invites, members, clips, brand kits, review
 * links and review feedback. Each row keeps the server record it was built from and turns it into
 * display strings. Its commands call back into the owning TeamViewModel with the row or record, so
 * the actions themselves run there. Permission flags are read from the owner once, in the
 * constructor, so a row keeps the values it was built with. Rows whose state changes in place
 * raise change notices for the properties derived from that state.
 */
using RenroLor.Desktop.Services.Cloud;

namespace RenroLor.Desktop.ViewModels;

public sealed class TeamInviteRow
{
    internal TeamInviteRow(TeamSummary team, TeamViewModel owner)
    {
        Team = team;
        AcceptCommand = new RelayCommand(() => owner.AcceptAsync(team));
        DeclineCommand = new RelayCommand(() => owner.DeclineAsync(team));
    }

    public TeamSummary Team { get; }

    /// <summary>
    /// Names the inviter, or the team owner when InvitedBy is null, then the team name.
    /// </summary>
    public string Title => (Team.InvitedBy ?? Team.OwnerName) + " invited you to " + Team.Name;
    /// <summary>
    /// Only the exact role "viewer" gets the viewer wording; any other role, including unknown
    /// ones, is described as editor.
    /// </summary>
    public string Detail => "As " + (Team.Role == "viewer" ? "a viewer: watch and download the team's clips and review links" : "an editor: add clips, brand kits and review links") + ". The team's Ultra plan covers it.";

    public RelayCommand AcceptCommand { get; }
    public RelayCommand DeclineCommand { get; }
}

public sealed class TeamMemberRow : ObservableObject
{
    private readonly TeamViewModel _owner;

    internal TeamMemberRow(TeamMember member, TeamViewModel owner, bool canChange)
    {
        _owner = owner;
        Member = member;
        CanChange = canChange;
        RemoveCommand = new RelayCommand(() => owner.RemoveMemberAsync(member));
    }

    public TeamMember Member { get; }

    public bool CanChange { get; }

    public string Name => Member.Name;
    public string Initials => Format.Initials(Member.Name);

    public string Detail
    {
        get
        {
            // The "@handle · " prefix appears only when Handle is non-null; a pending invite shows
            // the not-answered text instead of its role label.
            var detail = Member.Handle is { } handle ? "@" + handle + " · " : "";
            return detail + (Member.IsInvite ? "Invited, hasn't answered yet" : TeamViewModel.RoleLabel(Member.Role));
        }
    }

    public string RoleText => TeamViewModel.RoleLabel(Member.Role);

    /// <summary>
    /// Plain role text is shown only where the role can't be changed.
    /// </summary>
    public bool ShowRoleText => !CanChange;

    public RelayCommand RemoveCommand { get; }

    public string Role
    {
        get => Member.Role;
        set
        {
            // Only "editor" or "viewer" values that differ from the current role reach the owner;
            // nothing is stored here, so the getter keeps returning Member.Role.
            if ((value == "editor" || value == "viewer") && value != Member.Role)
            {
                _owner.SetRoleAsync(Member, value);
            }
        }
    }
}

public sealed class TeamClipRow : ObservableObject
{
    private string? _status;
    private bool _confirmDelete;

    internal TeamClipRow(TeamClip clip, TeamViewModel owner)
    {
        Clip = clip;
        // Snapshotted from the owner at construction.
        CanChange = owner.CanUpload;
        CanReview = owner.CanReview;

        // Download is enabled only when the clip has finished uploading and no status is showing,
        // so a second download can't start over a running one.
        DownloadCommand = new RelayCommand(() => owner.DownloadAsync(this), () => _status == null && clip.Uploaded);
        PinCommand = new RelayCommand(() => owner.PinAsync(this));
        // Delete only opens the confirmation step; ConfirmDeleteCommand does the removal and
        // CancelDeleteCommand backs out.
        DeleteCommand = new RelayCommand(() => ConfirmDelete = true);
        ConfirmDeleteCommand = new RelayCommand(() => owner.DeleteClipAsync(this));
        CancelDeleteCommand = new RelayCommand(() => ConfirmDelete = false);
        ReviewCommand = new RelayCommand(() => owner.StartReview(this), () => clip.Uploaded);
    }

    public TeamClip Clip { get; }

    public bool CanChange { get; }
    public bool CanReview { get; }

    /// <summary>
    /// An empty title falls back to the game name, as in "&lt;game&gt; clip".
    /// </summary>
    public string Title => Clip.Title.Length > 0 ? Clip.Title : Clip.Game + " clip";

    public string Detail
    {
        get
        {
            // Game and duration always come first; size appears only when above zero, then the
            // uploader, then any flags, for example a clip with one review link ends in "· 1
            // review link".
            var parts = new List<string> { Clip.Game, Format.Duration(TimeSpan.FromSeconds(Clip.Seconds)) };
            if (Clip.Size > 0) parts.Add(Format.Bytes(Clip.Size));
            parts.Add("added by " + Clip.ByName);
            if (!Clip.Uploaded) parts.Add("still uploading");
            if (Clip.Archived) parts.Add("archived");
            if (Clip.Reviews > 0) parts.Add(Clip.Reviews == 1 ? "1 review link" : $"{Clip.Reviews} review links");
            return string.Join(" · ", parts);
        }
    }

    public string PinLabel => Clip.Pinned ? "Unpin" : "Pin";
    public bool IsPinned => Clip.Pinned;

    public string? Status
    {
        get => _status;
        set
        {
            // Set returns true only on a real change, and only then are HasStatus and the download
            // button's enabled state refreshed.
            if (Set(ref _status, value))
            {
                Raise(nameof(HasStatus));
                DownloadCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasStatus => _status is not null;

    public RelayCommand DownloadCommand { get; }

    public RelayCommand PinCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand ConfirmDeleteCommand { get; }
    public RelayCommand CancelDeleteCommand { get; }
    public RelayCommand ReviewCommand { get; }

    // Removal throws work away, so it gets a second step in place.
    public bool ConfirmDelete
    {
        get => _confirmDelete;
        set
        {
            // NotConfirmingDelete is derived from the same field, so it has to be raised
            // alongside.
            if (Set(ref _confirmDelete, value))
            {
                Raise(nameof(NotConfirmingDelete));
            }
        }
    }

    public bool NotConfirmingDelete => !_confirmDelete;

    public override string ToString() => Title;
}

public sealed class TeamKitRow : ObservableObject
{
    private bool _isSelected;

    internal TeamKitRow(TeamKit kit, TeamViewModel owner)
    {
        Kit = kit;
        // Selecting hands the row to the owner; IsSelected is not set by this command.
        SelectCommand = new RelayCommand(() => owner.SelectedKit = this);
    }

    public TeamKit Kit { get; }

    public string Name => Kit.Name;

    /// <summary>
    /// Null entries are dropped before joining, so separators appear only between present parts: a
    /// default kit with a logo and nothing else reads "Default · logo".
    /// </summary>
    public string Detail => string.Join(" · ", new[]
    {
        Kit.IsDefault ? "Default" : null,
        Kit.Logo > 0 ? "logo" : null,
        Kit.Text.Length > 0 ? "\"" + Kit.Text + "\"" : null,
        Kit.Intro > 0 ? "intro" : null,
        Kit.Outro > 0 ? "outro" : null,
        Kit.By.Length > 0 ? "by " + Kit.By : null,
    }.Where(p => p != null));

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public RelayCommand SelectCommand { get; }
}

public sealed class TeamReviewRow
{
    internal TeamReviewRow(TeamReview review, TeamViewModel owner)
    {
        Review = review;
        CanChange = owner.CanReview;
        // Copy and End are disabled for an expired link, while Extend and Delete stay available
        // either way.
        CopyCommand = new RelayCommand(() => owner.CopyLinkAsync(this), () => !review.Expired);
        EndCommand = new RelayCommand(() => owner.EndReviewAsync(this), () => !review.Expired);
        ExtendCommand = new RelayCommand(() => owner.ExtendReviewAsync(this));
        DeleteCommand = new RelayCommand(() => owner.DeleteReviewAsync(this));
        OpenCommand = new RelayCommand(() => owner.OpenReview = this);
    }

    public TeamReview Review { get; }

    public bool CanChange { get; }

    public string Title => Review.Title;

    public string Detail
    {
        get
        {
            // Expires is in Unix milliseconds, shown in local time.
            var expires = DateTimeOffset.FromUnixTimeMilliseconds(Review.Expires).LocalDateTime;
            // The feedback part has three outcomes: 0 notes gives "no feedback yet", 5 notes with
            // 2 open gives "5 notes, 2 open", and 5 with 0 open gives "5 notes, all resolved".
            var parts = new List<string>
            {
                Review.Expired ? "Ended " + Format.When(expires) : $"Open until {expires:d MMM, HH:mm}",
                Review.Password ? "with a password" : "no password",
                Review.Opened is { } opened ? "opened " + Format.When(DateTimeOffset.FromUnixTimeMilliseconds(opened).LocalDateTime) : "not opened yet",
                Review.Feedback == 0 ? "no feedback yet" : Review.Open > 0 ? $"{Review.Feedback} notes, {Review.Open} open" : $"{Review.Feedback} notes, all resolved",
            };
            return string.Join(" · ", parts);
        }
    }

    public bool IsOpen => !Review.Expired;

    public RelayCommand CopyCommand { get; }

    public RelayCommand EndCommand { get; }
    public RelayCommand ExtendCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand OpenCommand { get; }
}

// One timed note from a viewer, with the review link it belongs to so Resolve
// knows which link to send it to.
public sealed class TeamFeedbackRow : ObservableObject
{
    /// <summary>
    /// Replaced as a whole through Feedback rather than changed field by field.
    /// </summary>
    private TeamFeedback _feedback;

    internal TeamFeedbackRow(TeamFeedback feedback, TeamReviewRow review, TeamViewModel owner)
    {
        _feedback = feedback;
        Review = review;
        ResolveCommand = new RelayCommand(() => owner.ResolveAsync(this));
    }

    public TeamReviewRow Review { get; }

    public TeamFeedback Feedback
    {
        get => _feedback;
        set
        {
            // When the value is unchanged it returns before raising, so no notices fire for the
            // same record.
            if (!Set(ref _feedback, value))
            {
                return;
            }
            Raise(nameof(IsResolved));
            Raise(nameof(ResolveLabel));
        }
    }

    public string At => Format.Duration(TimeSpan.FromSeconds(_feedback.Time));
    /// <summary>
    /// Notes written by team members get " (team)" after the name.
    /// </summary>
    public string Name => _feedback.FromTeam ? _feedback.Name + " (team)" : _feedback.Name;
    public string Text => _feedback.Text;

    public bool IsResolved => _feedback.Resolved;
    public string ResolveLabel => _feedback.Resolved ? "Reopen" : "Resolve";

    public RelayCommand ResolveCommand { get; }
}
