using System.Buffers.Binary;
using System.IO;

namespace RenroLor.Desktop.Services;

/// <summary>
/// Reads a recording's length, picture size and sound tracks directly from its MP4 boxes.
/// </summary>
internal static class Mp4Info
{
    /// <summary>
    /// The picture's size in pixels, taken from the first track header that gives a nonzero
    /// size. Returns null where there is no readable track.
    /// </summary>
    public static (int Width, int Height)? ReadVideoSize(string path)
    {
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            foreach (var moov in Boxes(stream, 0, stream.Length, "moov"))
                foreach (var trak in Boxes(stream, moov.content, moov.end, "trak"))
                    foreach (var tkhd in Boxes(stream, trak.content, trak.end, "tkhd"))
                    {
                        if (ReadTrackSize(stream, tkhd.content, tkhd.end) is { Width: > 0, Height: > 0 } size)
                            return size;
                    }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* still being written */ }
        return null;
    }

    /// <summary>How many sound tracks the recording has, by the handler of each track's media; 0 where it can't be read.</summary>
    public static int CountAudioTracks(string path)
    {
        var count = 0;
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> handler = stackalloc byte[4];
            foreach (var moov in Boxes(stream, 0, stream.Length, "moov"))
                foreach (var trak in Boxes(stream, moov.content, moov.end, "trak"))
                    foreach (var mdia in Boxes(stream, trak.content, trak.end, "mdia"))
                        foreach (var hdlr in Boxes(stream, mdia.content, mdia.end, "hdlr"))
                        {
                            stream.Position = hdlr.content + 8;   // past the version, flags and pre_defined
                            if (stream.Read(handler) == 4 && handler.SequenceEqual("soun"u8)) count++;
                        }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* still being written */ }
        return count;
    }

    /// <summary>
    /// Every box of the wanted type that sits directly within the given range of an ISO base
    /// media file.
    /// </summary>
    private static List<(long content, long end)> Boxes(Stream stream, long start, long end, string wanted)
    {
        var found = new List<(long content, long end)>();
        Span<byte> h = stackalloc byte[16];
        var at = start;
        while (at + 8 <= end)
        {
            stream.Position = at;
            if (stream.Read(h[..8]) != 8) break;
            long box = BinaryPrimitives.ReadUInt32BigEndian(h);
            var type = System.Text.Encoding.ASCII.GetString(h[4..8]);
            var head = 8L;
            if (box == 1)
            {
                if (stream.Read(h[8..16]) != 8) break;
                box = (long)BinaryPrimitives.ReadUInt64BigEndian(h[8..]);
                head = 16;
            }
            else if (box == 0) box = end - at;
            if (box < head || at + box > end) break;
            if (type == wanted) found.Add((at + head, at + box));
            at += box;
        }
        return found;
    }

    /// <summary>
    /// The display size near the end of a tkhd box's body, given as fixed-point pixels. It
    /// sits past the matrix, 76 bytes in, or 88 when the times are 64-bit.
    /// </summary>
    private static (int Width, int Height)? ReadTrackSize(Stream stream, long start, long end)
    {
        stream.Position = start;
        var version = stream.ReadByte();
        var sizeAt = start + (version == 1 ? 88 : 76);
        if (sizeAt + 8 > end) return null;
        Span<byte> bytes = stackalloc byte[8];
        stream.Position = sizeAt;
        if (stream.Read(bytes) != 8) return null;
        return ((int)BinaryPrimitives.ReadUInt32BigEndian(bytes) >>> 16,
                (int)BinaryPrimitives.ReadUInt32BigEndian(bytes[4..]) >>> 16);
    }

    /// <summary>
    /// The duration from the movie header. Returns <c>null</c> where the file can't be read
    /// as MP4 or its header is short.
    /// </summary>
    public static TimeSpan? ReadDuration(string path)
    {
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return FindMovieHeader(stream, 0, stream.Length, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* still being written */ }
        return null;
    }

    private static TimeSpan? FindMovieHeader(Stream stream, long start, long end, bool inMoov)
    {
        Span<byte> header = stackalloc byte[16];
        var at = start;
        while (at + 8 <= end)
        {
            stream.Position = at;
            if (stream.Read(header[..8]) != 8) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var type = System.Text.Encoding.ASCII.GetString(header[4..8]);
            var head = 8L;
            if (size == 1)
            {
                if (stream.Read(header[8..16]) != 8) return null;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
                head = 16;
            }
            else if (size == 0) size = end - at;
            if (size < head) return null;

            if (!inMoov && type == "moov")
                return FindMovieHeader(stream, at + head, at + size, true);
            if (inMoov && type == "mvhd")
                return ReadMovieHeader(stream, at + head);

            at += size;
        }
        return null;
    }

    private static TimeSpan? ReadMovieHeader(Stream stream, long offset)
    {
        Span<byte> body = stackalloc byte[32];
        stream.Position = offset;
        if (stream.Read(body) < 28) return null;

        uint scale;
        ulong ticks;
        if (body[0] == 1)
        {
            scale = BinaryPrimitives.ReadUInt32BigEndian(body[20..]);
            ticks = BinaryPrimitives.ReadUInt64BigEndian(body[24..]);
        }
        else
        {
            scale = BinaryPrimitives.ReadUInt32BigEndian(body[12..]);
            ticks = BinaryPrimitives.ReadUInt32BigEndian(body[16..]);
        }
        return scale == 0 ? null : TimeSpan.FromSeconds(ticks / (double)scale);
    }
}
