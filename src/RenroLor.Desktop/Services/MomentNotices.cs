namespace RenroLor.Desktop.Services;

/// <summary>
/// The short text shown for each moment as it arrives. A moment can be a kill, the number
/// of kills this match, a streak or a new best.
/// </summary>
/// <remarks>
/// Kill totals take the larger of the match's own tally and the kills counted here. Deaths
/// reset the multi-kill and the streak. Revives and assists say what they are. The match's
/// end gives the score.
/// </remarks>
internal sealed class MomentNotices
{
    /// <summary>Kills this close together count as one multi.</summary>
    internal static readonly TimeSpan MultiKillGap = TimeSpan.FromSeconds(4);

    /// <summary>
    /// MinValue keeps the first kill from ever falling within MultiKillGap.
    /// </summary>
    private DateTime _lastKill = DateTime.MinValue;
    private int _multi;
    private int _streak;
    private bool _bestAnnounced;
    private bool _useMatchKills = true;
    private int _kills;
    private int _deaths;
    private int _assists;

    public void Reset()
    {
        _multi = _streak = _kills = _deaths = _assists = 0;
        _lastKill = DateTime.MinValue;
        _bestAnnounced = false;
        _useMatchKills = true;
    }

    /// <summary>What to say for this one, or <c>null</c> when nothing stands out.</summary>
    public string? OnMoment(string type, DateTime at, int matchKills, int bestKills)
    {
        switch (type)
        {
            case "match_start":
                Reset();
                return "Match started";
            case "kill":
            {
                _kills++;
                _streak++;
                // The gap is measured from the previous kill, so kills at 0 s, 3 s and 6 s give a
                // multi of 1, 2 and 3.
                _multi = at - _lastKill <= MultiKillGap ? _multi + 1 : 1;
                _lastKill = at;
                // After a match_end this uses only the kills counted here, until the next
                // match_start.
                var total = _useMatchKills ? Math.Max(matchKills, _kills) : _kills;

                // This fires at most once between resets, and only when a previous best exists and
                // is beaten, not just equalled.
                if (!_bestAnnounced && bestKills > 0 && total > bestKills)
                {
                    _bestAnnounced = true;
                    return $"New personal best · {total} kills";
                }
                // A new best outranks a multi-kill, which outranks a streak message every fifth
                // kill.
                if (_multi >= 2) return MultiKill(_multi);
                if (_streak >= 5 && _streak % 5 == 0) return $"{_streak} kills without dying";
                return total > 1 ? $"Kill · {total} this match" : "Kill";
            }
            case "death":
                _deaths++;
                _streak = 0;
                _multi = 0;
                return null;
            case "assist":
                _assists++;
                return "Assist";
            case "revive":
                return "Revive";
            case "match_end":
            {
                var said = $"Match over · {(_useMatchKills ? Math.Max(matchKills, _kills) : _kills)} / {_deaths} / {_assists}";
                Reset();
                // This must come after Reset, which sets the flag back to true.
                _useMatchKills = false;
                return said;
            }
            default:
                return null;
        }
    }

    internal static string MultiKill(int count) => count switch
    {
        2 => "Double kill",
        3 => "Triple kill",
        4 => "Quad kill",
        _ => $"{count} kills in a row",
    };
}
