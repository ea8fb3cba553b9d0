using System.Globalization;

namespace RenroLor.Desktop.Services;

/// <summary>Frames already decoded, so stepping back over covered ground is immediate.
/// Keyed by source and time to a tenth of a second, most recent first; the oldest
/// drop out once the capacity is passed. Not safe for use from several threads.</summary>
internal sealed class FrameCache(int capacity)
{
    private readonly LinkedList<(string Key, byte[] Png)> _frames = new();

    /// <summary>
    /// Times within the same tenth share a key, so 12.34 and 12.26 both map to "…|12.3".
    /// </summary>
    private static string Key(string source, double seconds)
        => source + "|" + Math.Round(seconds, 1).ToString("0.0", CultureInfo.InvariantCulture);

    public int Count => _frames.Count;

    public byte[]? TryGet(string source, double seconds)
    {
        var key = Key(source, seconds);
        // Lookup is a linear scan, so cost grows with capacity.
        for (var node = _frames.First; node != null; node = node.Next)
            if (node.Value.Key == key)
            {
                // Found: move it to the front.
                _frames.Remove(node);
                // A hit counts as recent use, so it is evicted last.
                _frames.AddFirst(node);
                return node.Value.Png;
            }

        return null;
    }

    /// <summary>
    /// A capacity of zero or less still keeps one frame.
    /// </summary>
    public void Add(string source, double seconds, byte[] png)
    {
        // Replace an existing entry for the same key.
        var key = Key(source, seconds);
        for (var node = _frames.First; node != null; node = node.Next)
            if (node.Value.Key == key)
            {
                // At most one entry per key can exist, so stopping at the first match is enough.
                _frames.Remove(node);
                break;
            }

        // Now add the new frame to the front of the list — the most recent one.
        _frames.AddFirst((key, png));

        // If the list is too long, remove the oldest frames from the back.
        while (_frames.Count > Math.Max(1, capacity))
            _frames.RemoveLast();
    }
}
