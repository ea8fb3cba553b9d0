using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenroLor.Desktop.Services.Cloud;
using RenroLor.Desktop.Services.Editing;
using RenroLor.Desktop.Services.Squad;
using RenroLor.Desktop.Services.Stats;

namespace RenroLor.Desktop.Services;

/// <summary>The app's own settings (settings.json); the engine's are in renrolor.cfg.</summary>
internal sealed class DesktopSettings
{
    /// <summary>The file it was read from; null for a preview, which never saves.</summary>
    [JsonIgnore] public string? File { get; private set; }

    /// <summary>No settings file existed yet: this is the first start on this PC.</summary>
    [JsonIgnore] public bool WasNew { get; private set; }

    public bool CloseToTray { get; set; } = true;
    public string SidePanelHotkey { get; set; } = "Alt+Shift+C";
    public string SidePanelEdge { get; set; } = "right";
    public int Resolution { get; set; }
    public int ShareLimitMb { get; set; } = 10;
    public int DeleteAfterDays { get; set; }
    public int MaxLibraryGb { get; set; }
    public bool GameArtOnline { get; set; } = true;
    public StatsOverlaySettings StatsOverlay { get; set; } = new();
    public BrandStyle Brand { get; set; } = new();
    public string AccentTheme { get; set; } = "hazard";
    public string? CustomAccent { get; set; }
    public bool AdaptiveTheme { get; set; } = true;
    public bool BackgroundMotion { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateRepo { get; set; } = "";
    public string UpdateToken { get; set; } = "";
    public bool GameNotifications { get; set; } = true;
    public NoticeSettings Notices { get; set; } = new();
    public string OnlineServer { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public CloudSettings Cloud { get; set; } = new();
    public SquadSettings Squad { get; set; } = new();
    public ReferralSettings Referral { get; set; } = new();
    public bool ShareSquadWithFriends { get; set; } = true;
    public string? Team { get; set; }
    public List<SentReport> SentReports { get; set; } = [];
    public bool ShowMatches { get; set; }
    public bool ShowAllGames { get; set; }
    public List<string> ImportFolders { get; set; } = [];
    public Dictionary<string, int> JournalPlayerKills { get; set; } = [];
    public int PlayerVolume { get; set; } = 100;
    public string EditExportQuality { get; set; } = "";
    public string EditExportShape { get; set; } = "original";
    public double EditExportFocus { get; set; } = 0.5;
    public string EditExportBrand { get; set; } = "";
    public bool EditExportCaptions { get; set; }

    /// <summary>Reads the settings; a missing or broken file gives the defaults. A null file is a preview.</summary>
    public static DesktopSettings Load(string? file)
    {
        DesktopSettings? settings = null;
        try
        {
            if (file != null && System.IO.File.Exists(file))
                settings = JsonSerializer.Deserialize(System.IO.File.ReadAllText(file), DesktopSettingsJson.Default.DesktopSettings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            settings = null;
        }
        settings ??= new DesktopSettings { WasNew = file != null && !System.IO.File.Exists(file) };
        settings.File = file;
        return settings;
    }

    /// <summary>Writes the settings back to their file; a preview has none and saves nothing.</summary>
    public void Save()
    {
        if (File == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        var temp = File + ".tmp";
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(this, DesktopSettingsJson.Default.DesktopSettings));
        System.IO.File.Move(temp, File, overwrite: true);
    }
}

/// <summary>The in-game stats overlay: on or off, its rows, its corner and its hotkey.</summary>
internal sealed class StatsOverlaySettings
{
    public bool On { get; set; }
    public bool Fps { get; set; } = true;
    public bool Lows { get; set; } = true;
    public bool Cpu { get; set; } = true;
    public bool Gpu { get; set; } = true;
    public bool GpuTemp { get; set; }
    public bool Vram { get; set; }
    public bool Ram { get; set; }
    public string Corner { get; set; } = "top-left";
    public string Hotkey { get; set; } = "Alt+Shift+F";

    [JsonIgnore] public StatsChoice Choice => new(Fps, Lows, Cpu, Gpu, GpuTemp, Vram, Ram);
}

/// <summary>This PC's invite link, who invited it, and the rewards already shown.</summary>
internal sealed class ReferralSettings
{
    public string Code { get; set; } = "";
    public string Link { get; set; } = "";
    /// <summary>Kept protected (<see cref="Online"/>), as it proves the link is this PC's.</summary>
    public string Secret { get; set; } = "";
    public string InvitedBy { get; set; } = "";
    public string InviteCode { get; set; } = "";
    public int Friends { get; set; }
    public bool FreshInstall { get; set; }
    public DateTimeOffset? FirstStart { get; set; }
    public bool Announced { get; set; }
    public List<string> SeenRewards { get; set; } = [];
}
