using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services;

/// <summary>One notification the app showed, as it read at the time.</summary>
internal sealed class NoticeRecord
{
    public DateTimeOffset Time { get; set; }
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>What a click opens, if anything.</summary>
    public string? Target { get; set; }

    public bool Read { get; set; }
}

/// <summary>The list of recent notifications, newest first and capped at a fixed number.</summary>
internal static class NoticeHistory
{
    /// <summary>How many records are kept; older ones are dropped.</summary>
    public const int MaxKept = 60;

    public static List<NoticeRecord> Load(string file)
    {
        try
        {
            // A missing file gives an empty list.
            if (File.Exists(file))
                return Trim((JsonSerializer.Deserialize(File.ReadAllText(file), NoticeJson.Default.ListNoticeRecord)
                             ?? [])
                            .Where(r => r.Time > DateTimeOffset.UnixEpoch.AddYears(10))
                            .OrderByDescending(r => r.Time)
                            .ToList());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { /* a file that can't be read is none read */ }
        return [];
    }

    public static void Save(string file, IEnumerable<NoticeRecord> records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Save trims but does not sort, so callers must pass records newest first or the wrong
        // ones are cut.
        File.WriteAllText(file, JsonSerializer.Serialize(Trim(records.ToList()), NoticeJson.Default.ListNoticeRecord));
    }

    public static List<NoticeRecord> Trim(List<NoticeRecord> records)
    {
        // The list is changed in place and returned, keeping its first MaxKept entries.
        if (records.Count > MaxKept) records.RemoveRange(MaxKept, records.Count - MaxKept);
        return records;
    }
}
