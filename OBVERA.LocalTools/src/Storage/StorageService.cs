using System.IO;
using OBVERA.Core;

namespace OBVERA.LocalTools.Storage;

/// <summary>What the Clean button of a storage row does.</summary>
public enum StorageCleanKind
{
    /// <summary>No Clean button.</summary>
    None,
    /// <summary>Deletes everything inside the folder and keeps the folder.</summary>
    EmptyFolder
}

/// <summary>
/// The folders OBVERA2 and the game write to, their sizes, and cleaning the ones that can be
/// cleaned.
/// </summary>
public class StorageService
{
    private readonly AppSettings _appSettings;

    public StorageService(AppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>Sizes in powers of 1024, e.g. 0 gives "0 B" and 1,572,864 gives "1.5 MB".</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unit = 0;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// The size of a file, or of every file under a folder; null when the path does not exist.
    /// Files that can't be read count as 0.
    /// </summary>
    public static Task<long?> MeasureAsync(string path, CancellationToken ct = default) => Task.Run(() =>
    {
        if (File.Exists(path))
            return new FileInfo(path).Length;
        if (!Directory.Exists(path))
            return (long?)null;

        long total = 0;
        foreach (var file in Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            ct.ThrowIfCancellationRequested();
            try { total += new FileInfo(file).Length; } catch (IOException) { }
        }

        return total;
    }, ct);

    /// <summary>The rows of the storage panel, grouped by Category.</summary>
    public IEnumerable<StorageLocation> BuildLocations()
    {
        const string obvera = "OBVERA data";
        yield return new StorageLocation
        {
            Category = obvera, Name = "All OBVERA data", Path = Constants.WorkFolder,
            Description = "Everything OBVERA2 keeps: settings, the song list, caches and backups.",
        };
        yield return new StorageLocation
        {
            Category = obvera, Name = "Audio cache", Path = Constants.AudioCacheFolder,
            Description = "Song audio extracted for the player; made again when a song is played.",
            CleanKind = StorageCleanKind.EmptyFolder,
        };
        yield return new StorageLocation
        {
            Category = obvera, Name = "Backups", Path = Constants.BackupsFolder,
            Description = "Copies of songs made before they were changed or deleted.",
            CleanKind = StorageCleanKind.EmptyFolder,
            CleanWarning = "These are the only copies of the songs as they were before.",
        };
        yield return new StorageLocation
        {
            Category = obvera, Name = "Originals of repaired songs", Path = Constants.RemasteredOrgFolder,
            Description = "The .org copies kept when songs are repaired.",
            CleanKind = StorageCleanKind.EmptyFolder,
            CleanWarning = "Repairs can't be undone or redone from the originals after this.",
        };
        yield return new StorageLocation
        {
            Category = obvera, Name = "Profile backups", Path = Constants.ProfileBackupsFolder,
            Description = "Copies of your game profile made before OBVERA2 wrote to it.",
            CleanKind = StorageCleanKind.EmptyFolder,
            CleanWarning = "A profile written by OBVERA2 can't be put back as it was after this.",
        };

        if (!string.IsNullOrEmpty(_appSettings.Rs2DlcFolder))
        {
            yield return new StorageLocation
            {
                Category = "Game", Name = "Song library", Path = _appSettings.Rs2DlcFolder,
                Description = "The game's dlc folder, where your songs are.",
            };
        }
    }

    /// <summary>Cleans the location as its CleanKind says; returns the bytes freed.</summary>
    public Task<long> CleanAsync(StorageLocation location) => Task.Run(() =>
    {
        switch (location.CleanKind)
        {
            case StorageCleanKind.EmptyFolder:
                return EmptyFolder(location.Path);
            default:
                return 0L;
        }
    });

    /// <summary>Deletes every file and subfolder; a file that can't be deleted stays and is not counted.</summary>
    private static long EmptyFolder(string folder)
    {
        if (!Directory.Exists(folder))
            return 0;

        long freed = 0;
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList())
        {
            try
            {
                var length = new FileInfo(file).Length;
                File.Delete(file);
                freed += length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        foreach (var dir in Directory.EnumerateDirectories(folder))
            new DirectoryInfo(dir).DeleteEmptyDirs();

        return freed;
    }
}
