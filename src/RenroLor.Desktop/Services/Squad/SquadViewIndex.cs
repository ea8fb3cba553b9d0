using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services.Squad;

// A clip we hold of a squad moment: ours to keep, share, and save.
internal sealed class LocalView
{
    public string Moment { get; set; } = "";
    public string Path { get; set; } = "";
    public string Type { get; set; } = "";
    public string Game { get; set; } = "";
    public long MomentAt { get; set; }
    public long UtcStartMs { get; set; }
    public double Seconds { get; set; }
    public bool Uploaded { get; set; }
}

internal sealed class SquadViewIndex
{
    // The list is saved whole each time it changes, capped at this many views.
    private const int Keep = 2000;

    private readonly List<LocalView> _views;
    private string _file;

    public SquadViewIndex(string file)
    {
        _file = file;
        _views = Load(file);
    }

    public IReadOnlyList<LocalView> Views => _views;

    public LocalView? Find(string moment) => _views.FirstOrDefault(v => v.Moment == moment);

    public void Add(LocalView view)
    {
        // Re-adding a moment replaces the old view and moves it to the end, so each moment is held
        // once and counts as newest when trimming.
        _views.RemoveAll(v => v.Moment == view.Moment);
        _views.Add(view);
        // Oldest first out, so a library that is always being added to cannot
        // grow without end.
        if (_views.Count > Keep)
        {
            // The front of the list is oldest; at 2001 views this drops just the first one.
            _views.RemoveRange(0, _views.Count - Keep);
        }
        Save();
    }

    public void MarkUploaded(string moment)
    {
        LocalView? v = Find(moment);
        // An unknown moment is ignored and nothing is written.
        if (v == null)
        {
            return;
        }
        v.Uploaded = true;
        Save();
    }

    public void Clear()
    {
        _views.Clear();
        Save();
    }

    // Missing and unreadable are the same thing: nothing held, start empty.
    private static List<LocalView> Load(string? file)
    {
        if (file == null || !File.Exists(file))
        {
            return [];
        }
        try
        {
            // A file holding JSON null loads as an empty list.
            return JsonSerializer.Deserialize(File.ReadAllText(file), SquadViewJson.Default.ListLocalView) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void Save()
    {
        if (_file == null)
        {
            return;
        }
        try
        {
            // The folder may not exist on first save; without this the write throws and nothing is
            // kept on disk.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_views, SquadViewJson.Default.ListLocalView));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: the views stay in memory for this session.
        }
    }
}
