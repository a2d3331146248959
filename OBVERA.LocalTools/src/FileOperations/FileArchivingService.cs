using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.PsarcTools;
using Microsoft.Extensions.Logging;
using System.IO;
using static OBVERA.Core.Constants;

namespace OBVERA.LocalTools.FileOperations;

// Copy and deletion file operations
public class FileArchivingService(
    ILoggingService logger,
    ObveraFolderValidator folderValidator,
    AppSettings appSettings,
    SharedData sharedData)
{
    private readonly ILoggingService _logger = logger;
    private readonly AppSettings _appSettings = appSettings;
    private readonly ObveraFolderValidator _folderValidator = folderValidator;
    private readonly SharedData _sharedData = sharedData;
    /// <summary>
    /// Only the paths that get copied or removed; duplicates are dropped case-insensitively, so
    /// each file is handled once.
    /// </summary>
    public static List<string> SongFilePaths(List<Song> songs)
    {
        // Skips RS1 compatibility files, song pack entries and inlays.
        return [.. songs
            .Where(s => !s.FilePath.Contains("rs1compatibility", StringComparison.OrdinalIgnoreCase)
                     && !IsSongPackPath(s.FilePath)
                     && !s.FilePath.Contains("inlay", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    public async Task<bool> CopyFileAsync(string fileFrom, string fileTo, bool overwrite)
    {
        if (!File.Exists(fileFrom))
        {
            return false;
        }

        // A destination with no directory part makes the CreateDirectory call below throw, and
        // that is not caught here.
        var destFolder = Path.GetDirectoryName(fileTo);
        if (!Directory.Exists(destFolder))
        {
            Directory.CreateDirectory(destFolder!);
        }

        try
        {
            // Clears read-only on the source before the copy; the source itself is changed even
            // when the copy is then skipped.
            File.SetAttributes(fileFrom, FileAttributes.Normal);

            // The existence check runs before File.Create, which would otherwise truncate an
            // existing destination.
            if (File.Exists(fileTo) && !overwrite)
            {
                return false;
            }

            await using var sourceStream = File.OpenRead(fileFrom);
            await using var destinationStream = File.Create(fileTo);
            await sourceStream.CopyToAsync(destinationStream);
            return true;
        }
        catch (IOException)
        {
            // Only IOException is turned into false; access errors reach the caller.
            return false;
        }
    }

    /// <summary>
    /// Bulk-deletes CDLC files by sending them to the OS recycle bin (recoverable)
    /// instead of hard-unlinking them. Unlike the backup/copy operations,
    /// the caller does not need a destination folder.
    /// </summary>
    public async Task<List<string>> DeleteFilesAsync(
        List<Song> songs,
        IProgress<FileOperationProgress>? progress = null,
        bool verbose = true)
    {
        if (verbose)
        {
            _logger.Log(LogLevel.Information, "Deleting selected CDLC files ...");
        }

        // Filtered paths only; RS1 compatibility files, pack entries and inlays are never recycled
        // here.
        var allFilePaths = SongFilePaths(songs);
        var progressReport = new FileOperationProgress { Total = allFilePaths.Count };
        var removedFiles = new List<string>();

        foreach (var srcFilePath in allFilePaths)
        {
            if (verbose) { _logger.Log(LogLevel.Information, $"Processing file: {Path.GetFileName(srcFilePath)}"); }
            // Counted as processed before the attempt, so a failed file is counted under both
            // Processed and Failed.
            progressReport.IncrementProcessed();

            try
            {
                // True also when the file was already gone, so a missing file lands in the
                // returned list.
                if (await FileExtensions.RecycleFileAsync(srcFilePath))
                {
                    removedFiles.Add(srcFilePath);
                    if (verbose) { _logger.Log(LogLevel.Information, "- Moved to the Recycle Bin"); }
                }
                else
                {
                    _logger.Log(LogLevel.Error, "Deletion failed ... the file is still locked");
                    progressReport.IncrementFailed();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Log(LogLevel.Error, $"Deletion failed ... Error: {ex.Message}");
                progressReport.IncrementFailed();
            }

            progress?.Report(progressReport);
        }

        if (verbose)
        {
            // Processed is bumped for every attempted file, so this reads "finished" even when
            // every deletion failed.
            _logger.Log(LogLevel.Information, progressReport.Processed <= 0 ? "No files deleted ..." : "Finished deleting files ...");
        }

        return removedFiles;
    }

    public string GetDestBackupPath(string destFolder, string srcFilePath, string backupExt)
    {
        // Example: "C:\b", "x\song_p.psarc", ".org" gives "C:\b\song_p.org.psarc"; the marker sits
        // before the real extension.
        return $"{Path.Combine(destFolder,
                               Path.GetFileNameWithoutExtension(srcFilePath))}{backupExt}{Path.GetExtension(srcFilePath)}".Trim();
    }

    /// <summary>
    /// Restores a OBVERA backup to RS2014. The file goes next to the song of the
    /// same name when the collection already holds one, otherwise into the
    /// RS2014 DLC folder.
    /// </summary>
    public string RestoreOriginal(string srcFilePath)
    {
        var backupFileName = Path.GetFileName(srcFilePath);
        // Strips every ".org" in the name, not just the backup marker, so "song.org.psarc"
        // restores as "song.psarc".
        var srcFileName = backupFileName.Replace(".org", "");
        var destFile = Path.Combine(_appSettings.Rs2DlcFolder, srcFileName);

        try
        {
            // Prefer the folder where the collection already has this file.
            var existing = _sharedData.MasterCollection
                .FirstOrDefault(s => string.Equals(
                    Path.GetFileName(s.FilePath), srcFileName,
                    StringComparison.OrdinalIgnoreCase));

            // Only a collection entry with a real path moves the target; otherwise the DLC folder
            // is used.
            if (!string.IsNullOrEmpty(existing?.FilePath))
            {
                destFile = Path.Combine(
                    Path.GetDirectoryName(existing.FilePath) ?? string.Empty,
                    srcFileName);
            }

            // Overwrites the live file; an empty result means nothing was restored.
            bool copied = FileExtensions.CopyFile(srcFilePath, destFile, true, false);

            if (copied)
            {
                _logger.Log($" - Successfully restored file: {Path.GetFileName(srcFilePath)}");
                return destFile;
            }
            else
            {
                _logger.LogError($" - Could not restore file: {Path.GetFileName(srcFilePath)}");
                return string.Empty;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(" - Restore [.org] failed ...");
            _logger.LogError(ex.Message);
            return string.Empty;
        }
    }

    public bool CreateBackupOfType(string srcFilePath, string destFolder, string backupExt)
    {
        try
        {
            var ext = Path.GetExtension(srcFilePath);
            // Same naming as GetDestBackupPath: backup marker before the original extension.
            var backupFile = $"{Path.Combine(destFolder, Path.GetFileNameWithoutExtension(srcFilePath))}{backupExt}{ext}".Trim();

            if (srcFilePath.Contains("rs1compatibility"))
            {
                _logger.Log(" - Can not backup individual RS1 Compatibility DLC ...");
                return false;
            }

            // Guard against silently overwriting a backup that holds a
            // different file under the same name.
            // Keep the older backup copy out of the way before replacing it.
            if (File.Exists(backupFile))
            {
                // An identical copy is already a good backup, so true is returned without copying
                // again.
                if (IsBackupOf(srcFilePath, backupFile))
                {
                    _logger.Log($" - Backup already exists ...");
                    return true;
                }

                // Moved away rather than deleted, so a backup with different content under the
                // same name is never lost.
                var superseded = SupersededBackupPath(backupFile);
                Directory.CreateDirectory(Path.GetDirectoryName(superseded)!);
                File.Move(backupFile, superseded);
                _logger.Log($" - Older backup with the same name kept as: {superseded}");
            }

            try
            {
                File.SetAttributes(srcFilePath, FileAttributes.Normal);
                Directory.CreateDirectory(destFolder);
                // No overwrite here: the old backup was moved aside above, so an existing file at
                // this point means a race and fails.
                File.Copy(srcFilePath, backupFile, false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Log(LogLevel.Warning, $" - Backup copy of {srcFilePath} failed: {ex.Message}");
                // The error line is logged only when the source still exists.
                if (File.Exists(srcFilePath))
                {
                    _logger.Log(LogLevel.Error, $" - <ERROR> Backup copy failed ({ex.GetType().Name}, 0x{ex.HResult:X8})");
                }
                return false;
            }

            // Verify the copy completed by comparing sizes.
            long srcLength = new FileInfo(srcFilePath).Length;
            // Size only: a copy of equal length but different bytes passes this check.
            if (!File.Exists(backupFile) || new FileInfo(backupFile).Length != srcLength)
            {
                _logger.Log(LogLevel.Error, " - <ERROR> Backup verification failed (size mismatch) ...");
                // Removes the partial copy so it cannot later pass as a valid backup; a failing
                // delete is ignored.
                try { if (File.Exists(backupFile)) File.Delete(backupFile); } catch { }
                return false;
            }

            _logger.Log($" - Successfully created backup ...");
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $" - Backup of {srcFilePath} failed: {ex.Message}");
            _logger.Log(LogLevel.Error, $" - <ERROR> Backup failed ({ex.GetType().Name}, 0x{ex.HResult:X8})");
            return false;
        }

        return true;
    }

    internal static bool IsBackupOf(string srcFilePath, string backupPath)
    {
        // Hashing only happens when lengths match; unequal lengths go straight to the marker
        // check.
        if (new FileInfo(srcFilePath).Length == new FileInfo(backupPath).Length)
        {
            var sourceHash = FileExtensions.GetMd5Hash(srcFilePath);
            if (sourceHash is not null && sourceHash == FileExtensions.GetMd5Hash(backupPath))
            {
                return true;
            }
        }

        // Blocks on an async call; a source carrying the remaster marker counts as backed up even
        // when its content differs.
        return ToolkitVersionWriter.HasRemasterMarkerAsync(srcFilePath).GetAwaiter().GetResult();
    }

    private static string SupersededBackupPath(string backupPath)
    {
        var folder = Path.Combine(Path.GetDirectoryName(backupPath)!, "superseded");
        // Second resolution only; two supersessions within one second get a numeric suffix from
        // the loop below.
        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var path = Path.Combine(folder,
            $"{Path.GetFileNameWithoutExtension(backupPath)}_{stamp}{Path.GetExtension(backupPath)}");

        // Suffixes start at _2; the bare stamped name counts as the first.
        for (var attempt = 2; File.Exists(path); attempt++)
        {
            path = Path.Combine(folder,
                $"{Path.GetFileNameWithoutExtension(backupPath)}_{stamp}_{attempt}{Path.GetExtension(backupPath)}");
        }

        return path;
    }

    public async Task<bool> CreateBackupOfTypeAsync(
        List<Song> songs,
        bool isCopyBackup,
        string destFolder,
        string backupExt,
        IDictionary<string, bool>? overwriteDecisions = null,
        IProgress<FileOperationProgress>? progress = null)
    {
        _logger.Log(LogLevel.Information, isCopyBackup ? "Backing up selected CDLC files ..." :
                                                         "Moving selected CDLC files ...");
        
        // Verify user folders 
        _folderValidator.VerifyFolders();

        // RS1 compatibility paths were already filtered out here, so the check below is only a
        // guard.
        var allFilePaths = SongFilePaths(songs);
        var progressReport = new FileOperationProgress { Total = allFilePaths.Count };

        foreach (var srcFilePath in allFilePaths)
        {
            _logger.Log(LogLevel.Information, $"Processing file: {Path.GetFileName(srcFilePath)}");

            try
            {
                string destBackupPath = GetDestBackupPath(destFolder, srcFilePath, backupExt);

                if (srcFilePath.Contains("rs1compatibility"))
                {
                    _logger.Log(LogLevel.Warning, " - Can not process individual RS1 Compatibility DLC");
                    progressReport.IncrementSkipped();
                }
                else if (!File.Exists(destBackupPath))
                {
                    if (await CopyFileAsync(srcFilePath, destBackupPath, false))
                    {
                        _logger.Log(LogLevel.Information, " - Successfully processed file");
                        progressReport.IncrementProcessed();
                    }
                    else
                    {
                        _logger.Log(LogLevel.Information, " - File failed to process");
                        progressReport.IncrementSkipped();
                    }
                }
                // File exists, look for overwrite decision or bulk overwrite
                else
                {
                    var overwriteFile = false;

                    // With no decision for this path the existing file is kept; there is no bulk
                    // overwrite flag.
                    if (overwriteDecisions?.TryGetValue(destBackupPath, out var userDecision) == true)
                    {
                        overwriteFile = userDecision;
                    }

                    if (overwriteFile)
                    {
                        if (await CopyFileAsync(srcFilePath, destBackupPath, true))
                        {
                            _logger.Log(LogLevel.Information, " - Successfully overwritten file");
                            progressReport.IncrementProcessed();
                        }
                        else
                        {
                            _logger.Log(LogLevel.Information, " - File failed to overwrite");
                            progressReport.IncrementFailed();
                        }
                    }
                    else
                    {
                        _logger.Log(LogLevel.Information, " - Skipped existing file");
                        progressReport.IncrementSkipped();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $" - <ERROR> CreateBackupOfType method failed ... Error: {ex.Message}");
                progressReport.IncrementFailed();
            }
            
            progress?.Report(progressReport);

            // The first failure stops the batch; later files are left untouched and the result is
            // false.
            if (progressReport.Failed > 0) { break; }
        }

        if (progressReport.Failed > 0)
        {
            _logger.Log(LogLevel.Warning, "Stopped backup prematurely due to error");
            return false;
        }
        else if (progressReport.Processed > 0)
        {
            _logger.Log(LogLevel.Information, isCopyBackup ? "Finished backing up selected files ..." :
                                                             "Finished moving selected files ...");
            _logger.Log(LogLevel.Information, $"Files saved to: {destFolder}");
        }
        else
        {
            // Nothing copied, every file skipped, also counts as failure.
            _logger.Log(LogLevel.Warning, "No files processed ...");
            return false;
        }

        return true;
    }
}
