/*
 * Returns album cover bitmaps for PSARC paths through three layers: a path-to-key map trusted for
 * 30 seconds, an in-memory list of up to 400 recently used bitmaps, and PNG or empty .none marker
 * files in the art cache folder, with the archive itself read as the last resort. GetAsync answers
 * from memory when it can, and otherwise hands off to GetFromDiskAsync on the thread pool. That
 * method derives the key and joins or starts a shared Load. Memory and Recent are shared between
 * all callers and are only touched while MemoryLock is held.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using OBVERA.Core;
using OBVERA.LocalTools.DlcImageOperations;
using OBVERA.LocalTools.PsarcTools;

namespace OBVERA.UserInterface.Services;

/// <summary>
/// Song-list album thumbnails, cached on disk. The first sight of a PSARC reads its _64 art out
/// of the archive and writes a PNG under Work/ArtCache; every later sight decodes that PNG.
/// Recently used covers are also kept in memory.
/// </summary>
public static class AlbumThumbnailCache
{
    private const int MemoryLimit = 400;

    /// <summary>
    /// GetAsync reuses a path's key without touching the file for this many milliseconds after
    /// computing it; e.g. a path keyed 10000 ms ago is served from memory, while one keyed 31000 ms
    /// ago is checked on disk again, so a changed archive gets a fresh key.
    /// </summary>
    private const long KeyLifetimeMs = 30000;

    /// <summary>
    /// Concurrent requests for the same key share one Load task instead of each reading the
    /// archive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> InFlight = new();

    // At most two PSARC reads at a time.
    private static readonly SemaphoreSlim PsarcReads = new(2);

    private static readonly Lock MemoryLock = new();
    private static readonly Dictionary<string, Bitmap?> Memory = new();
    private static readonly LinkedList<string> Recent = new();

    /// <summary>
    /// Path lookups ignore case, matching the lowercased full path that goes into the key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Key, long At)> KeyByPath =
        new(StringComparer.OrdinalIgnoreCase);

    private static string CacheFolder => Path.Combine(Constants.WorkFolder, "ArtCache");

    /// <param name="psarcPath">The PSARC's path; the cover is read from the archive itself.</param>
    public static Task<Bitmap?> GetAsync(string psarcPath)
    {
        if (string.IsNullOrEmpty(psarcPath))
            return Task.FromResult<Bitmap?>(null);
        if (KeyByPath.TryGetValue(psarcPath, out var known)
            && Environment.TickCount64 - known.At < KeyLifetimeMs)
        {
            using (MemoryLock.EnterScope())
            {
                // A null entry is a remembered no-art result and is returned as such without
                // another load.
                if (Memory.TryGetValue(known.Key, out var cachedCover))
                {
                    Touch(known.Key);
                    return Task.FromResult(cachedCover);
                }
            }
        }

        return Task.Run(() => GetFromDiskAsync(psarcPath));
    }

    private static Task<Bitmap?> GetFromDiskAsync(string psarcPath)
    {
        string key;
        try
        {
            var file = new FileInfo(psarcPath);
            if (!file.Exists)
                return Task.FromResult<Bitmap?>(null);

            // The key changes whenever the file's size or write time changes, so a rewritten
            // archive never reuses an older PNG; the SHA-1 hex string gives a 40-character file
            // name.
            key = Hash($"{file.FullName.ToLowerInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}");
        }
        catch
        {
            return Task.FromResult<Bitmap?>(null);
        }

        KeyByPath[psarcPath] = (key, Environment.TickCount64);
        using (MemoryLock.EnterScope())
        {
            if (Memory.TryGetValue(key, out var remembered))
            {
                Touch(key);
                return Task.FromResult(remembered);
            }
        }

        // The entry is removed once the load completes, so a failed load is retried on the next request.
        var task = InFlight.GetOrAdd(key, k => Load(k, psarcPath));
        // The key/value overload removes the entry only if it still maps to this task, so a newer
        // load under the same key is not dropped.
        _ = task.ContinueWith(t => InFlight.TryRemove(new KeyValuePair<string, Task<Bitmap?>>(key, t)),
            TaskScheduler.Default);
        return task;
    }

    private static async Task<Bitmap?> Load(string key, string psarcPath)
    {
        try
        {
            var pngPath = Path.Combine(CacheFolder, key + ".png");
            var noArtPath = Path.Combine(CacheFolder, key + ".none");
            Bitmap? bitmap = null;
            if (File.Exists(pngPath))
            {
                bitmap = new Bitmap(pngPath);
            }
            else if (!File.Exists(noArtPath)) // a PSARC known to have no art is not read again
            {
                // The release sits in finally, so a read that throws still frees its slot for the
                // next waiter.
                await PsarcReads.WaitAsync();
                try
                {
                    bitmap = await ReadFromPsarc(psarcPath);
                }
                finally
                {
                    PsarcReads.Release();
                }

                Directory.CreateDirectory(CacheFolder);
                if (bitmap is not null)
                    bitmap.Save(pngPath, PngBitmapEncoderOptions.Default);
                else
                    await File.WriteAllBytesAsync(noArtPath, Array.Empty<byte>());
            }

            using (MemoryLock.EnterScope())
            {
                Memory[key] = bitmap;
                Touch(key);
                // Recent is ordered most-recent first, so trimming from the tail evicts the least
                // recently used; e.g. adding a 401st key removes the one at the end of the list.
                while (Recent.Count > MemoryLimit)
                {
                    Memory.Remove(Recent.Last!.Value);
                    Recent.RemoveLast();
                }
            }

            return bitmap;
        }
        catch
        {
            return null;
        }
        finally
        {
            InFlight.TryRemove(key, out _);
        }
    }

    private static async Task<Bitmap?> ReadFromPsarc(string psarcPath)
    {
        await using var psarc = PsarcFile.OpenRead(psarcPath);
        // Takes the first manifest entry the filter returns for "64.dds"; if there is none the
        // result is null, which Load records as no art.
        var albumArtPath = psarc.Manifest
            .FilterFilesWithExtension("64.dds")
            .FirstOrDefault();
        if (albumArtPath is null)
            return null;

        await using var stream = await psarc.GetEntryStream(albumArtPath);
        return ImageExtensions.DdsToAvaloniaBitmap(stream);
    }

    /// <summary>
    /// Moves key to the front of Recent; the removal scans the whole list, and every caller holds
    /// MemoryLock because LinkedList is not thread-safe.
    /// </summary>
    private static void Touch(string key)
    {
        Recent.Remove(key);
        Recent.AddFirst(key);
    }

    private static string Hash(string text)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text)));
}
