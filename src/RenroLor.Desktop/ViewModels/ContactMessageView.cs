using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One of the player's own messages, and whatever reply came back.</summary>
public sealed class ContactMessageView
{
    internal ContactMessageView(ContactMessage message)
    {
        // Any kind other than "bug" shows as a plain message.
        Kind = message.Kind == "bug" ? "BUG REPORT" : "MESSAGE";
        Text = message.Text;
        // Shown in the local time zone and the user's culture, so the text depends on the machine
        // it runs on.
        Sent = message.Sent.ToLocalTime().ToString("MMM d, h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
        Reply = message.Reply;
    }

    public string Kind { get; }
    public string Text { get; }
    public string Sent { get; }

    /// <summary>Null while it's still waiting for an answer.</summary>
    public string? Reply { get; }

    /// <summary>
    /// Only null counts as waiting; an empty reply still shows as answered.
    /// </summary>
    public bool HasReply => Reply != null;
    public string Status => HasReply ? "Answered" : "Waiting for an answer";
}
