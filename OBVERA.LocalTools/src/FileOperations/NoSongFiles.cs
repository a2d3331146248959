using System.Collections.Concurrent;
using System.Text.Json;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.FileOperations;

/// <summary>
/// The list of PSARCs we already found to have no <c>songs/bin/generic/*.sng</c> inside,
/// along with the length and last-modified time of the file as it was then. The next scan
/// sees that none of these changed and concludes, the same as it just did, that they still
/// have no songs, without opening a single one, which is where the time went.
/// </summary>
/// <remarks>
/// A Rocksmith update or a re-download replaces the file, and that changes both length and
/// time. The larger risk is a file swapped for another of exactly the same size with
/// last-write-time put back to the same instant; an incremental scan is a lookup table, not
/// an integrity check.
/// </remarks>
internal sealed class NoSongFiles
{
    private readonly string _path;
    /// <summary>
    /// Keys compare ignoring case, so a path that differs only in letter case finds the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Length, DateTime LastWrite)> _files =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by any Add or Remove that alters the table, and cleared only after a successful write,
    /// so a failed save is tried again on the next call.
    /// </summary>
    private volatile bool _changed;

    private NoSongFiles(string path) => _path = path;

    public int Count => _files.Count;

    public static NoSongFiles Load(string path, ILoggingService logger)
    {
        var files = new NoSongFiles(path);

        try
        {
            if (!File.Exists(path)) return files;

            var data = JsonSerializer.Deserialize<FileData>(File.ReadAllText(path));
            if (data is null || data.SongDataVersion != "0.1.4")
                // A file written for another song data version is not carried over;
                // it is rebuilt without a warning.
                return files;

            foreach (var (file, entry) in data.Files)
                files._files[file] = (entry.Length, entry.LastWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // The file just gets overwritten and the whole library is inspected again.
            logger.Log(LogLevel.Warning, $"Couldn't read {Path.GetFileName(path)}, starting it over: {ex.Message}");
        }

        return files;
    }

    /// <summary>
    /// False for a file never recorded. A one-tick difference in the time counts as changed.
    /// </summary>
    public bool IsUnchanged(string file, (long Length, DateTime LastWrite) meta)
        => _files.TryGetValue(file, out var recorded)
        && recorded.Length == meta.Length
        && recorded.LastWrite == meta.LastWrite;

    public void Add(string file, (long Length, DateTime LastWrite) meta)
    {
        // Re-adding an identical entry leaves the changed flag alone, so a scan that finds nothing
        // new writes nothing.
        if (_files.TryGetValue(file, out var recorded)
        && recorded.Length == meta.Length
        && recorded.LastWrite == meta.LastWrite)
            return;

        _files[file] = meta;
        _changed = true;
    }

    public void Remove(string file)
    {
        if (_files.TryRemove(file, out _)) _changed = true;
    }

    /// <summary>
    /// Recorded files that were neither seen in this scan nor still exist on disk are
    /// forgotten; the list is then written only if anything changed.
    /// </summary>
    public void SaveIfChanged(IReadOnlySet<string> seenThisScan, ILoggingService logger)
    {
        // Keys is a snapshot of the dictionary, so removing entries inside this loop is allowed. A
        // file the scan missed that is still on disk stays recorded.
        foreach (var file in _files.Keys)
            if (!seenThisScan.Contains(file) && !File.Exists(file))
                Remove(file);

        if (!_changed) return;

        try
        {
            var data = new FileData
            {
                SongDataVersion = "0.1.4",
                Files = _files.ToDictionary(kv => kv.Key, kv => new Entry { Length = kv.Value.Length, LastWrite = kv.Value.LastWrite }),
            };

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            // Atomic replace, so a crash while writing leaves the old file intact instead of
            // a file the next launch will read as corrupt and rebuild from zero.
            var tmp = $"{_path}.{Guid.NewGuid():N}.tmp";
            // A fresh name per save keeps two saves from writing the same temporary file.
            File.WriteAllText(tmp, JsonSerializer.Serialize(data));
            File.Move(tmp, _path, overwrite: true);
            _changed = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read-only location or a file held by another process.
            logger.Log(LogLevel.Warning, $"Couldn't save {Path.GetFileName(_path)}: {ex.Message}");
        }
    }

    private sealed class FileData
    {
        public string SongDataVersion { get; set; } = "";
        public Dictionary<string, Entry> Files { get; set; } = new();
    }

    private sealed class Entry
    {
        public long Length { get; set; }
        public DateTime LastWrite { get; set; }
    }
}
