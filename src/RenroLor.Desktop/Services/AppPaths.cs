using System;
using System.IO;

namespace RenroLor.Desktop.Services;

/// <summary>Where the app and the engine keep their files.</summary>
internal static class AppPaths
{
    /// <summary>Settings, notices, timelines, art and packs: the user's local app data.</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RenroLor");

    /// <summary>Where clips go when renrolor.cfg names no folder.</summary>
    public static string DefaultClipsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "RenroLor");

    /// <summary>The capture engine. It has its own folder: the app restarts itself as RenroLor.exe,
    /// which on Windows is the same name as renrolor.exe.</summary>
    public static string EngineExe => Path.Combine(AppContext.BaseDirectory, "engine", "renrolor.exe");

    /// <summary>The engine's settings, shared with the Settings page.</summary>
    public static string EngineSettingsFile => Path.Combine(DataDir, "renrolor.cfg");

    /// <summary>Everything the engine printed in its last run, for "Open log".</summary>
    public static string EngineLogFile => Path.Combine(DataDir, "engine.log");

    /// <summary>The app's own settings.</summary>
    public static string DesktopSettingsFile => Path.Combine(DataDir, "settings.json");
}
