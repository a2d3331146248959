using System.Globalization;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.FileOperations;

/// <summary>
/// Whole-library file jobs on the game's dlc folder: leftover clean-up, library backup, artist
/// folders, and archiving and restoring OBVERA's backup folders.
/// </summary>
public class FileTools
{
    private readonly ILoggingService _logger;
    private readonly AppSettings _appSettings;
    private readonly ZipUtilities _zipUtilities;

    public FileTools(ILoggingService logger, AppSettings appSettings, ZipUtilities zipUtilities)
    {
        _logger = logger;
        _appSettings = appSettings;
        _zipUtilities = zipUtilities;
    }

    /// <summary>Leftover marker extensions and the OBVERA folder each one belongs in.</summary>
    private static IEnumerable<KeyValuePair<string, string>> LeftoverFolders =>
        Constants.ExtensionToFolder.Append(new(".dup", Constants.DuplicatesFolder));

    private IEnumerable<string> DlcFiles() =>
        Directory.Exists(_appSettings.Rs2DlcFolder)
            ? Directory.EnumerateFiles(_appSettings.Rs2DlcFolder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            : [];

    /// <summary>
    /// Files anywhere under the dlc folder whose name ends with a backup marker (.bak, .cor, .dup,
    /// .max, .org). The game ignores them.
    /// </summary>
    public List<string> FindCleanableDlcFiles() =>
        DlcFiles().Where(f => LeftoverFolders.Any(kv => f.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>
    /// Moves the leftover backup files out of the dlc folder into their OBVERA folders. When the
    /// OBVERA folder already holds a file of that name, it is kept and the dlc copy is deleted.
    /// </summary>
    public Task CleanDlcFolder(IProgress<FileOperationProgress>? progress = null) => Task.Run(() =>
    {
        var files = FindCleanableDlcFiles();
        var report = new FileOperationProgress { Total = files.Count };
        foreach (var file in files)
        {
            report.CurrentFile = Path.GetFileName(file);
            var folder = LeftoverFolders.First(kv => file.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase)).Value;
            var dest = Path.Combine(folder, Path.GetFileName(file));
            bool ok = File.Exists(dest) ? FileExtensions.DeleteFile(file) : FileExtensions.MoveFile(file, dest, false);
            if (ok)
            {
                report.IncrementProcessed();
            }
            else
            {
                _logger.Log(LogLevel.Warning, $"Couldn't move {file} out of the dlc folder.");
                report.IncrementFailed();
            }

            progress?.Report(report);
        }

        if (files.Count > 0)
            _logger.Log(LogLevel.Information, $"Moved {report.Processed} leftover file(s) out of the dlc folder.");
    });

    /// <summary>Every file under the dlc folder and their total size.</summary>
    public (List<string> Files, long Size) SurveySongLibrary()
    {
        var files = DlcFiles().ToList();
        return (files, files.Sum(f => new FileInfo(f).Length));
    }

    /// <summary>
    /// Copies the files into the target folder, keeping their folders below the dlc folder. A file
    /// already there with the same size is skipped.
    /// </summary>
    public Task<FileOperationProgress> BackupSongLibrary(List<string> files, string target,
        IProgress<FileOperationProgress>? progress) => Task.Run(() =>
    {
        var report = new FileOperationProgress { Total = files.Count };
        foreach (var file in files)
        {
            report.CurrentFile = Path.GetFileName(file);
            var dest = Path.Combine(target, Path.GetRelativePath(_appSettings.Rs2DlcFolder, file));
            try
            {
                if (File.Exists(dest) && new FileInfo(dest).Length == new FileInfo(file).Length)
                {
                    report.IncrementSkipped();
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(file, dest, overwrite: true);
                    report.IncrementProcessed();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Log(LogLevel.Warning, $"Couldn't back up {file}: {ex.Message}");
                report.IncrementFailed();
            }

            progress?.Report(report);
        }

        _logger.Log(LogLevel.Information,
            $"Library backup to {target}: {report.Processed} copied, {report.Skipped} already there, {report.Failed} failed.");
        return report;
    });

    /// <summary>
    /// Moves the songs' files into per-artist folders under the root, renamed to
    /// Artist_Title_vVersion plus the platform suffix (e.g. "_p.psarc"), or with
    /// <paramref name="undo"/> moves them back into the root under their current names and removes
    /// artist folders left empty. A file whose destination already exists is skipped. The songs'
    /// paths are updated to where their files went.
    /// </summary>
    public Task OrganizeArtistFolders(string root, List<Song> songs, bool undo,
        IProgress<FileOperationProgress>? progress) => Task.Run(() =>
    {
        var byFile = songs.Where(s => !string.IsNullOrEmpty(s.FilePath))
            .GroupBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase).ToList();
        var report = new FileOperationProgress { Total = byFile.Count };

        foreach (var group in byFile)
        {
            var source = group.Key;
            var song = group.First();
            report.CurrentFile = Path.GetFileName(source);
            var dest = undo
                ? Path.Combine(root, Path.GetFileName(source))
                : Path.Combine(root, ArtistFolderName(song), OrganizedFileName(song, Path.GetFileName(source)));

            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase)
                || File.Exists(dest))
            {
                report.IncrementSkipped();
            }
            else if (FileExtensions.MoveFile(source, dest, false))
            {
                foreach (var moved in group)
                {
                    moved.FilePath = dest;
                    moved.FileName = Path.GetFileName(dest);
                }

                report.IncrementProcessed();
                if (undo)
                    RemoveEmptyFolder(Path.GetDirectoryName(source)!, root);
            }
            else
            {
                _logger.Log(LogLevel.Warning, $"Couldn't move {source} to {dest}.");
                report.IncrementFailed();
            }

            progress?.Report(report);
        }

        _logger.Log(LogLevel.Information, (undo ? "Moved back to the dlc folder: " : "Organized into artist folders: ") +
            $"{report.Processed} file(s), {report.Skipped} skipped, {report.Failed} failed.");
    });

    private static string ArtistFolderName(Song song)
    {
        var artist = song.ArtistName?.Value?.Trim();
        return string.IsNullOrEmpty(artist) ? "Unknown Artist" : artist.GetValidFileName();
    }

    /// <summary>
    /// "Artist_Title_vVersion" with spaces taken out, plus the old name's platform suffix and
    /// extension, e.g. "The Band", "My Song", 1.5 and "x_p.psarc" give "TheBand_MySong_v1_5_p.psarc".
    /// </summary>
    private static string OrganizedFileName(Song song, string oldName)
    {
        var suffixAt = Math.Max(oldName.LastIndexOf("_p.", StringComparison.OrdinalIgnoreCase),
            oldName.LastIndexOf("_m.", StringComparison.OrdinalIgnoreCase));
        var suffix = suffixAt >= 0 ? oldName[suffixAt..] : Path.GetExtension(oldName);
        var version = (song.Version ?? 1).ToString(CultureInfo.InvariantCulture).Replace('.', '_');
        var name = $"{song.ArtistName?.Value}_{song.Title?.Value}_v{version}".GetValidFileName();
        return string.Concat(name.Where(c => !char.IsWhiteSpace(c))) + suffix;
    }

    /// <summary>Deletes the folder and empty parents up to, not including, the root.</summary>
    private static void RemoveEmptyFolder(string folder, string root)
    {
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var dir = new DirectoryInfo(folder);
        while (dir != null && dir.FullName.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               && FolderExtensions.IsDirectoryEmpty(dir.FullName))
        {
            try { dir.Delete(); } catch (IOException) { return; }
            dir = dir.Parent;
        }
    }

    /// <summary>
    /// Zips a backup folder into archiveName beside the folder, then deletes the folder when
    /// deleteAfter is set. An existing archive of that name is left alone and nothing is done.
    /// </summary>
    public async Task ArchiveFiles(string srcExt, string folder, string archiveName, bool deleteAfter)
    {
        if (!Directory.Exists(folder) || FolderExtensions.IsDirectoryEmpty(folder))
        {
            _logger.Log(LogLevel.Information, $"No {srcExt} backups to archive in {folder}.");
            return;
        }

        var zipPath = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!, archiveName);
        if (File.Exists(zipPath))
        {
            _logger.Log(LogLevel.Warning, $"Not archived: {zipPath} already exists.");
            return;
        }

        try
        {
            await _zipUtilities.ZipFolderAsync(folder, zipPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Log(LogLevel.Error, $"Archiving {srcExt} backups failed: {ex.Message}");
            return;
        }

        _logger.Log(LogLevel.Information, $"Archived {srcExt} backups to {zipPath}");
        if (deleteAfter && !FolderExtensions.DeleteDirectory(folder))
            _logger.Log(LogLevel.Warning, $"Couldn't delete {folder} after archiving it.");
    }

    /// <summary>
    /// Copies each backup in the folder (its name holding srcExt, e.g. "song_p.org.psarc") over the
    /// song file of the same name without the marker in the dlc folder, wherever below it that file
    /// is, or into the dlc folder itself when there is none.
    /// </summary>
    public Task RestoreBackups(string srcExt, string folder, IProgress<FileOperationProgress>? progress) => Task.Run(() =>
    {
        var backups = Directory.Exists(folder) ? Directory.GetFiles(folder, "*" + srcExt + "*") : [];
        var songFiles = DlcFiles().GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var report = new FileOperationProgress { Total = backups.Length };

        foreach (var backup in backups)
        {
            var backupName = Path.GetFileName(backup);
            report.CurrentFile = backupName;
            var at = backupName.LastIndexOf(srcExt, StringComparison.OrdinalIgnoreCase);
            var songName = backupName.Remove(at, srcExt.Length);
            var dest = songFiles.GetValueOrDefault(songName) ?? Path.Combine(_appSettings.Rs2DlcFolder, songName);

            if (FileExtensions.CopyFile(backup, dest, true, false))
            {
                report.IncrementProcessed();
            }
            else
            {
                _logger.Log(LogLevel.Warning, $"Couldn't restore {backupName} to {dest}.");
                report.IncrementFailed();
            }

            progress?.Report(report);
        }

        _logger.Log(LogLevel.Information, $"Restored {report.Processed} {srcExt} backup(s), {report.Failed} failed.");
    });
}
