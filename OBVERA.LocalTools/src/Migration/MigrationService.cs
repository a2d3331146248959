/*
 * Migrates data from a legacy OBVERA folder in stages that a caller drives separately.
 * DetectOldInstallation and GetMigrationSummary only inspect the folder: they check which known
 * settings, song, cache and backup entries exist, and count every other file and its size.
 * MigrateSettingsAsync and ImportSongCollectionAsync read the old XML files through the two XML
 * readers and write into the current settings object or the shared song library.
 * MoveWorkFolderAsync then deletes the old XML files, merges everything else into the new folder
 * and removes the legacy folder once it is empty. Importing must therefore come before moving, or
 * the XML data is gone.
 */
using System.Text.Json;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Migration;

/// <summary>
/// Finds a legacy OBVERA folder, reports what it holds, imports its settings and songs, and moves
/// the remaining files into a new work folder.
/// </summary>
public class MigrationService
{
    private readonly ILoggingService _logger;
    private readonly XmlSettingsReader _settingsReader;
    private readonly XmlSongCollectionReader _songReader;

    /// <summary>
    /// In MeasureStrayEntries these names are matched without regard to case; elsewhere they are
    /// joined to the legacy root and checked on disk.
    /// </summary>
    private const string OldSettingsFile = "appSettings.xml";
    private const string OldSongsFile = "songsInfo.xml";
    private const string AudioCacheDir = "AudioCache";
    private const string BackupsDir = "Backups";
    private const string DuplicatesDir = "Duplicates";
    private const string ProfileBackupsDir = "ProfileBackups";

    // Full path of the folder being moved into, so the walk does not descend into it when it
    // sits inside the legacy folder.
    [ThreadStatic]
    private static string? _moveDestinationRoot;

    /// <summary>
    /// Both XML readers are created here and share this service's logger.
    /// </summary>
    public MigrationService(ILoggingService logger)
    {
        _logger = logger;
        _settingsReader = new XmlSettingsReader(logger);
        _songReader = new XmlSongCollectionReader(logger);
    }

    /// <summary>
    /// Checks the default legacy location, Constants.LegacyWorkFolder.
    /// </summary>
    public OldInstallInfo? DetectOldInstallation()
    {
        return DetectOldInstallation(GetDefaultOldObveraPath());
    }

    /// <summary>
    /// Returns null when the path is empty, is not a directory, or holds none of the recognised
    /// items and no stray files; otherwise returns an OldInstallInfo describing what was found.
    /// </summary>
    public OldInstallInfo? DetectOldInstallation(string oldObveraPath)
    {
        if (string.IsNullOrEmpty(oldObveraPath) || !Directory.Exists(oldObveraPath))
        {
            _logger.Log(LogLevel.Information, $"No old OBVERA folder found at: {oldObveraPath}");
            return null;
        }

        var hasSettings = File.Exists(Path.Combine(oldObveraPath, OldSettingsFile));
        var hasSongs = File.Exists(Path.Combine(oldObveraPath, OldSongsFile));
        // The cache, backup and profile-backup folders count only if they hold at least one file
        // directly inside them. Files in deeper subfolders are not looked at, and an empty folder
        // reads as absent.
        var hasAudioCache = Directory.Exists(Path.Combine(oldObveraPath, AudioCacheDir))
            && Directory.EnumerateFiles(Path.Combine(oldObveraPath, AudioCacheDir)).Any();
        var hasBackups = Directory.Exists(Path.Combine(oldObveraPath, BackupsDir))
            && Directory.EnumerateFiles(Path.Combine(oldObveraPath, BackupsDir)).Any();
        var hasProfileBackups = Directory.Exists(Path.Combine(oldObveraPath, ProfileBackupsDir))
            && Directory.EnumerateFiles(Path.Combine(oldObveraPath, ProfileBackupsDir)).Any();

        // Leftover entries only count for a folder that was written by OBVERA.
        var (strayEntryCount, strayBytes) = LooksLikeObveraFolder(oldObveraPath)
            ? MeasureStrayEntries(oldObveraPath)
            : (0, 0L);

        // A Duplicates folder is neither checked here nor counted as stray, so a folder holding
        // only that returns null.
        if (!hasSettings && !hasSongs && !hasAudioCache && !hasBackups && !hasProfileBackups && strayEntryCount == 0)
        {
            _logger.Log(LogLevel.Information, $"Old OBVERA folder found but contains no importable data.");
            return null;
        }

        _logger.Log(LogLevel.Information,
            $"Old OBVERA installation detected at: {oldObveraPath} " +
            $"(Settings: {hasSettings}, Songs: {hasSongs}, AudioCache: {hasAudioCache}, " +
            $"Backups: {hasBackups}, ProfileBackups: {hasProfileBackups}, " +
            $"other entries: {strayEntryCount})");

        return new OldInstallInfo
        {
            Path = oldObveraPath,
            HasSettings = hasSettings,
            HasSongCollection = hasSongs,
            HasAudioCache = hasAudioCache,
            HasBackups = hasBackups,
            HasProfileBackups = hasProfileBackups,
            StrayEntryCount = strayEntryCount,
            StrayBytes = strayBytes,
        };
    }

    /// <summary>
    /// Does this folder look like it was written by OBVERA?
    /// True for the legacy work folder itself, or for a folder holding OBVERA's own files or folders.
    /// </summary>
    private static bool LooksLikeObveraFolder(string path)
    {
        // Paths are normalised with GetFullPath, stripped of a trailing separator and compared
        // ignoring case, so "C:\Obvera\" and "c:\obvera" count as the same folder.
        if (Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(Path.GetFullPath(Constants.LegacyWorkFolder).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The old install wrote XML, the current one writes JSON.
        string[] obveraFiles = { OldSettingsFile, OldSongsFile, "appSettings.json", "songsInfo.json" };
        // Only the top level of the folder is checked for these file and folder names.
        if (obveraFiles.Any(f => File.Exists(Path.Combine(path, f))))
            return true;

        string[] obveraDirs = { AudioCacheDir, BackupsDir, DuplicatesDir, ProfileBackupsDir,
                              "DgvSettings", "Remastered", "SongPacks", "Tagger", "Quarantine", "Themes" };
        return obveraDirs.Any(d => Directory.Exists(Path.Combine(path, d)));
    }

    /// <summary>
    /// Counts the files OBVERA does not import, and their total size.
    /// </summary>
    private (int Count, long Bytes) MeasureStrayEntries(string oldPath)
    {
        // Entries with these names at the top level are left out of the count; every other file,
        // at any depth, is counted.
        string[] importableDirs = { AudioCacheDir, BackupsDir, DuplicatesDir, ProfileBackupsDir };
        string[] importableFiles = { OldSettingsFile, OldSongsFile };

        int count = 0;
        long bytes = 0;

        try
        {
            // Each other top-level subfolder is walked recursively and every file in it is
            // counted. Example: a folder holding notes.txt, Themes\dark.xml and AudioCache\a.ogg
            // gives a count of 2, since AudioCache is skipped.
            foreach (var dir in Directory.EnumerateDirectories(oldPath))
            {
                if (importableDirs.Contains(Path.GetFileName(dir), StringComparer.OrdinalIgnoreCase))
                    continue;

                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    count++;
                    bytes += SafeLength(file);
                }
            }

            foreach (var file in Directory.EnumerateFiles(oldPath))
            {
                if (importableFiles.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                    continue;

                count++;
                bytes += SafeLength(file);
            }
        }
        catch (Exception ex)
        {
            // Any error during the walk, such as a folder that cannot be listed, stops the scan.
            // The counts gathered up to that point are still returned.
            _logger.Log(LogLevel.Warning, $"Could not scan '{oldPath}' for leftover data: {ex.Message}");
        }

        return (count, bytes);
    }

    /// <summary>
    /// Returns 0 for a file whose size cannot be read, so such a file is still counted but adds
    /// nothing to the byte total.
    /// </summary>
    private static long SafeLength(string path)
    {
        try { return new FileInfo(path).Length; } catch { return 0L; }
    }

    /// <summary>
    /// Builds the counts for a confirmation message. Unlike DetectOldInstallation, it parses the
    /// settings XML and asks the song reader for a song count.
    /// </summary>
    public MigrationSummary GetMigrationSummary(string oldPath)
    {
        var settingsPath = Path.Combine(oldPath, OldSettingsFile);
        var songsPath = Path.Combine(oldPath, OldSongsFile);
        var audioPath = Path.Combine(oldPath, AudioCacheDir);
        var backupsPath = Path.Combine(oldPath, BackupsDir);

        int settingsCount = 0;
        if (File.Exists(settingsPath))
        {
            var settings = _settingsReader.ReadSettings(settingsPath);
            // This is the number of allow-listed, non-empty settings the reader kept, not the
            // number of elements in the file. A read failure gives 0.
            settingsCount = settings?.Count ?? 0;
        }

        int songCount = File.Exists(songsPath) ? _songReader.CountSongs(songsPath) : 0;
        // Only files directly inside AudioCache and Backups are counted, matching the checks in
        // DetectOldInstallation. ProfileBackups is not counted here.
        int audioCacheFiles = Directory.Exists(audioPath) ? Directory.EnumerateFiles(audioPath).Count() : 0;
        int backupFiles = Directory.Exists(backupsPath) ? Directory.EnumerateFiles(backupsPath).Count() : 0;
        // Unlike DetectOldInstallation, this counts stray files without first checking
        // LooksLikeObveraFolder.
        var (strayCount, strayBytes) = MeasureStrayEntries(oldPath);

        var details = new List<string>();
        if (settingsCount > 0) details.Add($"{settingsCount} settings");
        if (songCount > 0) details.Add($"{songCount} songs");
        if (audioCacheFiles > 0) details.Add($"{audioCacheFiles} cached audio files");
        if (backupFiles > 0) details.Add($"{backupFiles} backup files");
        if (strayCount > 0) details.Add($"{strayCount} other files ({FormatSize(strayBytes)})");

        // Only non-zero parts are listed. Example: 12 settings, 340 songs and 5 stray files of
        // 3,000 bytes give "Found: 12 settings, 340 songs, 5 other files (3 KB)".
        var message = details.Count > 0
            ? $"Found: {string.Join(", ", details)}"
            : "No importable data found in old OBVERA folder.";

        return new MigrationSummary
        {
            SettingsCount = settingsCount,
            SongCount = songCount,
            AudioCacheFiles = audioCacheFiles,
            BackupFiles = backupFiles,
            StrayEntryCount = strayCount,
            StrayBytes = strayBytes,
            Message = message,
        };
    }

    /// <summary>
    /// Picks the largest unit the value reaches; GB and MB keep one decimal and KB keeps none.
    /// Example: 5,242,880 bytes gives "5.0 MB", 3,000 bytes gives "3 KB" and 900 gives "900 bytes".
    /// Number formatting follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:N1} GB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:N1} MB",
        >= 1024L => $"{bytes / 1024.0:N0} KB",
        _ => $"{bytes} bytes",
    };

    /// <summary>
    /// Runs on the thread pool and changes currentSettings in place; nothing here saves it. Returns
    /// false when the file is missing, cannot be read, yields no importable settings, or none of
    /// them could be applied.
    /// </summary>
    public async Task<bool> MigrateSettingsAsync(string oldPath, AppSettings currentSettings)
    {
        return await Task.Run(() =>
        {
            var settingsPath = Path.Combine(oldPath, OldSettingsFile);
            if (!File.Exists(settingsPath))
            {
                _logger.Log(LogLevel.Warning, "No old appSettings.xml found to migrate.");
                return false;
            }

            var settingsMap = _settingsReader.ReadSettings(settingsPath);
            if (settingsMap == null || settingsMap.Count == 0)
            {
                _logger.Log(LogLevel.Warning, "No settings could be read from old appSettings.xml.");
                return false;
            }

            // The result counts only settings actually written. A path setting skipped because the
            // current path is still valid does not count.
            var result = _settingsReader.ApplySettings(settingsMap, currentSettings);
            _logger.Log(LogLevel.Information, $"Migrated {result} settings from old OBVERA.");
            return result > 0;
        });
    }

    /// <summary>
    /// Returns null when songsInfo.xml is absent; otherwise returns whatever the song reader gives,
    /// read on the thread pool.
    /// </summary>
    public async Task<List<Song>?> MigrateSongCollectionAsync(string oldPath)
    {
        return await Task.Run(() =>
        {
            var songsPath = Path.Combine(oldPath, OldSongsFile);
            if (!File.Exists(songsPath))
            {
                _logger.Log(LogLevel.Warning, "No old songsInfo.xml found to migrate.");
                return null;
            }

            return _songReader.ReadSongCollection(songsPath);
        });
    }

    /// <summary>
    /// Merges the old song collection into the current library and saves it when anything changed.
    /// Songs already present are kept; the import is refused while a library scan is running.
    /// </summary>
    public async Task<SongImportResult> ImportSongCollectionAsync(string oldPath, SharedData sharedData)
    {
        // Checked before reading, so nothing is read while a scan is running.
        if (sharedData.IsScanInProgress)
        {
            return new SongImportResult
            {
                Blocked = true,
                Message = "A library scan is running. Wait for it to finish, then import again.",
            };
        }

        var songs = await MigrateSongCollectionAsync(oldPath);
        if (songs == null || songs.Count == 0)
        {
            return new SongImportResult { Message = "No songs could be imported from the old collection." };
        }

        // A scan may have started while the old collection was being read.
        if (sharedData.IsScanInProgress)
        {
            return new SongImportResult
            {
                Blocked = true,
                Message = "A library scan started during the import. Wait for it to finish, then import again.",
            };
        }

        var result = sharedData.MergeImportedSongs(songs);

        // The save is attempted only when the merge changed something. With nothing added or
        // updated, saved is true and the file is not touched. A false result from the save leaves
        // the merged songs in memory only.
        bool saved = result.Added + result.Updated == 0
            || await sharedData.SaveSongCollectionToFileAsync(false);
        if (!saved)
        {
            _logger.Log(LogLevel.Warning,
                "songsInfo.json is locked; imported songs stay in memory and save on exit.");
        }

        // Example: 10 added, 2 updated and 5 kept give "Imported 10 new songs. Filled in added
        // dates or ignored issues on 2 songs already here. 5 songs were already here and kept as
        // they were."
        var message = $"Imported {result.Added} new songs.";
        if (result.Updated > 0)
        {
            message += $" Filled in added dates or ignored issues on {result.Updated} songs already here.";
        }
        if (result.Kept > 0)
        {
            message += $" {result.Kept} songs were already here and kept as they were.";
        }

        _logger.Log(LogLevel.Information, $"Old OBVERA song import: {message}");

        return new SongImportResult { Merge = result, Saved = saved, Message = message };
    }

    /// <summary>
    /// Moves the contents of a legacy OBVERA folder into a new location. The old XML files are deleted,
    /// and a file that already exists at the destination is kept while the legacy copy is discarded.
    /// </summary>
    public async Task<MoveResult> MoveWorkFolderAsync(string oldPath, string newPath)
    {
        // Runs on the thread pool. Returns an all-zero MoveResult without touching anything when
        // the legacy folder does not exist or equals the destination after normalisation.
        return await Task.Run(() =>
        {
            int moved = 0;
            int duplicates = 0;
            int failed = 0;

            if (!Directory.Exists(oldPath))
                return new MoveResult();

            if (Path.GetFullPath(oldPath).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(Path.GetFullPath(newPath).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                _logger.Log(LogLevel.Warning, "Legacy folder and work folder are the same path; nothing to move.");
                return new MoveResult();
            }

            // Created up front, so the destination exists even when the legacy folder holds
            // nothing to move.
            Directory.CreateDirectory(newPath);

            // The old XML files are removed rather than moved.
            foreach (var legacyFile in new[] { OldSettingsFile, OldSongsFile })
            {
                // A file that cannot be deleted stays behind and is then handled by the merge walk
                // like any other file.
                var path = Path.Combine(oldPath, legacyFile);
                if (File.Exists(path))
                {
                    try { File.Delete(path); }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.Warning, $"Could not remove '{legacyFile}': {ex.Message}");
                    }
                }
            }

            // Set for the duration of the walk so MoveDirectoryMerge can skip the destination.
            // Example: when moving C:\Old into C:\Old\Work, the walk reaches C:\Old\Work as a
            // subfolder and skips it instead of moving its files into C:\Old\Work\Work. The walk
            // is synchronous inside this lambda, so the per-thread field is read on the thread
            // that set it.
            _moveDestinationRoot = Path.GetFullPath(newPath).TrimEnd(Path.DirectorySeparatorChar);
            MoveDirectoryMerge(oldPath, newPath, ref moved, ref duplicates, ref failed);
            _moveDestinationRoot = null;

            // When the destination lies inside the legacy folder, the legacy folder is never
            // empty, so this returns false.
            var removedOldFolder = TryRemoveEmptyTree(oldPath);

            _logger.Log(LogLevel.Information,
                $"Migration moved {moved} files into {newPath} " +
                $"({duplicates} already existed and were discarded, {failed} failed). " +
                $"Legacy folder removed: {removedOldFolder}");

            return new MoveResult
            {
                FilesMoved = moved,
                DuplicatesDiscarded = duplicates,
                Failed = failed,
                LegacyFolderRemoved = removedOldFolder,
            };
        });
    }

    /// <summary>
    /// Handles the files at this level first, then recurses into each subfolder with the matching
    /// destination path, adding to the shared counters. A file whose name already exists at the
    /// destination is deleted from the legacy side and counted as a duplicate; the destination copy
    /// is never overwritten. An error on one file is counted and logged, and the walk continues.
    /// </summary>
    private void MoveDirectoryMerge(string sourceDir, string destDir, ref int moved, ref int duplicates, ref int failed)
    {
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            try
            {
                if (File.Exists(destFile))
                {
                    File.Delete(file);
                    duplicates++;
                }
                else
                {
                    // The destination folder is created only when a file is actually moved into
                    // it, so a legacy subfolder with no files leaves no new folder behind.
                    Directory.CreateDirectory(destDir);
                    File.Move(file, destFile);
                    moved++;
                }
            }
            catch (Exception ex)
            {
                failed++;
                _logger.Log(LogLevel.Warning, $"Could not move '{file}' to '{destFile}': {ex.Message}");
            }
        }

        foreach (var subdir in Directory.EnumerateDirectories(sourceDir))
        {
            // Compared the same way as in MoveWorkFolderAsync: full path, no trailing separator,
            // ignoring case.
            if (_moveDestinationRoot != null
                && Path.GetFullPath(subdir).TrimEnd(Path.DirectorySeparatorChar)
                    .Equals(_moveDestinationRoot, StringComparison.OrdinalIgnoreCase))
                continue;

            var destSub = Path.Combine(destDir, Path.GetFileName(subdir));
            MoveDirectoryMerge(subdir, destSub, ref moved, ref duplicates, ref failed);
        }
    }

    /// <summary>
    /// Removes empty folders bottom-up, children first, so a folder emptied by removing its
    /// children can then be removed itself. Returns true only if root itself was deleted; the
    /// results for children are ignored. An error is logged and makes that level return false.
    /// </summary>
    private bool TryRemoveEmptyTree(string root)
    {
        try
        {
            foreach (var subdir in Directory.EnumerateDirectories(root))
                TryRemoveEmptyTree(subdir);

            if (Directory.EnumerateFileSystemEntries(root).Any())
                return false;

            Directory.Delete(root);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $"Could not remove '{root}': {ex.Message}");
            return false;
        }
    }

    private static string GetDefaultOldObveraPath()
    {
        return Constants.LegacyWorkFolder;
    }
}
