using Microsoft.Extensions.Logging;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.FileOperations;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;

namespace OBVERA.LocalTools.PsarcTools;

/// <summary>Sets songs' app id to the one every player owns, the same step a repair runs.</summary>
public class AppIdFixService
{
    private const string CherubRockAppId = "248750";

    private readonly ILoggingService _logger;

    /// <summary>Configurable backup step; default creates <c>.org</c> via <see cref="FileArchivingService"/>.</summary>
    internal Func<string, bool> CreateBackup { get; set; }

    public AppIdFixService(ILoggingService logger, FileArchivingService fileArchivingService)
    {
        _logger = logger;
        CreateBackup = srcFilePath => fileArchivingService.CreateBackupOfType(
            srcFilePath, Constants.RemasteredOrgFolder, ".org");
    }

    /// <summary>
    /// Rewrites appid.appid in each song's package, after an .org backup. Official songs, missing
    /// files and packages already on the right id are skipped.
    /// </summary>
    public async Task<List<AppIdFixResult>> FixAppIdForSongsAsync(List<Song> songs, IProgress<FileOperationProgress> progress)
    {
        var results = new List<AppIdFixResult>();
        var progressData = new FileOperationProgress { Total = songs.Count };

        foreach (var song in songs)
        {
            var result = new AppIdFixResult { Song = song };
            try
            {
                if (song.IsOfficialDlc || !File.Exists(song.FilePath))
                {
                    result.Skipped = true;
                }
                else
                {
                    await using var session = PsarcEditSession.Begin(song.FilePath);
                    var entry = session.Psarc.Manifest.FirstOrDefault(
                        f => f.EndsWith("appid.appid", StringComparison.OrdinalIgnoreCase));
                    var current = entry is null ? null : await PsarcFileTools.TryGetFileContentsAsync(entry, session.Psarc);

                    if (current?.Trim() == CherubRockAppId)
                    {
                        result.Skipped = true;
                    }
                    else if (!CreateBackup(song.FilePath))
                    {
                        result.Failed = true;
                        _logger.Log(LogLevel.Error, $"AppID fix skipped for {song.Title}: could not create .org backup");
                    }
                    else
                    {
                        // A package without the entry gets one.
                        var fixedEntry = RepairTools.ApplyDefaultAppId()(new NamedEntry(entry ?? "appid.appid", Stream.Null));
                        await session.Psarc.AddOrReplaceFile(new EditOptions(EditMode.InMemory, true), fixedEntry);
                        session.Commit();
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Failed = true;
                SongToolFailure.Log(_logger, "AppID fix", song.Title.Value, song.FilePath, ex);
            }

            results.Add(result);
            progressData.IncrementProcessed(1);
            if (result.Skipped) progressData.IncrementSkipped();
            if (result.Failed) progressData.IncrementFailed();
            progress?.Report(progressData);
        }

        return results;
    }
}

/// <summary>Result of fixing one song's app id.</summary>
public class AppIdFixResult
{
    public Song Song { get; set; } = null!;
    public bool Success { get; set; }
    public bool Failed { get; set; }
    public bool Skipped { get; set; }
}
