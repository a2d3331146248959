using System.Buffers.Binary;

namespace OBVERA.LocalTools.Audio;

/// <summary>Checks a WEM file's RIFF header against the file itself.</summary>
public static class WemCheck
{
    /// <summary>
    /// True when the file is shorter than its RIFF header says (RIFF little-endian, RIFX
    /// big-endian), or too short to hold the header. A file that isn't RIFF is not judged.
    /// </summary>
    public static bool IsTruncated(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[8];
        if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
            return true;

        long size;
        if (header[..4].SequenceEqual("RIFF"u8))
            size = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        else if (header[..4].SequenceEqual("RIFX"u8))
            size = BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
        else
            return false;

        return 8 + size > stream.Length;
    }
}
