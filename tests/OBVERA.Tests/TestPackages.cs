using System.Buffers.Binary;

namespace OBVERA.Tests;

/// <summary>Package files the tests make for themselves.</summary>
internal static class TestPackages
{
    /// <summary>Writes an archive that holds no entries (just the header and the empty name list).</summary>
    public static string WriteEmpty(string path)
    {
        var bytes = new byte[52];
        "PSAR"u8.CopyTo(bytes);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), 4);
        "zlib"u8.CopyTo(bytes.AsSpan(8));
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(12), 52);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), 20);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(24), 65536);
        BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(44), 52);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
