namespace OBVERA.LocalTools.Audio;

/// <summary>
/// Takes the Ogg Vorbis stream out of a WEM that carries one whole: a RIFF file whose data chunk
/// holds complete Ogg pages. Wwise's own packed Vorbis (its headers stripped, needing the
/// codebooks to rebuild) is not rewrapped here; vgmstream decodes those.
/// </summary>
public class WemRewrap
{
    private static readonly byte[] OggMagic = "OggS"u8.ToArray();

    /// <summary>The .ogg written next to the WEM under the same name, or null when the WEM holds no Ogg stream.</summary>
    public async Task<string?> ToOggAsync(string wemPath)
    {
        var bytes = await File.ReadAllBytesAsync(wemPath);
        if (FindDataChunk(bytes) is not (var offset, var length) || !bytes.AsSpan(offset, length).StartsWith(OggMagic))
            return null;

        var oggPath = Path.ChangeExtension(wemPath, ".ogg");
        var partialPath = oggPath + ".tmp";
        await File.WriteAllBytesAsync(partialPath, bytes.AsMemory(offset, length));
        File.Move(partialPath, oggPath, overwrite: true);
        return oggPath;
    }

    /// <summary>Offset and length of the "data" chunk of a little-endian RIFF file; null when there is none.</summary>
    private static (int Offset, int Length)? FindDataChunk(byte[] bytes)
    {
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8))
            return null;
        int position = 12;
        while (position + 8 <= bytes.Length)
        {
            int size = BitConverter.ToInt32(bytes, position + 4);
            if (size < 0)
                return null;
            if (bytes.AsSpan(position, 4).SequenceEqual("data"u8))
                return (position + 8, Math.Min(size, bytes.Length - position - 8));
            // Chunks are padded to an even size.
            position += 8 + size + (size & 1);
        }

        return null;
    }
}
