// Stand-in for the Rocksmith2014.PSARC library: reads, edits and writes PSARC archives.
//
// The table of contents is a plain, unencrypted layout of this stand-in's own design (the game's
// encrypted table of contents is not used), so it reads the archives it writes itself. All numbers
// are big-endian:
//   header, 32 bytes: "PSAR", version 1.4 (two uint16), "zlib", uint32 table length (header,
//     entries and block sizes together), uint32 entry size (20), uint32 entry count,
//     uint32 block size, uint32 flags (0: plain table)
//   entries, 20 bytes each: uint32 index of the entry's first block, uint64 entry length,
//     uint64 file offset of the entry's first block
//   block sizes: one uint32 per block, the size it is stored with. A block whose stored size is
//     its full uncompressed size is stored as it is; any other block is a zlib stream.
//   data: the blocks of each entry, entry after entry.
// Entry 0 holds the names of the other entries in archive order, one per line (UTF-8, '\n').
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.IO;
using Rocksmith2014.Common;

namespace Rocksmith2014.PSARC;

/// <summary>A PSARC archive over a stream, which the archive owns and closes.</summary>
public sealed class PSARC : IAsyncDisposable, IDisposable
{
    private const int HeaderSize = 32;
    private const int EntrySize = 20;
    private const int DefaultBlockSize = 65536;

    private readonly Stream source;
    // Reads and edits take turns on the one stream.
    private readonly SemaphoreSlim gate = new(1, 1);
    private Toc toc;

    private sealed record TocEntry(string Name, int FirstBlock, long Length, long Offset);

    private sealed record Toc(int BlockSize, uint[] BlockSizes, TocEntry[] Entries);

    private PSARC(Stream source, Toc toc)
    {
        this.source = source;
        this.toc = toc;
        Manifest = ListModule.OfSeq(toc.Entries.Select(e => e.Name));
    }

    /// <summary>The entry names in archive order.</summary>
    public FSharpList<string> Manifest { get; private set; }

    /// <summary>Reads the table of contents of the archive in the stream.</summary>
    public static PSARC Read(Stream input)
    {
        input.Position = 0;
        var header = new byte[HeaderSize];
        input.ReadExactly(header);
        if (!header.AsSpan(0, 4).SequenceEqual("PSAR"u8) || !header.AsSpan(8, 4).SequenceEqual("zlib"u8))
            throw new InvalidDataException("The stream is not a PSARC archive.");

        uint tocLength = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12));
        uint entrySize = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16));
        int count = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20));
        int blockSize = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(24));
        uint flags = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(28));
        if (entrySize != EntrySize || flags != 0 || count < 1 || tocLength < HeaderSize + count * EntrySize)
            throw new InvalidDataException("The PSARC table of contents is not in the plain form this library reads.");

        var table = new byte[tocLength - HeaderSize];
        input.ReadExactly(table);
        var raw = new TocEntry[count];
        for (int i = 0; i < count; i++)
        {
            var span = table.AsSpan(i * EntrySize, EntrySize);
            raw[i] = new TocEntry(
                "",
                (int)BinaryPrimitives.ReadUInt32BigEndian(span),
                (long)BinaryPrimitives.ReadUInt64BigEndian(span[4..]),
                (long)BinaryPrimitives.ReadUInt64BigEndian(span[12..]));
        }

        var sizes = new uint[(table.Length - count * EntrySize) / 4];
        for (int i = 0; i < sizes.Length; i++)
            sizes[i] = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(count * EntrySize + i * 4));

        var names = new Toc(blockSize, sizes, raw);
        input.Position = raw[0].Offset;
        var stored = new byte[StoredLength(names, raw[0])];
        input.ReadExactly(stored);
        string[] lines = raw[0].Length == 0
            ? []
            : Encoding.UTF8.GetString(Inflate(names, raw[0], stored)).Split('\n');
        if (lines.Length != count - 1)
            throw new InvalidDataException("The PSARC name list does not match its table of contents.");

        var entries = raw.Skip(1).Select((e, i) => e with { Name = lines[i] }).ToArray();
        return new PSARC(input, new Toc(blockSize, sizes, entries));
    }

    /// <summary>Writes a new archive holding the given entries, in order, to the stream, and closes it.</summary>
    internal static async Task Create(Stream output, FSharpList<NamedEntry> entries)
    {
        await using var archive = new PSARC(output, new Toc(DefaultBlockSize, [], []));
        await archive.Edit(new EditOptions(EditMode.InMemory, false),
            FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>>.FromConverter(_ => entries)).ConfigureAwait(false);
    }

    /// <summary>Returns the uncompressed data of the named entry, positioned at 0.</summary>
    public async Task<RecyclableMemoryStream> GetEntryStream(string name)
    {
        var current = toc;
        var entry = Array.Find(current.Entries, e => e.Name == name)
            ?? throw new KeyNotFoundException($"The PSARC has no entry named \"{name}\".");

        byte[] stored;
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            stored = await ReadStoredAsync(current, entry).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }

        var output = MemoryStreamPool.Default.GetStream();
        output.Write(Inflate(current, entry, stored));
        output.Position = 0;
        return output;
    }

    /// <summary>
    /// Reads every entry, hands the list to <paramref name="edit"/>, and writes the list it returns
    /// back over the source stream as the whole new archive, in that order.
    /// </summary>
    public async Task<Unit> Edit(EditOptions options, FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>> edit)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var current = toc;
            var read = new List<(NamedEntry Entry, byte[] Stored, uint[] Sizes)>(current.Entries.Length);
            foreach (var e in current.Entries)
            {
                var stored = await ReadStoredAsync(current, e).ConfigureAwait(false);
                // Read-only, so an entry handed back with its own stream is unchanged.
                var data = new MemoryStream(Inflate(current, e, stored), writable: false);
                read.Add((new NamedEntry(e.Name, data), stored, current.BlockSizes[e.FirstBlock..(e.FirstBlock + BlockCount(current.BlockSize, e.Length))]));
            }

            var result = edit.Invoke(ListModule.OfSeq(read.Select(r => r.Entry)));

            var kept = new Dictionary<Stream, (byte[] Stored, uint[] Sizes)>(ReferenceEqualityComparer.Instance);
            if (options.ModifyOnlyChangedEntries)
                foreach (var r in read)
                    kept[r.Entry.Data] = (r.Stored, r.Sizes);
            var names = result.Select(e => e.Name).ToArray();
            var packed = new List<(long Length, byte[] Stored, uint[] Sizes)>(names.Length + 1)
            {
                Deflate(Encoding.UTF8.GetBytes(string.Join('\n', names)), DefaultBlockSize)
            };
            foreach (var e in result)
            {
                if (kept.TryGetValue(e.Data, out var same))
                {
                    packed.Add((e.Data.Length, same.Stored, same.Sizes));
                    continue;
                }

                if (e.Data.CanSeek)
                    e.Data.Position = 0;
                using var plain = new MemoryStream();
                await e.Data.CopyToAsync(plain).ConfigureAwait(false);
                packed.Add(Deflate(plain.ToArray(), DefaultBlockSize));
            }

            await WriteAsync(packed, names).ConfigureAwait(false);

            foreach (var r in read)
                r.Entry.Data.Dispose();
            return null!;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task WriteAsync(List<(long Length, byte[] Stored, uint[] Sizes)> packed, string[] names)
    {
        int blockCount = packed.Sum(p => p.Sizes.Length);
        int tocLength = HeaderSize + packed.Count * EntrySize + blockCount * 4;
        var table = new byte[tocLength];
        "PSAR"u8.CopyTo(table);
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(6), 4);
        "zlib"u8.CopyTo(table.AsSpan(8));
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(12), (uint)tocLength);
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(16), EntrySize);
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(20), (uint)packed.Count);
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(24), DefaultBlockSize);

        var entries = new TocEntry[packed.Count];
        var sizes = new uint[blockCount];
        int block = 0;
        long offset = tocLength;
        for (int i = 0; i < packed.Count; i++)
        {
            var (length, stored, blockSizes) = packed[i];
            entries[i] = new TocEntry(i == 0 ? "" : names[i - 1], block, length, offset);
            var span = table.AsSpan(HeaderSize + i * EntrySize, EntrySize);
            BinaryPrimitives.WriteUInt32BigEndian(span, (uint)block);
            BinaryPrimitives.WriteUInt64BigEndian(span[4..], (ulong)length);
            BinaryPrimitives.WriteUInt64BigEndian(span[12..], (ulong)offset);
            blockSizes.CopyTo(sizes, block);
            block += blockSizes.Length;
            offset += stored.Length;
        }

        for (int i = 0; i < sizes.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(HeaderSize + packed.Count * EntrySize + i * 4), sizes[i]);

        source.Position = 0;
        await source.WriteAsync(table).ConfigureAwait(false);
        foreach (var p in packed)
            await source.WriteAsync(p.Stored).ConfigureAwait(false);
        source.SetLength(offset);
        await source.FlushAsync().ConfigureAwait(false);

        toc = new Toc(DefaultBlockSize, sizes, entries[1..]);
        Manifest = ListModule.OfArray(names);
    }

    private async Task<byte[]> ReadStoredAsync(Toc current, TocEntry entry)
    {
        var stored = new byte[StoredLength(current, entry)];
        source.Position = entry.Offset;
        await source.ReadExactlyAsync(stored).ConfigureAwait(false);
        return stored;
    }

    private static int BlockCount(int blockSize, long length) => (int)((length + blockSize - 1) / blockSize);

    private static long StoredLength(Toc current, TocEntry entry)
    {
        long total = 0;
        for (int b = 0; b < BlockCount(current.BlockSize, entry.Length); b++)
            total += current.BlockSizes[entry.FirstBlock + b];
        return total;
    }

    private static byte[] Inflate(Toc current, TocEntry entry, byte[] stored)
    {
        var plain = new byte[entry.Length];
        int position = 0;
        for (int b = 0; b < BlockCount(current.BlockSize, entry.Length); b++)
        {
            int size = (int)current.BlockSizes[entry.FirstBlock + b];
            int plainSize = (int)Math.Min(current.BlockSize, entry.Length - (long)b * current.BlockSize);
            var target = plain.AsSpan(b * current.BlockSize, plainSize);
            if (size == plainSize)
            {
                stored.AsSpan(position, size).CopyTo(target);
            }
            else
            {
                using var zlib = new ZLibStream(new MemoryStream(stored, position, size), CompressionMode.Decompress);
                zlib.ReadExactly(target);
            }

            position += size;
        }

        return plain;
    }

    private static (long Length, byte[] Stored, uint[] Sizes) Deflate(byte[] plain, int blockSize)
    {
        var sizes = new uint[BlockCount(blockSize, plain.Length)];
        using var stored = new MemoryStream();
        for (int b = 0; b < sizes.Length; b++)
        {
            var block = plain.AsSpan(b * blockSize, Math.Min(blockSize, plain.Length - b * blockSize));
            using var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(block);

            // A block that does not get smaller is stored as it is.
            if (compressed.Length < block.Length)
                stored.Write(compressed.GetBuffer(), 0, (int)compressed.Length);
            else
                stored.Write(block);
            sizes[b] = (uint)Math.Min(compressed.Length, block.Length);
        }

        return (plain.Length, stored.ToArray(), sizes);
    }

    public async ValueTask DisposeAsync()
    {
        await source.DisposeAsync().ConfigureAwait(false);
        gate.Dispose();
    }

    public void Dispose()
    {
        source.Dispose();
        gate.Dispose();
    }
}
