namespace RenroLor.Desktop.Services;

// Keeps the recording folder within an age limit and a size limit by
// choosing old clips to remove and removing them with their metadata
// sidecars. Favorites and clips younger than the grace window are never
// removed.
internal static class StorageCleanup
{
    // A clip is never eligible inside this window, whatever the limits say:
    // the studio may be newly open on it, and the recorder may be
    // finalizing a clip it still writes.
    public static readonly TimeSpan Grace = TimeSpan.FromHours(1);

    // The clips to remove. Only clips inside the clips folder and outside
    // every kept folder count; of those, favorites and clips inside the grace
    // window are never chosen. Clips older than the age limit go first, then
    // the oldest remaining ones until the folder fits the size limit. A limit
    // of zero or below is off.
    public static IReadOnlyList<ClipFile> Plan(
        IEnumerable<ClipFile> clips,
        string clipsFolder,
        IEnumerable<string> keepFolders,
        DateTime now,
        int maxAgeDays,
        int maxGigabytes)
    {
        if (maxAgeDays <= 0 && maxGigabytes <= 0)
        {
            return Array.Empty<ClipFile>();
        }

        // The list lets every clip test the keep folders without enumerating the source again.
        var keep = keepFolders.ToList();
        var inside = clips
            .Where(c => IsInside(c.Path, clipsFolder) && !keep.Any(k => IsInside(c.Path, k)))
            .ToList();
        var eligible = inside
            .Where(c => c.Metadata?.Favorite != true && now - c.Created > Grace)
            .OrderBy(c => c.Created)
            .ToList();

        var doomed = new List<ClipFile>();
        if (maxAgeDays > 0)
        {
            doomed.AddRange(eligible.Where(c => now - c.Created > TimeSpan.FromDays(maxAgeDays)));
        }

        if (maxGigabytes > 0)
        {
            // The long cast comes before multiplying, because 2 GB already overflows an int. 50
            // gives 53,687,091,200 bytes.
            var cap = (long)maxGigabytes * 1024 * 1024 * 1024;
            // Favorites and clips in the grace window still count toward the total. The loop can
            // therefore run out of eligible clips and leave the folder over the cap.
            var remaining = inside.Sum(c => c.Bytes) - doomed.Sum(c => c.Bytes);
            foreach (var clip in eligible)
            {
                if (remaining <= cap)
                {
                    break;
                }

                // This skips clips the age rule already chose, so their bytes are not subtracted
                // twice.
                if (!doomed.Contains(clip))
                {
                    doomed.Add(clip);
                    remaining -= clip.Bytes;
                }
            }
        }

        return doomed;
    }

    // Removes the planned clips along with each one's metadata sidecar and
    // returns how many clips and bytes were removed.
    public static (int Files, long Bytes) Delete(IEnumerable<ClipFile> clips)
    {
        int files = 0;
        long bytes = 0;
        foreach (var clip in clips)
        {
            try
            {
                // The sidecar is deleted only once the clip itself is gone. A locked clip keeps
                // its sidecar and is not counted.
                File.Delete(clip.Path);
                var sidecar = ClipMetadataFile.SidecarPath(clip.Path);
                if (File.Exists(sidecar))
                {
                    File.Delete(sidecar);
                }

                files++;
                bytes += clip.Bytes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Locked for the moment: the next pass takes it.
            }
        }

        return (files, bytes);
    }

    private static bool IsInside(string path, string folder)
    {
        // A blank folder contains nothing, so a blank clips folder plans no removals.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        // The trailing separator stops a folder such as "Clips2" from counting as inside "Clips".
        var prefix = folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var normalized = path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        prefix = prefix.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        return normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
