using Microsoft.Extensions.Logging;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;

namespace OBVERA.LocalTools.PsarcTools;

/// <summary>Copies songs' packages into the backups folder before a tool rewrites them.</summary>
public static class PsarcBackupService
{
    /// <summary>
    /// Copies each song's package to <see cref="Constants.BackupsFolder"/> as "name.bak.psarc",
    /// replacing an older copy. Returns the songs that are covered: all of them when backups are
    /// switched off, otherwise those whose copy was made.
    /// </summary>
    public static List<Song> BackupSongs(List<Song> songs, bool enableBackups, ILoggingService logger)
    {
        if (!enableBackups)
            return songs;

        var backedUp = new List<Song>();
        foreach (var song in songs)
        {
            var target = Path.Combine(Constants.BackupsFolder,
                Path.GetFileNameWithoutExtension(song.FilePath) + ".bak" + Path.GetExtension(song.FilePath));
            try
            {
                Directory.CreateDirectory(Constants.BackupsFolder);
                File.Copy(song.FilePath, target, overwrite: true);
                backedUp.Add(song);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.Log(LogLevel.Warning, $"Backup of {Path.GetFileName(song.FilePath)} failed ({ex.GetType().Name}, 0x{ex.HResult:X8})");
            }
        }

        return backedUp;
    }
}
