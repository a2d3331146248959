/*
 * Rewrites the dynamic visual density in each manifest of selected CDLC packages for a chosen
 * scroll speed, and keeps a JSON record of the values it replaced so RestoreAsync can write them
 * back. BackupAndApplyAsync loads any existing record, edits each package through a
 * PsarcEditSession, and saves the record every 25 songs and again at the end through a temp-file
 * rename. Originals for a package are captured on its first apply, or again when its size and
 * write time no longer match the stamp taken after its last edit.
 */
using System.Text.Json;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.PsarcTools;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using Rocksmith2014.SNG;

namespace OBVERA.LocalTools;

/// <summary>
/// Applies a scroll speed (dynamic visual density) to CDLC, backing up the
/// original values so they can be restored later.
/// </summary>
public class ScrollSpeedBackupService
{
    /// <summary>
    /// A single default options instance serves every serialize and deserialize call, so the backup
    /// is written and read with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions();

    private readonly ILoggingService _logger;
    private readonly PsarcExplorer _psarcExplorer;
    /// <summary>
    /// Songs between intermediate saves of the backup during an apply run; failed songs count too.
    /// </summary>
    private const int FlushEvery = 25;

    public ScrollSpeedBackupService(ILoggingService logger, PsarcExplorer psarcExplorer)
    {
        _logger = logger;
        _psarcExplorer = psarcExplorer;
    }

    public bool BackupExists => File.Exists(Constants.ScrollSpeedBackupPath);

    /// <summary>
    /// The scroll speed the last backup was applied with, or null when no
    /// readable backup exists.
    /// </summary>
    public decimal? LastAppliedSpeed
    {
        get
        {
            if (!BackupExists)
                return null;

            // A missing, unreadable or malformed backup, or one holding JSON null, gives null
            // rather than an exception.
            try
            {
                var json = File.ReadAllText(Constants.ScrollSpeedBackupPath);
                return JsonSerializer.Deserialize<ScrollSpeedBackup>(json, JsonOptions)?.AppliedSpeed;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Songs are edited one package at a time, and a song that throws is logged and counted as
    /// failed without stopping the run. Entries and Stamps from the earlier backup are carried
    /// over, so songs not passed in keep their recorded originals, while AppliedSpeed and AppliedAt
    /// describe only this run.
    /// </summary>
    public async Task BackupAndApplyAsync(IEnumerable<Song> songs, decimal speed, IProgress<FileOperationProgress>? progress)
    {
        // Only existing CDLC files can be modified.
        var targets = songs.Where(s => !s.IsOfficialDlc && File.Exists(s.FilePath)).ToList();

        var existingBackup = LoadBackup();
        var backup = new ScrollSpeedBackup
        {
            AppliedSpeed = speed,
            AppliedAt = DateTime.UtcNow,
            Entries = existingBackup?.Entries ?? new Dictionary<string, Dictionary<string, float[]>>(),
            Stamps = existingBackup?.Stamps ?? new Dictionary<string, ScrollSpeedFileStamp>()
        };

        var progressReport = new FileOperationProgress { Total = targets.Count };
        int sinceFlush = 0;

        foreach (var song in targets)
        {
            progressReport.CurrentFile = Path.GetFileName(song.FilePath);

            try
            {
                // This must be decided before the edit, because committing changes the package's
                // size and write time. Example: a first apply at 1.2 finds no entry, captures the
                // originals and stamps the edited file. A second apply at 1.5 finds the stamp
                // still matching, so the 1.2 values snapshotted in this pass are dropped and the
                // true originals stay.
                bool hasOriginals = HasUsableOriginals(backup, song.FilePath);

                var platform = PlatformModule.fromPackageFileName(song.FilePath);
                // The per-manifest tasks below fill this concurrently.
                var songBackupEntries = new System.Collections.Concurrent.ConcurrentDictionary<string, float[]>();

                await using (var session = PsarcEditSession.Begin(song.FilePath))
                {
                    var psarc = session.Psarc;
                    var editOptions = new EditOptions(EditMode.InMemory, true);

                    var jsonFiles = EnumerationUtil.FilterFilesWithExtension(psarc.Manifest, "json").ToList();
                    // Manifests are paired with SNG files by name without extension, and a
                    // manifest with no same-named SNG is neither changed nor recorded. Two SNG
                    // entries with the same base name make ToDictionary throw, which fails this
                    // song.
                    var sngLookup = EnumerationUtil.FilterFilesWithExtension(psarc.Manifest, "sng")
                        .ToDictionary(f => Path.GetFileNameWithoutExtension(f), f => f);

                    var modifiedEntries = new System.Collections.Concurrent.ConcurrentBag<NamedEntry>();

                    await Parallel.ForEachAsync(jsonFiles, async (jsonFile, _) =>
                    {
                        var jsonFileName = Path.GetFileNameWithoutExtension(jsonFile);
                        if (!sngLookup.TryGetValue(jsonFileName, out var sngFile))
                            return;

                        var manifest = await _psarcExplorer.LoadManifestAsync(psarc, jsonFile);
                        SNG sng = await _psarcExplorer.LoadSngAsync(psarc, sngFile, platform);

                        // Snapshot the original (may be empty) so restore can return to it.
                        songBackupEntries[jsonFile] = manifest.DynamicVisualDensity ?? Array.Empty<float>();

                        // The new density is built from the SNG's level count and the requested
                        // speed, so the SNG is loaded only for Levels.
                        manifest.DynamicVisualDensity = RepairTools.CreateDynamicVisualDensity(sng.Levels.Length, speed);

                        modifiedEntries.Add(new NamedEntry(
                            jsonFile,
                            PsarcEditor.MakeManifestData(ManifestModule.create(manifest))));
                    });

                    // All rewritten manifests go in one call. An exception before Commit also
                    // skips the backup entry, the stamp and the processed count below.
                    await PsarcEditor.AddOrReplaceFiles(psarc, editOptions, modifiedEntries);
                    session.Commit();
                }

                // When usable originals already exist, this snapshot holds densities from an
                // earlier apply and is discarded.
                if (!hasOriginals)
                    backup.Entries[song.FilePath] = new Dictionary<string, float[]>(songBackupEntries);

                // The stamp describes the file after the edit, which is what the next apply
                // compares against.
                RecordStamp(backup, song.FilePath);
                progressReport.IncrementProcessed(1);
            }
            catch (Exception ex)
            {
                _logger.Log(Microsoft.Extensions.Logging.LogLevel.Error, $"Scroll speed apply failed for {Path.GetFileName(song.FilePath)}: {ex.Message}");
                progressReport.IncrementFailed();
            }

            progress?.Report(progressReport);

            // Flush the backup periodically so a crash can't lose the record of
            // songs already modified on disk.
            if (++sinceFlush >= FlushEvery)
            {
                sinceFlush = 0;
                SaveBackup(backup);
            }
        }

        // This save covers songs after the last flush and also runs when targets is empty.
        SaveBackup(backup);
        _logger.Log($"Applied scroll speed {speed} to {progressReport.Processed} songs.");
    }

    /// <summary>
    /// Each recorded density array is written back into its manifest entry, and the method returns
    /// how many packages failed. Files that no longer exist are dropped before Total is set. Stamps
    /// are not consulted, and the backup file is left in place.
    /// </summary>
    public async Task<int> RestoreAsync(IProgress<FileOperationProgress>? progress)
    {
        var backup = LoadBackup();
        if (backup is null)
        {
            _logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning, "No scroll speed backup found to restore.");
            return 0;
        }

        var entries = backup.Entries.Where(e => File.Exists(e.Key)).ToList();
        var progressReport = new FileOperationProgress { Total = entries.Count };

        foreach (var (filePath, originalDvds) in entries)
        {
            progressReport.CurrentFile = Path.GetFileName(filePath);

            try
            {
                await using var session = PsarcEditSession.Begin(filePath);
                var psarc = session.Psarc;
                var editOptions = new EditOptions(EditMode.InMemory, true);

                var modifiedEntries = new System.Collections.Concurrent.ConcurrentBag<NamedEntry>();

                await Parallel.ForEachAsync(originalDvds, async (kvp, _) =>
                {
                    // A manifest that had no density was recorded as an empty array, so it is
                    // restored as an empty array rather than null.
                    var (jsonFile, originalDvd) = (kvp.Key, kvp.Value);

                    var manifest = await _psarcExplorer.LoadManifestAsync(psarc, jsonFile);
                    manifest.DynamicVisualDensity = originalDvd;

                    modifiedEntries.Add(new NamedEntry(
                        jsonFile,
                        PsarcEditor.MakeManifestData(ManifestModule.create(manifest))));
                });

                await PsarcEditor.AddOrReplaceFiles(psarc, editOptions, modifiedEntries);
                session.Commit();
                progressReport.IncrementProcessed(1);
            }
            catch (Exception ex)
            {
                _logger.Log(Microsoft.Extensions.Logging.LogLevel.Error, $"Scroll speed restore failed for {Path.GetFileName(filePath)}: {ex.Message}");
                progressReport.IncrementFailed();
            }

            progress?.Report(progressReport);
        }

        _logger.Log($"Restored original scroll speeds for {progressReport.Processed} songs.");
        // Callers get 0 both for a run with no failures and when no backup exists.
        return progressReport.Failed;
    }

    public void DeleteBackup()
    {
        if (File.Exists(Constants.ScrollSpeedBackupPath))
            File.Delete(Constants.ScrollSpeedBackupPath);
    }

    private void SaveBackup(ScrollSpeedBackup backup)
    {
        Directory.CreateDirectory(Constants.WorkFolder);

        // Snapshot to a temp file and rename atomically so a crash mid-write can't
        // leave a truncated backup that then fails to load.
        var json = JsonSerializer.Serialize(backup, JsonOptions);
        var path = Constants.ScrollSpeedBackupPath;
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>True when this backup's originals were captured from the file's
    /// current content and can be trusted; false when none were captured or
    /// the file changed since, so the next apply re-captures instead
    /// of feeding the already-overwritten values back to restore.</summary>
    private static bool HasUsableOriginals(ScrollSpeedBackup backup, string filePath)
    {
        // Null or empty maps count as missing, so the next apply captures fresh originals.
        if (!backup.Entries.TryGetValue(filePath, out var originals) || originals is null || originals.Count == 0)
            return false;

        if (!backup.Stamps.TryGetValue(filePath, out var stamp) || stamp is null)
            return true; // pre-stamp backup: trust length/mtime-less entries

        // Size and write ticks must both be equal; a different size or write time forces a
        // re-capture.
        return stamp.Matches(filePath);
    }

    private static void RecordStamp(ScrollSpeedBackup backup, string filePath)
    {
        var stamp = ScrollSpeedFileStamp.Capture(filePath);
        // When no stamp can be taken, the old one is removed rather than left stale, so
        // HasUsableOriginals then trusts the entry as pre-stamp.
        if (stamp is not null)
            backup.Stamps[filePath] = stamp;
        else
            backup.Stamps.Remove(filePath);
    }

    /// <summary>
    /// Any read or parse error yields null, so apply starts from empty maps and restore reports
    /// that no backup was found.
    /// </summary>
    private static ScrollSpeedBackup? LoadBackup()
    {
        if (!File.Exists(Constants.ScrollSpeedBackupPath))
            return null;

        try
        {
            var json = File.ReadAllText(Constants.ScrollSpeedBackupPath);
            return JsonSerializer.Deserialize<ScrollSpeedBackup>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }
}

internal class ScrollSpeedBackup
{
    public decimal AppliedSpeed { get; set; }
    public DateTime AppliedAt { get; set; }

    /// <summary>
    /// Per-file snapshot of the original manifest data: manifest entry name
    /// (matching the modified manifest entries) to its original
    /// DynamicVisualDensity value.
    /// </summary>
    public Dictionary<string, Dictionary<string, float[]>> Entries { get; set; } = new();

    /// <summary>
    /// Per-file stamp (size + mtime) of the content the originals were captured
    /// from. Missing entries mean the originals predate stamping and are trusted.
    /// </summary>
    public Dictionary<string, ScrollSpeedFileStamp> Stamps { get; set; } = new();
}

internal class ScrollSpeedFileStamp
{
    public long Length { get; set; }
    /// <summary>
    /// The write time is kept as UTC ticks so the comparison is exact and independent of time zone.
    /// </summary>
    public long LastWriteUtcTicks { get; set; }

    public static ScrollSpeedFileStamp? Capture(string filePath)
    {
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists)
                return null;
            return new ScrollSpeedFileStamp
            {
                Length = info.Length,
                LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
            };
        }
        catch
        {
            return null;
        }
    }

    public bool Matches(string filePath)
    {
        var now = Capture(filePath);
        return now is not null && now.Length == Length && now.LastWriteUtcTicks == LastWriteUtcTicks;
    }
}
