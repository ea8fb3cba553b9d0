/*
 * Builds the clip list from folders on disk and follows the active clips folder for changes.
 * ScanFolder reuses the cached entry in _known when an mp4's write time, length and sidecar write
 * time all match; otherwise it reads the sidecar and duration again and re-caches. Access to
 * _known is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenroLor.Desktop.Services;

internal sealed partial class ClipLibrary
{
    /// <summary>Adds the clips under one folder, re-reading only files that changed since the last scan.</summary>
    private void ScanFolder(string folder, List<ClipFile> clips, HashSet<string> seen)
    {
        if (!Directory.Exists(folder)) return;
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*.mp4", SearchOption.AllDirectories))
            {
                // The seen set is shared across folders, so a path reached from two scanned
                // folders is listed only once.
                if (!seen.Add(path)) continue;
                var info = new FileInfo(path);
                // This call does not throw for a missing sidecar, so adding or removing a sidecar
                // still changes the time and invalidates the cached entry.
                var sidecarTime = File.GetLastWriteTimeUtc(ClipMetadataFile.SidecarPath(path));
                lock (_known)
                {
                    if (_known.TryGetValue(path, out var known) && known.writeTime == info.LastWriteTimeUtc && known.length == info.Length
                        && known.sidecarTime == sidecarTime)
                    {
                        clips.Add(known.info);
                        continue;
                    }
                }

                var meta = ClipMetadataFile.ReadSidecar(path);
                // When the sidecar has no game name, the clip's parent folder name is used as the
                // game.
                var game = meta is { Game.Length: > 0 } ? meta.Game : Path.GetFileName(Path.GetDirectoryName(path)) ?? "";
                var clip = new ClipFile(path, game, info.CreationTime, info.Length, Mp4Info.ReadDuration(path), meta);
                lock (_known) _known[path] = (info.LastWriteTimeUtc, info.Length, sidecarTime, info.CreationTime, clip);
                clips.Add(clip);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that went away or can't be read just shows fewer clips.
        }
    }

    /// <summary>Follows a new clips folder; an empty one means the default.</summary>
    public void Watch(string folder)
    {
        Folder = string.IsNullOrWhiteSpace(folder) ? AppPaths.DefaultClipsDir : folder;
        // The old watcher is disposed first so the previous folder stops raising events.
        _watcher?.Dispose();
        _watcher = null;
        try
        {
            Directory.CreateDirectory(Folder);
            _watcher = new FileSystemWatcher(Folder) { IncludeSubdirectories = true };
            _watcher.Created += OnFileCreated;
            _watcher.Changed += OnFileChanged;
            _watcher.Deleted += OnFileChanged;
            _watcher.Renamed += OnFileRenamed;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // After a failure no watcher is left, and the library stops following changes until
            // Watch runs again.
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
