/*
 * Builds a fixed display row for one squad member from its SquadMemberState and flags the caller
 * works out. The label, status text and permissions are all settled in the constructor. Its three
 * commands call back into the owning SquadViewModel with the row itself. Link and unlink share one
 * owner method, told apart by a boolean.
 */
using RenroLor.Desktop.Services.Squad;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One person on the squad: whether they're online, what they're playing, and whether they're
/// playing it with you.</summary>
public sealed class SquadMemberRow
{
    internal SquadMemberRow(SquadMemberState member, bool isYou, bool playingWithYou, bool unlinked, bool canRemove,
        SquadViewModel owner)
    {
        Id = member.Id;
        Name = isYou ? member.Name + " (you)" : member.Name;
        Initial = Format.Initials(member.Name);
        IsOnline = member.Online;
        IsYou = isYou;
        IsOwner = member.Owner;
        PlayingWithYou = playingWithYou;
        IsUnlinked = unlinked;
        CanRemove = canRemove;
        // Checks run in order: offline wins even when a game is set, an empty game gives "Online",
        // and only then does playingWithYou choose the wording, e.g. online in game "X" with
        // playingWithYou true gives "Playing X with you".
        Status = !member.Online ? "Offline"
            : member.Game.Length == 0 ? "Online"
            : playingWithYou ? $"Playing {member.Game} with you"
            : $"Playing {member.Game}";
        UnlinkCommand = new RelayCommand(() => owner.Unlink(this, false));
        LinkCommand = new RelayCommand(() => owner.Unlink(this, true));
        RemoveCommand = new RelayCommand(() => owner.RemoveAsync(this));
    }

    public string Id { get; }
    public string Name { get; }
    public string Initial { get; }
    public string Status { get; }
    public bool IsOnline { get; }
    public bool IsYou { get; }
    public bool IsOwner { get; }
    public bool PlayingWithYou { get; }
    public bool IsUnlinked { get; }
    /// <summary>
    /// Neither unlink nor link is offered on your own row, whatever the other flags say.
    /// </summary>
    public bool CanUnlink => PlayingWithYou && !IsYou;
    public bool CanLink => IsUnlinked && !IsYou;
    public bool CanRemove { get; }
    public RelayCommand UnlinkCommand { get; }
    public RelayCommand LinkCommand { get; }
    public RelayCommand RemoveCommand { get; }
}
