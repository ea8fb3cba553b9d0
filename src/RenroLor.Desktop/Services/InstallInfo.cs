using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RenroLor.Desktop.Services;

/// <summary>Keeps Apps &gt; Installed apps in step with the running build.</summary>
/// <remarks>
/// The installer records DisplayVersion at install time, so a patch update can leave it
/// stale; the app keeps the record current itself.
/// </remarks>
[SupportedOSPlatform("windows")]
internal static class InstallInfo
{
    // Inno Setup's AppId. If MyAppId changes in installer.iss this must change with it.
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6F1B8E2A-4C7D-4E59-9A3B-CE1A2D7F5B10}_is1";

    public static void Refresh()
    {
        try
        {
            // Only the per-user key is opened; when it is absent, nothing is written.
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: true);
            if (key is null)
            {
                return; // not installed — nothing to correct
            }
            var current = UpdateFeed.CurrentVersion.ToString(3);
            if (key.GetValue("DisplayVersion") as string == current)
            {
                return; // already right
            }
            key.SetValue("DisplayVersion", current);
            // The name is rewritten only when the version differed.
            key.SetValue("DisplayName", "RenroLor");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Best-effort cosmetics; never worth surfacing to the player.
        }
    }
}
