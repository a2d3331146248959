using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.PsarcTools;
using Microsoft.IO;
using Rocksmith2014.PSARC;

namespace OBVERA.LocalTools.Audio;

public class MusicExtractor
{
    private readonly ILoggingService _logger;
    private readonly VgmstreamConverter _vgmstreamConverter;
    private readonly WemRewrap _wemRewrap;

    // Audio formats that play without any conversion.
    private static readonly string[] DirectAudioExtensions = { ".wav", ".ogg", ".mp3", ".flac" };

    // De-dupes concurrent extraction requests for the same song.
    // The first call parses the PSARC and writes the cache while the next calls
    // await the exact same in-flight task. ConcurrentDictionary alone has a
    // race when two callers hit GetOrAdd before either publishes the entry,
    // hence the Lazy<Task<string>>.
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _inFlight = new();

    public MusicExtractor(ILoggingService logger, VgmstreamConverter vgmstream, WemRewrap rewrap)
    {
        _logger = logger;
        _vgmstreamConverter = vgmstream;
        _wemRewrap = rewrap;
    }

    /// <summary>
    /// Assigns the song's cache identity. The cache key is a hash of the song's file path
    /// plus its size, so songs whose archives share an internal name never collide.
    /// A song whose path is unknown gets a random name.
    /// </summary>
    private void EnsureAudioCacheName(Song song)
    {
        if (string.IsNullOrEmpty(song.FilePath))
        {
            // With no path the name is random on every call, so such a song never gets a cache hit
            // across calls.
            song.AudioCache = $"{Guid.NewGuid():N}_{song.FileSize}";
            return;
        }

        string path = Path.GetFullPath(song.FilePath);
        // Windows paths are case-insensitive, so casing is folded there to keep one cache entry
        // per file; other platforms keep case because distinct casings are distinct files.
        if (OperatingSystem.IsWindows())
            path = path.ToLowerInvariant();

        // The key is the first 32 hex characters of the SHA-256 of the full path, with the file
        // size appended, so a replaced file of a different size gets a new cache entry. For
        // example, a 10485760-byte song gives "<32 hex>_10485760".
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
        song.AudioCache = $"{hash.Substring(0, 32)}_{song.FileSize}";
    }

    /// <summary>
    /// Returns the cached playable file for this song's audio if one exists in the cache
    /// (any of the direct audio formats), otherwise null.
    /// </summary>
    private static string? FindCachedAudio(string audioCacheDir, string cacheBaseName)
    {
        // The order of DirectAudioExtensions decides which file wins if several formats exist
        // under the same base name.
        foreach (string ext in DirectAudioExtensions)
        {
            string candidate = Path.Combine(audioCacheDir, cacheBaseName + ext);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// True when this song's audio is already decoded in the cache.
    /// Uses the same cache key as extraction.
    /// </summary>
    internal bool HasCachedAudio(Song song)
    {
        EnsureAudioCacheName(song);
        return FindCachedAudio(Constants.AudioCacheFolder, song.AudioCache) != null;
    }

    private async Task<string?> ExtractAndConvertAudioAsync(Song song, string audioCacheDir)
    {
        string intermediateFilePath = Path.Combine(audioCacheDir, $"{song.AudioCache}.wem");
        List<Stream> disposableStreams = new();

        try
        {
            await using var reader = PsarcFile.OpenRead(song.FilePath);

            // WEM is the Wwise audio format; preview clips are skipped.
            var matchingFiles = reader.Manifest
                .FilterFilesWithExtension(".wem")
                .Where(f => !f.Contains("_preview"))
                .ToList();

            if (matchingFiles.Count == 0)
            {
                // If the package already ships a playable audio file, use it directly.
                var directAudioEntry = reader.Manifest
                    .Where(f => !f.Contains("_preview"))
                    .Where(f => DirectAudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .FirstOrDefault();

                if (directAudioEntry == null)
                {
                    _logger.LogWarning("No playable audio found in the song archive.");
                    return null;
                }

                string ext = Path.GetExtension(directAudioEntry).ToLowerInvariant();
                string audioCache = Path.Combine(audioCacheDir, $"{song.AudioCache}{ext}");
                string partialAudioCache = audioCache + ".tmp";

                // Write to a `.tmp` cache path, then rename.
                // A crash leaves a `.tmp` that the cleanup sweep removes, never a partial with the real extension.
                try
                {
                    await using (var entryStream = await reader.GetEntryStream(directAudioEntry).ConfigureAwait(false))
                    await using (var targetStream = File.Create(partialAudioCache))
                        await entryStream.CopyToAsync(targetStream).ConfigureAwait(false);

                    // The rename makes the file appear under its real extension only once
                    // complete, so FindCachedAudio never returns a half-written file.
                    File.Move(partialAudioCache, audioCache, overwrite: true);

                    song.AudioFile = audioCache;
                    _logger.Log($"Extracted {ext.Substring(1).ToUpperInvariant()} audio directly from PSARC.");

                    return audioCache;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to extract direct audio from PSARC: {ex.Message}");

                    try
                    {
                        // Deletion failure is ignored; a leftover .tmp is removed by
                        // CleanupStaleFiles.
                        File.Delete(partialAudioCache);
                    }
                    catch { }

                    return null;
                }
            }

            // Extract the WEMs
            foreach (string file in matchingFiles)
            {
                var stream = await reader.GetEntryStream(file).ConfigureAwait(false);
                disposableStreams.Add(stream);
            }

            // Pick the largest matching WEM
            Stream wemStream = disposableStreams.OrderByDescending(s => s.Length).First();
            // Resets the position before copying in case the stream was read while measuring
            // length.
            wemStream.Position = 0;

            await using (var outputStream = File.Create(intermediateFilePath))
                await wemStream.CopyToAsync(outputStream);

            // A truncated WEM is a damaged file and is not kept in the cache.
            if (WemCheck.IsTruncated(intermediateFilePath))
            {
                _logger.LogWarning($"The audio in {Path.GetFileName(song.FilePath)} is cut short, so the file is damaged. Re-download the song.");

                // Returns null without caching, so the next request tries the archive again.
                try { File.Delete(intermediateFilePath); } catch { }
                return null;
            }

            // Try the OGG rewrap first.
            // Fall back to vgmstream only if rewrap returns null.
            string? outputFilePath = null;
            // The converters take the intermediate .wem path and return their own output path;
            // whether that lands in the cache under the song's key rests on them.
            outputFilePath = await _wemRewrap.ToOggAsync(intermediateFilePath);

            if (outputFilePath == null && _vgmstreamConverter.IsAvailable())
                outputFilePath = await _vgmstreamConverter.ConvertWemToWavAsync(intermediateFilePath);

            // The intermediate .wem is no longer needed once conversion has run.
            try { File.Delete(intermediateFilePath); }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to delete intermediate WEM file '{intermediateFilePath}': {ex.Message}");
            }

            if (outputFilePath != null)
            {
                song.AudioFile = outputFilePath;
                return outputFilePath;
            }

            _logger.LogError("Both the OGG rewrap and the vgmstream conversion failed.");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error during audio extraction: {ex.Message}");

            try { File.Delete(intermediateFilePath); }
            catch (Exception delEx)
            {
                _logger.LogWarning($"Failed to delete WEM file on cleanup '{intermediateFilePath}': {delEx.Message}");
            }

            return null;
        }
        finally
        {
            // Streams are disposed here instead of by using blocks so every WEM entry opened in
            // the loop is released, even when an exception occurs partway.
            foreach (var stream in disposableStreams)
            {
                try { stream.Dispose(); }
                catch (Exception ex)
                {
                    _logger.LogWarning($"MusicExtractor: failed to dispose WEM stream: {ex.Message}");
                }
            }
        }
    }

    // Extract + convert one song's audio, returning the playable absolute path or null on failure.
    // An existing playable AudioFile or FilePath is returned directly; otherwise the decoded
    // file in the audio cache folder is reused, and only on a cache miss is the archive parsed
    // and its audio converted.
    public async Task<string?> ExtractMusic(Song song)
    {
        try
        {
            // The song already points at a playable audio file.
            if (!string.IsNullOrEmpty(song.AudioFile)
                && DirectAudioExtensions.Contains(Path.GetExtension(song.AudioFile).ToLowerInvariant())
                && File.Exists(song.AudioFile))
            {
                return song.AudioFile;
            }

            // The file itself already plays directly. Skip the PSARC / WEM path entirely.
            string currentExt = Path.GetExtension(song.FilePath).ToLowerInvariant();
            // A file that is itself playable is returned as is and never copied into the cache.
            if (DirectAudioExtensions.Contains(currentExt) && File.Exists(song.FilePath))
            {
                song.AudioFile = song.FilePath;
                return song.FilePath;
            }

            EnsureAudioCacheName(song);

            string audioCacheDir = Constants.AudioCacheFolder;
            // Creates the folder on first use; this is a no-op when it already exists.
            Directory.CreateDirectory(audioCacheDir);

            // Cache hit: no PSARC parse, no WEM convert. Just use the decoded file.
            string? cachedAudio = FindCachedAudio(audioCacheDir, song.AudioCache);
            if (cachedAudio != null)
            {
                // Bump the file's last-write timestamp. The CleanupStaleFiles sweep uses
                // this for its 30-day retention window, so frequently-played songs stay on disk.
                try { File.SetLastWriteTimeUtc(cachedAudio, DateTime.UtcNow); }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Failed to touch cached audio '{cachedAudio}': {ex.Message}");
                }

                song.AudioFile = cachedAudio;
                return cachedAudio;
            }

            // De-dupe: if another call is already extracting this exact song, await its result
            // instead of running a second pass. The Lazy ensures only one callback can drive
            // the Task<string?>; TryRemove evicts it once it's published.
            string key = song.AudioCache;
            // Every waiter shares the first caller's Song instance inside the job, but each caller
            // sets its own song.AudioFile from the result below.
            var lazy = _inFlight.GetOrAdd(key, _ => new Lazy<Task<string?>>(() => ExtractAndConvertAudioAsync(song, audioCacheDir)));
            string? result;
            try
            {
                // A fault in the shared task reaches every awaiting caller; it is caught by the
                // outer handler and logged per caller.
                result = await lazy.Value;
            }
            finally
            {
                // Removes the entry only if it still maps to this exact Lazy, so a fresh job
                // another caller published after this one finished is not evicted. Runs in
                // finally, so a faulted task is dropped too and the next request retries instead
                // of rethrowing the cached failure.
                _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<string?>>>(key, lazy));
            }

            if (result != null)
            {
                song.AudioFile = result;

                // Keep the cache under its size limit.
                try { EnforceSizeLimit(audioCacheDir); }
                catch (Exception ex) { _logger.LogWarning($"Audio cache size check failed: {ex.Message}"); }
            }

            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError($"Audio extraction failed for '{song.FilePath}': {ex.Message}");
            return null;
        }
    }

    internal void CleanupStaleFiles()
    {
        string cacheDir = Constants.AudioCacheFolder;
        if (!Directory.Exists(cacheDir))
            return;

        // Local time is compared with File.GetLastWriteTime, which also returns local time, so
        // both sides use the same clock.
        DateTime cutoff = DateTime.Now.AddDays(-30);
        int removedCount = 0;
        long reclaimedBytes = 0;

        foreach (string file in Directory.EnumerateFiles(cacheDir, "*.*"))
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // .wem and .tmp files are only intermediates, so any found outside a running job are
            // removed regardless of age. A sweep running during an extraction could delete its
            // in-progress file; that job then fails and logs.
            if (ext == ".wem" || ext == ".tmp")
            {
                reclaimedBytes += TryDeleteCacheFile(file);
                // The count includes files whose deletion failed, since TryDeleteCacheFile returns
                // 0 rather than throwing.
                removedCount++;
            }
            else if (DirectAudioExtensions.Contains(ext) && File.GetLastWriteTime(file) < cutoff)
            {
                reclaimedBytes += TryDeleteCacheFile(file);
                removedCount++;
            }
        }

        if (removedCount > 0)
            _logger.Log($"Audio cache cleanup: removed {removedCount} stale file(s), freed {reclaimedBytes / (1024 * 1024)} MB");
    }

    // Caps the cache at 500 MB, evicting the least recently written files first.
    private void EnforceSizeLimit(string cacheDir)
    {
        if (!Directory.Exists(cacheDir)) return;

        var files = new List<(string Path, long Size, DateTime Modified)>();
        foreach (string file in Directory.EnumerateFiles(cacheDir, "*.*"))
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Only finished audio counts toward the limit; .wem and .tmp intermediates are
            // ignored.
            if (!DirectAudioExtensions.Contains(ext)) continue;
            try
            {
                var fi = new FileInfo(file);
                files.Add((file, fi.Length, fi.LastWriteTime));
            }
            catch (IOException) { }
        }

        long totalSize = files.Sum(f => f.Size);
        const long limit = 500L * 1024 * 1024;
        if (totalSize <= limit) return;

        // Oldest-written first, so recently played songs, touched on cache hit, are evicted last.
        files.Sort((a, b) => a.Modified.CompareTo(b.Modified));
        int evicted = 0;
        long evictedBytes = 0;
        foreach (var fileToDelete in files)
        {
            if (totalSize <= limit) break;

            long savedSize = fileToDelete.Size;
            // A file already gone, for example removed by a concurrent sweep, no longer takes
            // space, so its recorded size is subtracted without a delete.
            if (!File.Exists(fileToDelete.Path))
            {
                totalSize -= savedSize;
                continue;
            }

            long deleted = TryDeleteCacheFile(fileToDelete.Path);
            // A failed delete returns 0 and leaves the total unchanged, so the loop moves on to
            // the next-oldest file.
            if (deleted > 0)
            {
                totalSize -= savedSize;
                evictedBytes += savedSize;
                evicted++;
            }
        }

        if (evicted > 0)
            _logger.Log($"Audio cache size limit: evicted {evicted} file(s), freed {evictedBytes / (1024 * 1024)} MB");
    }

    private long TryDeleteCacheFile(string path)
    {
        try
        {
            // The size is read before deleting because it cannot be read afterwards; 0 signals
            // failure to callers.
            long size = new FileInfo(path).Length;
            File.Delete(path);
            return size;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"MusicExtractor.TryDeleteCacheFile: failed to delete '{path}': {ex.Message}");
            return 0;
        }
    }
}
