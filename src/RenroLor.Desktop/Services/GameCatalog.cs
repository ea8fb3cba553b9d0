/*
 * Maps a game's display name to the way the recorder picks up its events, and turns that way into
 * a short label for players; any name not listed falls back to reading the screen.
 */
namespace RenroLor.Desktop.Services;

/// <summary>
/// How the recorder picks up events in each supported game; any other game has its screen read.
/// </summary>
internal static class GameCatalog
{
    /// <summary>
    /// Screen is the first member, so it is also the enum's default value; Describe gives every
    /// other member its own label and sends Screen through its catch-all arm.
    /// </summary>
    public enum Method { Screen, Killfeed, GameApi, ConsoleLog, Hotkey, Journal }

    /// <summary>
    /// Lookups ignore case but nothing else: "counter-strike 2" finds GameApi, while "Counter
    /// Strike 2" without the hyphen finds nothing and gets Screen.
    /// </summary>
    static readonly Dictionary<string, Method> Methods = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Counter-Strike 2"]     = Method.GameApi,
        ["Dota 2"]               = Method.GameApi,
        ["League of Legends"]    = Method.GameApi,
        ["Rocket League"]        = Method.GameApi,
        ["Team Fortress 2"]      = Method.ConsoleLog,
        ["Valorant"]             = Method.Killfeed,
        ["Marvel Rivals"]        = Method.Killfeed,
        ["Rainbow Six Siege"]    = Method.Killfeed,
        ["Delta Force"]          = Method.Killfeed,
        ["Deadlock"]             = Method.Killfeed,
        ["Halo Infinite"]        = Method.Killfeed,
        ["Paladins"]             = Method.Killfeed,
        ["Splitgate"]            = Method.Killfeed,
        ["ARC Raiders"]          = Method.Journal,
        ["Escape from Tarkov"]   = Method.Journal,
        ["Hunt: Showdown 1896"]  = Method.Journal,
        ["Helldivers 2"]         = Method.Journal,
        ["Deep Rock Galactic"]   = Method.Journal,
        ["Roblox"]               = Method.Hotkey,
        ["Minecraft"]            = Method.Hotkey,
    };

    /// <summary>
    /// An unlisted name gets Screen: "Apex Legends" has no entry here, so its screen is read.
    /// </summary>
    public static Method For(string game) => Methods.GetValueOrDefault(game, Method.Screen);

    /// <summary>What the method for a game means, in a few words a player can read.</summary>
    public static string Describe(string game) => For(game) switch
    {
        Method.GameApi    => "Official game events",
        Method.ConsoleLog => "Reads the game's console log",
        Method.Killfeed   => "Reads the killfeed",
        Method.Hotkey     => "Universal HUD reader",
        Method.Journal    => "Keeps a journal of each run",
        _ => "Reads the screen",
    };
}
