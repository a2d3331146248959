using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Storage;

/// <summary>
/// Collects the files users are asked to attach to a bug report into a single zip:
/// the session and crash logs, the app's settings files, and a readme with the
/// build and environment details those files don't already show.
/// </summary>
/// <remarks>
/// ignition_token.dat is deliberately left out — it holds Ignition login
/// credentials.
/// </remarks>
public class DiagnosticBundleService
{
    /// <summary>
    /// Files that must never land in a bundle a user is then going to upload.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "ignition_token.dat",
        "ignition_token.dat.tmp",
    };

    private readonly AppSettings _appSettings;
    private readonly SharedData _sharedData;
    private readonly ILoggingService _logger;

    public DiagnosticBundleService(AppSettings appSettings, SharedData sharedData,
        ILoggingService logger)
    {
        _appSettings = appSettings;
        _sharedData = sharedData;
        _logger = logger;
    }

    /// <summary>
    /// Writes the bundle and returns its path. Offloaded because it reads and
    /// compresses the logs.
    /// </summary>
    public Task<string> CreateBundleAsync(string? outputDirectory = null)
    {
        // Runs on the thread pool so reading and compressing the logs does not block the caller.
        return Task.Run(() => CreateBundle(outputDirectory));
    }

    private string CreateBundle(string? outputDirectory)
    {
        // If there is no desktop path or the chosen folder is missing, the bundle goes to the work
        // folder instead.
        var outputDir = outputDirectory
            ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
        {
            outputDir = Constants.WorkFolder;
        }

        // The name is stamped to the second, so two bundles made within the same second share a
        // path and the second fails to create.
        var zipPath = Path.Combine(outputDir,
            $"OBVERA2-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        // The archive must be disposed before the path is returned, or the central directory is
        // never written.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            AddText(zip, "bundle-info.txt", BuildInfoText());

            // Only top-level .log files are picked up; subfolders are not searched.
            foreach (var logFile in Directory.GetFiles(Constants.WorkFolder, "*.log"))
            {
                AddFile(zip, logFile, Path.GetFileName(logFile));
            }

            AddFile(zip, Constants.AppSettingsPath, "appSettings.json");
            AddFile(zip, Constants.SongsInfoPath, "songsInfo.json");
            AddFile(zip, Constants.RepairsErrorLogPath, "remastered_error.log");
        }

        _logger.Log(LogLevel.Information, $"Diagnostics bundle written: {zipPath}");
        return zipPath;
    }

    private string BuildInfoText()
    {
        var songs = _sharedData.ReadCollection(static c => c.Count);

        string[] lines =
        [
            "OBVERA2 diagnostics bundle",
            $"Created:        {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"App version:    {AppVersionText.Display}",
            $"Build:          {Constants.CustomVersion()}",
            $"OS:             {DescribeOs()}",
            $".NET runtime:   {Environment.Version}",
            $"Process:        {Environment.ProcessPath}",
            $"Work folder:    {Constants.WorkFolder}",
            $"RS install dir: {_appSettings.RsInstalledDir}",
            $"Songs loaded:   {songs}",
            $"Mac mode:       {_appSettings.MacMode}",
            string.Empty,
            "Excluded on purpose: ignition_token.dat (credentials), Backups, ProfileBackups,",
            "AudioCache and other user-data folders."
        ];
        return string.Join(Environment.NewLine, lines);
    }

    private static string DescribeOs()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return RuntimeInformation.OSDescription;
        }

        var version = Environment.OSVersion.Version;
        // Windows 11 also reports major version 10; build 22000 and above is used to tell it
        // apart.
        if (version.Major != 10)
        {
            return RuntimeInformation.OSDescription;
        }

        var name = version.Build >= 22000 ? "Windows 11" : "Windows 10";
        return $"{name} (build {version.Build})";
    }

    private void AddFile(ZipArchive zip, string sourcePath, string entryName)
    {
        try
        {
            // The exclusion check is by file name only, so an excluded file found under any folder
            // is left out.
            if (!File.Exists(sourcePath) || Excluded.Contains(Path.GetFileName(sourcePath)))
            {
                return;
            }

            // Logs and settings are written while we read them: open without locking out
            // the writer, so one busy file doesn't abort the bundle.
            using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            using var target = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
            source.CopyTo(target);
        }
        catch (Exception ex)
        {
            // A bundle that reports what it couldn't grab beats one that dies half way.
            try
            {
                // The nested try keeps one failed note from aborting the rest of the bundle.
                AddText(zip, entryName + ".unreadable.txt",
                    $"Could not include {sourcePath}: {ex.Message}");
            }
            catch
            {
            }
        }
    }

    private static void AddText(ZipArchive zip, string entryName, string content)
    {
        using var writer = new StreamWriter(
            zip.CreateEntry(entryName, CompressionLevel.Optimal).Open());
        writer.Write(content);
    }
}
