using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Entities;

namespace OBVERA.Core;

/// <summary>
/// The user's settings, one shared instance, kept as JSON in appSettings.json in the work
/// folder. Every setter raises change notification; loading replaces values (collections
/// included) through the setters, so listeners see what changed.
/// </summary>
public class AppSettings : ObservableObject
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The file the settings were loaded from, and that saves go to.</summary>
    private string _filePath = Constants.AppSettingsPath;

    /// <summary>True once a load from file has run, whatever its outcome.</summary>
    [JsonIgnore]
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// True when the settings file exists but could not be read, so the defaults are in use;
    /// callers then avoid writing over it for their own reasons.
    /// </summary>
    [JsonIgnore]
    public bool LoadFailed { get; private set; }

    /// <summary>Flipped by ToggleReload; watchers reload the song list when it changes.</summary>
    [JsonIgnore]
    public bool Reload { get => field; private set => SetProperty(ref field, value); }

    // ---- Game and tool folders ----

    public string RsInstalledDir
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(Rs2DlcFolder));
                OnPropertyChanged(nameof(Rs2CdlcFolder));
            }
        }
    } = string.Empty;

    /// <summary>The game's dlc folder, or empty while no game folder is set.</summary>
    [JsonIgnore]
    public string Rs2DlcFolder => string.IsNullOrEmpty(RsInstalledDir) ? string.Empty : Path.Combine(RsInstalledDir, "dlc");

    /// <summary>The custom songs folder inside dlc, or empty while no game folder is set.</summary>
    [JsonIgnore]
    public string Rs2CdlcFolder => string.IsNullOrEmpty(RsInstalledDir) ? string.Empty : Path.Combine(Rs2DlcFolder, "cdlc");

    public string? RsProfilePath { get => field; set => SetProperty(ref field, value); }
    public string RsProfileDir { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string DownloadsDir { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string DlMonitorDestinationFolder { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string LibraryBackupFolder { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string OrganizeArtistFoldersRoot { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string DlcBuilderPath { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string EofPath { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string ProjectsFolder { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    /// <summary>Where backups go; empty means the work folder's Backups folder.</summary>
    public string BackupDir
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value ?? string.Empty))
                OnPropertyChanged(nameof(EffectiveBackupDir));
        }
    } = string.Empty;

    [JsonIgnore]
    public string EffectiveBackupDir => string.IsNullOrEmpty(BackupDir) ? Constants.BackupsFolder : BackupDir;

    public string CharterName { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string RenameTemplate { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    // ---- Library ----

    public ObservableCollection<string> MonitoredFolders { get => field; set => SetProperty(ref field, value ?? []); } = [];
    public ObservableCollection<string> AdditionalDlcDirectories { get => field; set => SetProperty(ref field, value ?? []); } = [];

    /// <summary>Mac packages end in _m, PC ones in _p.</summary>
    public bool MacMode
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(EnabledExtension));
                OnPropertyChanged(nameof(DisabledExtension));
            }
        }
    } = OperatingSystem.IsMacOS();

    /// <summary>The ending of a package the game loads.</summary>
    [JsonIgnore]
    public string EnabledExtension => MacMode ? "_m.psarc" : "_p.psarc";

    /// <summary>The ending of a package renamed so the game skips it.</summary>
    [JsonIgnore]
    public string DisabledExtension => MacMode ? "_m.disabled.psarc" : "_p.disabled.psarc";

    public bool IncludeCustomPacks { get => field; set => SetProperty(ref field, value); } = true;
    public bool IncludeArrangementData { get => field; set => SetProperty(ref field, value); } = true;
    public bool IncludeVocals { get => field; set => SetProperty(ref field, value); } = true;
    public bool SortArticlesToEnd { get => field; set => SetProperty(ref field, value); } = true;
    public bool ValidateD3D { get => field; set => SetProperty(ref field, value); } = true;
    public bool FolderMonitoringEnabled { get => field; set => SetProperty(ref field, value); }
    public bool EnableBackups { get => field; set => SetProperty(ref field, value); } = true;
    public bool EnableQuarantine { get => field; set => SetProperty(ref field, value); } = true;
    public bool EnableNotifications { get => field; set => SetProperty(ref field, value); } = true;
    public bool CheckForUpdateOnScan { get => field; set => SetProperty(ref field, value); } = true;
    public int BpmThreshold { get => field; set => SetProperty(ref field, value); }

    /// <summary>Scan threads: -1 automatic, 1 one per processor, 0 one at a time.</summary>
    public int MultiThread { get => field; set => SetProperty(ref field, value); } = -1;

    // ---- Program ----

    public bool EnableAutoUpdate { get => field; set => SetProperty(ref field, value); } = true;
    public bool AutoUpdatePlugins { get => field; set => SetProperty(ref field, value); } = true;
    public bool FirstRun { get => field; set => SetProperty(ref field, value); } = true;
    public int AcceptedAgreementVersion { get => field; set => SetProperty(ref field, value); }
    public bool CleanOnClosing { get => field; set => SetProperty(ref field, value); }
    public bool TrayHintShown { get => field; set => SetProperty(ref field, value); }
    public bool ShowLogWindow { get => field; set => SetProperty(ref field, value); }
    public bool ConsoleDebugEnabled { get => field; set => SetProperty(ref field, value); }

    // ---- Window ----

    public int WindowLeft { get => field; set => SetProperty(ref field, value); }
    public int WindowTop { get => field; set => SetProperty(ref field, value); }
    /// <summary>1000 x 650 is the "never sized" default the main window replaces.</summary>
    public double WindowWidth { get => field; set => SetProperty(ref field, value); } = 1000;
    public double WindowHeight { get => field; set => SetProperty(ref field, value); } = 650;
    public bool FullScreen { get => field; set => SetProperty(ref field, value); }

    // ---- Grids, views and search ----

    public string CurrentDataGrid { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    /// <summary>Column layouts by grid name.</summary>
    public Dictionary<string, ObservableCollection<DataGridColumnConfig>> DataGridColumnConfigs
    { get => field; set => SetProperty(ref field, value ?? []); } = [];

    public string SearchString { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string SortColumn { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public bool SortAscending { get => field; set => SetProperty(ref field, value); } = true;

    /// <summary>The Song Manager's filters, a serialised SongManagerFilterState.</summary>
    public string SongManagerFilter { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    /// <summary>The Song Manager's tag and folder filter choices.</summary>
    public SongManagerFilters SongManagerFilters { get => field; set => SetProperty(ref field, value ?? new SongManagerFilters()); } = new();

    /// <summary>How many library songs have an update on Ignition, as last counted.</summary>
    public int SongsWithUpdateNumber { get => field; set => SetProperty(ref field, value); }

    public List<SavedView> SavedViews { get => field; set => SetProperty(ref field, value ?? []); } = [];

    /// <summary>Small per-page state (tabs, sort keys, dismissals) by key.</summary>
    public Dictionary<string, string> UiState { get => field; set => SetProperty(ref field, value ?? []); } = [];

    // ---- Repairs, plugins, inbox ----

    public RepairOptions RepairOptions { get => field; set => SetProperty(ref field, value ?? new RepairOptions()); } = new();
    public List<RepairPreset> RepairPresets { get => field; set => SetProperty(ref field, value ?? []); } = [];
    public List<PluginState> PluginStates { get => field; set => SetProperty(ref field, value ?? []); } = [];
    public InboxSettings Inbox { get => field; set => SetProperty(ref field, value ?? new InboxSettings()); } = new();

    /// <summary>
    /// Reads the settings file at <paramref name="path"/>, which later saves then write to. A
    /// missing file leaves the defaults (and with <paramref name="createIfMissing"/> writes
    /// them out); a file that can't be read leaves the defaults and sets LoadFailed.
    /// </summary>
    public void LoadFromFile(string path, bool createIfMissing)
    {
        _filePath = path;
        LoadFailed = false;
        if (File.Exists(path))
        {
            string json;
            try { json = File.ReadAllText(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { json = string.Empty; }
            LoadFailed = !LoadSettingsFromStream(json);
        }
        else if (createIfMissing)
        {
            SaveSettingsToFile();
        }
        IsLoaded = true;
    }

    /// <summary>
    /// Applies settings JSON (the text of a settings file) onto this instance. Returns false,
    /// changing nothing, when the text isn't a settings object.
    /// </summary>
    public bool LoadSettingsFromStream(string json)
    {
        AppSettings? loaded;
        try { loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions); }
        catch (JsonException) { return false; }
        catch (NotSupportedException) { return false; }
        if (loaded is null) return false;

        // Values the file lacks keep the defaults the new instance was built with.
        foreach (PropertyInfo property in StoredProperties)
            property.SetValue(this, property.GetValue(loaded));
        return true;
    }

    /// <summary>
    /// Writes the settings file through a temp file. <paramref name="dataGridName"/>, when
    /// given, is the grid whose layout the save is for and becomes CurrentDataGrid. With
    /// <paramref name="backup"/> the file being replaced is kept as a .bak copy beside it.
    /// Returns false when the file could not be written.
    /// </summary>
    public bool SaveSettingsToFile(string dataGridName = "", bool backup = true)
    {
        if (!string.IsNullOrEmpty(dataGridName))
            CurrentDataGrid = dataGridName;

        string tempPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            string? folder = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(tempPath, JsonSerializer.Serialize(this, JsonOptions));
            if (backup && File.Exists(_filePath))
                File.Copy(_filePath, _filePath + ".bak", overwrite: true);
            File.Move(tempPath, _filePath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Puts the everyday switches back: song packs, sorting, updates, the D3D check, scan
    /// threads, quarantine, notifications, the window size and the first-run flag. Folders, tool
    /// paths, the charter name, repair options, layouts and per-page state are kept.
    /// </summary>
    public void RestoreDefaults()
    {
        var defaults = new AppSettings();
        IncludeCustomPacks = defaults.IncludeCustomPacks;
        SortArticlesToEnd = defaults.SortArticlesToEnd;
        EnableAutoUpdate = defaults.EnableAutoUpdate;
        AutoUpdatePlugins = defaults.AutoUpdatePlugins;
        CheckForUpdateOnScan = defaults.CheckForUpdateOnScan;
        ValidateD3D = defaults.ValidateD3D;
        MultiThread = defaults.MultiThread;
        EnableQuarantine = defaults.EnableQuarantine;
        EnableNotifications = defaults.EnableNotifications;
        WindowLeft = defaults.WindowLeft;
        WindowTop = defaults.WindowTop;
        WindowWidth = defaults.WindowWidth;
        WindowHeight = defaults.WindowHeight;
        FullScreen = defaults.FullScreen;
        FirstRun = defaults.FirstRun;
    }

    /// <summary>Asks whoever watches Reload to reload the song list.</summary>
    public void ToggleReload() => Reload = !Reload;

    /// <summary>The properties a settings file holds: public, writable and not JsonIgnore.</summary>
    private static readonly PropertyInfo[] StoredProperties = typeof(AppSettings)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.SetMethod is { IsPublic: true } && !p.IsDefined(typeof(JsonIgnoreAttribute)))
        .ToArray();
}
