/*
 * Builds a newest-first clip list from the main folder and any extra folders, then drops
 * remembered entries for paths that no scan reported. File watcher events all funnel into one
 * restartable timer, so a burst of events raises Changed once after 400 ms of quiet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

namespace RenroLor.Desktop.Services;

/// <summary>Keeps track of what's on disk, and notices when that changes.</summary>
internal sealed partial class ClipLibrary : IDisposable
{
    /// <summary>
    /// Keys compare case-insensitively. Scan takes a lock on this dictionary before pruning it.
    /// </summary>
    private readonly Dictionary<string, (DateTime writeTime, long length, DateTime sidecarTime, DateTime created, ClipFile info)> _known =
        new(StringComparer.OrdinalIgnoreCase);

    public string Folder { get; private set; } = AppPaths.DefaultClipsDir;
    public IReadOnlyList<string> ExtraFolders { get; set; } = Array.Empty<string>();

    public IReadOnlyList<ClipFile> Scan()
    {
        var clips = new List<ClipFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ScanFolder(Folder, clips, seen);
        foreach (var folder in ExtraFolders) ScanFolder(folder, clips, seen);
        // displayed newest-first
        clips.Sort((a, b) => b.Created.CompareTo(a.Created));
        lock (_known)
        {
            // ToList copies the stale keys first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var missing in _known.Keys.Where(p => !seen.Contains(p)).ToList())
            {
                _known.Remove(missing);
            }
        }
        return clips;
    }

    public event Action? Changed;
    private FileSystemWatcher? _watcher;
    private Timer? _debounce;

    private void OnFileCreated(object sender, FileSystemEventArgs e) => Debounce();
    private void OnFileChanged(object sender, FileSystemEventArgs e) => Debounce();
    private void OnFileRenamed(object sender, RenamedEventArgs e) => Debounce();

    /// <summary>
    /// Each event disposes the pending timer and starts a new one-shot timer, so Changed fires on a
    /// thread-pool thread.
    /// </summary>
    private void Debounce() { _debounce?.Dispose(); _debounce = new Timer(_ => Changed?.Invoke(), null, 400, Timeout.Infinite); }
    public void Dispose() { _watcher?.Dispose(); _debounce?.Dispose(); }
}
