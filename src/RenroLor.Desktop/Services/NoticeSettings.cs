using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services;

/// <summary>
/// Which notifications the user wants to see, and which ones have already been announced.
/// </summary>
internal sealed class NoticeSettings
{
    /// <summary>The master switch for all notifications.</summary>
    public bool On { get; set; } = true;

    /// <summary>The kinds switched off (<see cref="NoticeKinds.Id"/>); <see cref="IsOn"/> says the rest.</summary>
    public List<string> Muted { get; set; } = [];

    /// <summary>Request notifications already shown, so the same one is not announced twice.</summary>
    public List<string> AnnouncedRequests { get; set; } = [];

    /// <summary>The end of the subscription already given a few days' notice, so once per one.</summary>
    public long? RenewalNoticed { get; set; }

    /// <summary>
    /// A kind is on unless its id is muted, so kinds not listed are on by default.
    /// </summary>
    public bool IsOn(NoticeKind kind) => !Muted.Contains(NoticeKinds.Id(kind));

    /// <summary>
    /// The master switch overrides every per-kind setting.
    /// </summary>
    public bool Allows(NoticeKind kind) => On && IsOn(kind);

    public void Set(NoticeKind kind, bool on)
    {
        var id = NoticeKinds.Id(kind);
        // Every copy is removed before one is added, so Muted holds each id at most once, even if
        // the saved list had duplicates.
        Muted.RemoveAll(m => m == id);
        if (!on) Muted.Add(id);
    }
}
