using System.Reflection;

namespace OBVERA.Core;

/// <summary>
/// Paths of the files and folders the program keeps in its work folder, plus a few fixed helpers.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Set this environment variable to a folder before the program (or a test) first touches
    /// Constants to keep every file in that folder instead of the user's own work folder. It is
    /// read once, when the class is first used.
    /// </summary>
    public const string WorkFolderVariable = "OBVERA_WORK_FOLDER";

    /// <summary>
    /// Everything the program writes lives under here: the local application-data folder
    /// (~/.local/share on Linux, %LOCALAPPDATA% on Windows) plus "OBVERA2".
    /// </summary>
    public static readonly string WorkFolder =
        Environment.GetEnvironmentVariable(WorkFolderVariable) is { Length: > 0 } overridden
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBVERA2");

    /// <summary>
    /// Where the first OBVERA kept its data (appSettings.xml, songsInfo.xml); only the
    /// migration reads it.
    /// </summary>
    public static readonly string LegacyWorkFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OBVERA");

    public static readonly string SongsInfoPath = Path.Combine(WorkFolder, "songsInfo.json");
    public static readonly string AppSettingsPath = Path.Combine(WorkFolder, "appSettings.json");
    public static readonly string LogFilePath = Path.Combine(WorkFolder, "obvera.log");
    public static readonly string RepairsErrorLogPath = Path.Combine(WorkFolder, "remastered_error.log");
    public static readonly string ScrollSpeedBackupPath = Path.Combine(WorkFolder, "scrollSpeedBackup.json");
    public static readonly string ProfileDataPath = Path.Combine(WorkFolder, "profileData.json");
    public static readonly string IgnitionLibraryStatePath = Path.Combine(WorkFolder, "ignitionLibrary.json");
    public static readonly string IgnitionCatalogPath = Path.Combine(WorkFolder, "ignitionCatalog.json");

    public static readonly string PluginsFolder = Path.Combine(WorkFolder, "Plugins");
    /// <summary>File name of the manifest each plugin folder holds beside its dlls.</summary>
    public const string PluginManifestFile = "manifest.json";

    public static readonly string GridSettingsFolder = Path.Combine(WorkFolder, "DgvSettings");
    public static readonly string BackupsFolder = Path.Combine(WorkFolder, "Backups");
    public static readonly string SongPacksFolder = Path.Combine(WorkFolder, "SongPacks");
    public static readonly string DuplicatesFolder = Path.Combine(WorkFolder, "Duplicates");
    public static readonly string AudioCacheFolder = Path.Combine(WorkFolder, "AudioCache");
    public static readonly string CachePcPath = Path.Combine(WorkFolder, "cache_pc");
    public static readonly string TaggerTemplatesFolder = Path.Combine(WorkFolder, "Themes");
    public static readonly string TaggerWorkingFolder = Path.Combine(WorkFolder, "Tagger");
    public static readonly string ProfileBackupsFolder = Path.Combine(WorkFolder, "ProfileBackups");
    public static readonly string RemasteredOrgFolder = Path.Combine(WorkFolder, "Remastered", "org");
    public static readonly string RemasteredMaxFolder = Path.Combine(WorkFolder, "Remastered", "max");

    /// <summary>
    /// Backup marker extension to the folder those backups are kept in.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ExtensionToFolder = new Dictionary<string, string>
    {
        [".bak"] = BackupsFolder,
        [".cor"] = Path.Combine(WorkFolder, "Remastered", "cor"),
        [".max"] = RemasteredMaxFolder,
        [".org"] = RemasteredOrgFolder,
    };

    /// <summary>
    /// The running program's version as major.minor.build, or empty when it has none.
    /// </summary>
    public static string CustomVersion() =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? string.Empty;

    /// <summary>
    /// A custom song pack: a package whose file name says "songpack".
    /// </summary>
    public static bool IsSongPackPath(string path) =>
        !string.IsNullOrEmpty(path) && Path.GetFileName(path).Contains("songpack", StringComparison.OrdinalIgnoreCase);
}
