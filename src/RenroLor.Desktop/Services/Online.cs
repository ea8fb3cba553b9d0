namespace RenroLor.Desktop.Services;

/// <summary>Connection settings for the online sync server: the address, the device's stable id,
/// and a small helper for protecting a remembered login with this PC's account.</summary>
internal static class Online
{
    /// <summary>The address this build came with, stamped in by the installer so a shipped build
    /// knows its server with nothing configured; empty in a local build, where the field decides.</summary>
    public static string BuiltInServer { get; } =
        typeof(Online).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "OnlineServer")?.Value ?? "";

    /// <summary>The server address in use: the field if filled, or the built-in one. Empty when
    /// neither is set.</summary>
    public static string ServerUrl(DesktopSettings settings)
    {
        // Trimming first makes a field holding only spaces count as empty, so it falls back to the
        // built-in address.
        var server = settings.OnlineServer.Trim();
        if (server.Length == 0) server = BuiltInServer;
        return server.TrimEnd('/');
    }

    /// <summary>This computer's id for sync, created once and kept: a random 32-character hex key.</summary>
    public static string DeviceId(DesktopSettings settings)
    {
        // Any id shorter than 8 characters, including an empty one, is replaced. The new id is
        // stored on settings, so later calls return the same id.
        if (settings.DeviceId.Length < 8) settings.DeviceId = Guid.NewGuid().ToString("N");
        return settings.DeviceId;
    }

    /// <summary>A login token bound to this computer on Windows; elsewhere the token is kept as is.</summary>
    public static string Protect(string token) => OperatingSystem.IsWindows() ? UpdateToken.Protect(token) : token;

    /// <summary>
    /// Reverses Protect: on Windows it goes through UpdateToken, and elsewhere the stored value
    /// comes back unchanged.
    /// </summary>
    public static string Unprotect(string stored) => OperatingSystem.IsWindows() ? UpdateToken.Unprotect(stored) : stored;
}
