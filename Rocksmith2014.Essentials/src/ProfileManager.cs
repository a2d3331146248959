// Stand-in for the toolkit's profile reader/writer (ProfileManager). The game encrypts its
// profiles with a key of its own, which this project does not have, so this uses a plain form of
// its own instead: the "EVAS" magic, the profile id (8 bytes) and the JSON length (4 bytes), all
// little-endian, then the zlib-compressed UTF-8 JSON, with no encryption. Files written here
// round-trip through the methods below; real game profiles are not readable with it.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rocksmith2014.Essentials;

/// <summary>The header fields of a profile file.</summary>
public readonly record struct ProfileHeader(ulong ProfileId, uint UncompressedLength);

/// <summary>Reads and writes profile files (*_prfldb, LocalProfiles.json).</summary>
public static class ProfileManager
{
    private static readonly byte[] Magic = "EVAS"u8.ToArray();
    private const int HeaderLength = 16;

    /// <summary>Reads a profile file into its JSON text and header.</summary>
    public static async Task<(string, ProfileHeader)> DecryptToStringAsync(string path, CancellationToken ct = default) =>
        Decode(await File.ReadAllBytesAsync(path, ct));

    /// <summary>
    /// Reads a profile file into its JSON text and header. Throws <see cref="InvalidDataException"/>
    /// for a file without the profile header, such as a plain-JSON LocalProfiles.json.
    /// </summary>
    public static (string, ProfileHeader) DecryptToString(string path) => Decode(File.ReadAllBytes(path));

    /// <summary>Writes the JSON to a profile file under the given profile id.</summary>
    public static async Task EncryptAsync(string json, string path, ulong profileId)
    {
        var data = Encoding.UTF8.GetBytes(json);
        using var output = new MemoryStream();
        var header = new byte[HeaderLength];
        Magic.CopyTo(header, 0);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(4), profileId);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), (uint)data.Length);
        output.Write(header);
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(data);
        await File.WriteAllBytesAsync(path, output.ToArray());
    }

    private static (string, ProfileHeader) Decode(byte[] bytes)
    {
        if (bytes.Length < HeaderLength || !bytes.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("Not a profile file: the EVAS header is missing.");

        var header = new ProfileHeader(
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(4)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12)));
        var data = new byte[header.UncompressedLength];
        using var zlib = new ZLibStream(new MemoryStream(bytes, HeaderLength, bytes.Length - HeaderLength), CompressionMode.Decompress);
        zlib.ReadExactly(data);
        return (Encoding.UTF8.GetString(data), header);
    }
}
