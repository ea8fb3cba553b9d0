using System.Text.Json;
using System.Text.Json.Nodes;


namespace RenroLor.Desktop.Services;


/// <summary>
/// A report the tool sent: the id and secret it was given back, its title and when it went.
/// </summary>
internal sealed class SentReport
{
    public long Id { get; set; }
    /// <summary>
    /// Secret and Title start empty rather than null until set.
    /// </summary>
    public string Secret { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTimeOffset Sent { get; set; }
}
