namespace RenroLor.Desktop.Services;

/// <summary>A game found on this computer.</summary>
/// <param name="Name">The name the launchers know the game by.</param>
/// <param name="Store">The launcher the game came from.</param>
/// <param name="Folder">Where the game is installed.</param>
/// <param name="Exe">The program to watch for.</param>
/// <param name="SteamAppId">The Steam store id, when the game is from Steam.</param>
sealed record GameInstall(string Name, string Store, string? Folder, string? Exe, int? SteamAppId = null);

/// <summary>What is installed, as far as anything could be found out.</summary>
sealed class GameScan
{
    /// <summary>The installed games, by name.</summary>
    public IReadOnlyDictionary<string, GameInstall> Installed { get; }

    /// <summary>Where Steam is installed, if it is.</summary>
    public string? SteamPath { get; }

    /// <summary>False when the scan could not complete.</summary>
    public bool Known { get; }

    /// <summary>
    /// Lookups by game name use the comparer of the dictionary passed in.
    /// </summary>
    public GameScan(IReadOnlyDictionary<string, GameInstall> installed, string? steamPath, bool known)
    {
        Installed = installed;
        SteamPath = steamPath;
        Known = known;
    }

    /// <summary>
    /// Whether a game should be offered to the player. An unknown scan offers everything.
    /// </summary>
    public bool IsInstalled(string game) => !Known || Installed.ContainsKey(game);

    /// <summary>
    /// This returns null for a game it does not hold even when Known is false, unlike IsInstalled.
    /// </summary>
    public GameInstall? Find(string game) => Installed.GetValueOrDefault(game);

    /// <summary>
    /// Empty and not Known: IsInstalled says yes to every game while Find finds none.
    /// </summary>
    public static GameScan Unknown { get; } = new(new Dictionary<string, GameInstall>(), null, false);
}

/// <summary>A game and the executables it runs as.</summary>
sealed record GameTarget(string Name, IReadOnlyList<string> Executables);
