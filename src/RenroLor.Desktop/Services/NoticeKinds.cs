/*
 * Turns each notice kind into the id string that settings store, a display label and a caption,
 * and turns an id back into its kind. FromId works by searching All and comparing against Id, so
 * Id and All must be changed together.
 */
namespace RenroLor.Desktop.Services;

internal static class NoticeKinds
{
    public static readonly IReadOnlyList<NoticeKind> All =
        [NoticeKind.FriendRequest, NoticeKind.Friends, NoticeKind.Clip, NoticeKind.Moment,
         NoticeKind.Squad, NoticeKind.Subscription, NoticeKind.Update];

    /// <summary>
    /// Update and any kind not named here fall to "update", so such kinds share that id and FromId
    /// returns whichever of them comes first in All.
    /// </summary>
    public static string Id(NoticeKind kind) => kind switch
    {
        NoticeKind.FriendRequest => "friend_request",
        NoticeKind.Friends => "friends",
        NoticeKind.Clip => "clip",
        NoticeKind.Moment => "moment",
        NoticeKind.Squad => "squad",
        NoticeKind.Subscription => "subscription",
        _ => "update",
    };

    /// <summary>
    /// Searches All in order with an exact, case-sensitive comparison. For example, "clip" gives
    /// Clip, while "Clip" or an unknown id gives null.
    /// </summary>
    public static NoticeKind? FromId(string id)
    {
        foreach (var kind in All)
            if (Id(kind) == id) return kind;
        return null;
    }

    /// <summary>
    /// Unnamed kinds fall to "Updates", the same default as Id.
    /// </summary>
    public static string Label(NoticeKind kind) => kind switch
    {
        NoticeKind.FriendRequest => "Friend requests",
        NoticeKind.Friends => "Friends online",
        NoticeKind.Clip => "Clips saved",
        NoticeKind.Moment => "Moments over the game",
        NoticeKind.Squad => "Squad",
        NoticeKind.Subscription => "Subscription",
        _ => "Updates",
    };

    /// <summary>What each kind of notification covers.</summary>
    public static string Caption(NoticeKind kind) => kind switch
    {
        NoticeKind.FriendRequest => "Someone wants to be friends, or said yes to your request.",
        NoticeKind.Friends => "A friend comes online or starts playing something.",
        NoticeKind.Clip => "After each clip and long recording is saved, and when a clip reaches the cloud.",
        NoticeKind.Moment => "Each kill, multi-kill, revive and assist as it's spotted, and a new personal best. Only over the game.",
        NoticeKind.Squad => "Someone joins or leaves your squad.",
        NoticeKind.Subscription => "A few days before your subscription renews or ends, and if your plan changes.",
        _ => "A new version of RenroLor is out.",
    };
}
