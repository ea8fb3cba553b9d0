using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services.Squad;

// La section « squad » de settings.json. Désactivée tant qu'on n'a ni code ni
// jeton : un joueur sans escouade ne voit rien de tout ça.
internal sealed class SquadSettings
{
    public static readonly IReadOnlyList<string> DefaultShareMoments =
        ["kill", "revive", "highlight", "match_end"];

    public static readonly IReadOnlyList<string> UploadChoices = ["highlights", "all", "off"];

    public string SquadId { get; set; } = "";
    public string SquadName { get; set; } = "";
    public string MemberId { get; set; } = "";
    public string Token { get; set; } = "";
    public string PlayerName { get; set; } = "";

    /// <summary>
    /// Computed from other fields, so it is never written to settings.json. It needs both SquadId
    /// and Token to be non-empty.
    /// </summary>
    [JsonIgnore]
    public bool InSquad => SquadId.Length > 0 && Token.Length > 0;

    public string Uploads { get; set; } = "highlights";
    public List<string> ShareMoments { get; set; } = DefaultShareMoments.ToList();
    public int UploadLimitMb { get; set; } = 25;

    public bool JoinOnDiscord { get; set; }

    public void Leave()
    {
        // Only membership fields are cleared. Player name, upload policy and sharing choices are
        // kept for the next squad.
        SquadId = SquadName = MemberId = Token = "";
    }
}
