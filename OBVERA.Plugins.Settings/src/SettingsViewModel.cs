/*
 * Drives the settings page by binding its properties and commands to one shared AppSettings
 * object. Each AppSettings change whose name is not in NotSavedFromHere goes through RequestSave
 * to a debounced SettingsAutoSaver, which writes the file through SaveNow. Toggles with side
 * effects (custom packs, article sorting, D3D validation, folder monitoring) are kept in local
 * observable fields, and their change handlers push into AppSettings; guard flags stop those
 * handlers from acting when restore, reset or import resyncs the fields. A restore deserializes
 * into the running object and then refills the collection instances that bindings already hold.
 * Other members track login state, build and upload diagnostics bundles, import older data, and
 * measure storage folders once per session, cancelling a measurement when the tab is left.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Utils;
using OBVERA.Core.Messages;
using OBVERA.Core.Policy;
using OBVERA.LocalTools;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.Migration;
using OBVERA.LocalTools.Storage;
using OBVERA.UserInterface;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OBVERA.Plugins.Settings;

internal partial class SettingsViewModel : ViewModelBase, ILeavable, IActivatable, IDisposable
{
    // Settings whose changes don't trigger a save from here. Everything else does.
    private static readonly HashSet<string> NotSavedFromHere = new HashSet<string>(StringComparer.Ordinal)
    {
        "SearchString",
        "SongManagerFilter",
        "ArrangementAnalyzerFilter",
        "SortColumn",
        "SortAscending",
        "WindowWidth",
        "WindowHeight",
        "WindowTop",
        "WindowLeft",
        "FullScreen",
        "ShowLogWindow"
    };
    // Shared by the EOF and DLC Builder browse buttons.
    private static readonly FilePickerFileType ProgramFiles =
        new FilePickerFileType("Programs") { Patterns = new[] { "*.exe" } };

    /// <summary>
    /// Set only by the full constructor, which also subscribes to its events; the parameterless
    /// constructor leaves it null, and the members that dereference it with ! rely on the full one.
    /// </summary>
    [ObservableProperty]
    private AppSettings? _appSettings;

    /// <summary>
    /// Mirror of AppSettings.IncludeCustomPacks for the toggle; OnIncludeCustomPacksChanged writes
    /// it back and ResyncMirrors reloads it from settings.
    /// </summary>
    [ObservableProperty]
    private bool _includeCustomPacks;

    /// <summary>
    /// Mirror of AppSettings.ValidateD3D; switching it on runs the validator and may prompt for a
    /// backup or install.
    /// </summary>
    [ObservableProperty]
    private bool _isValidateD3DEnabled;

    /// <summary>
    /// Mirror of AppSettings.SortArticlesToEnd; its handler also sets the static
    /// NameSortPair.UseSortValue and reloads lists.
    /// </summary>
    [ObservableProperty]
    private bool _sortArticlesToEnd;

    /// <summary>
    /// Worked out from whether a token is stored, not from the user service, and re-read in
    /// OnIgnitionUserChanged, LoginToIgnition, LogoutFromIgnition and ActivateAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountName), nameof(AccountStatus), nameof(AccountInitials))]
    private bool _isIgnitionLoggedIn;

    // Left-hand navigation.
    public ObservableCollection<SettingsNavItem> NavItems { get; } = new ObservableCollection<SettingsNavItem>();

    /// <summary>
    /// One navigation item is added per section after a "Plugins" entry, with an id made from
    /// SettingsSections.PluginPrefix and the section's PluginLabel.
    /// </summary>
    public IReadOnlyList<PluginSettingsSection> PluginSections { get; } = Array.Empty<PluginSettingsSection>();

    /// <summary>
    /// The live collections and objects that bindings hold on to. They are captured before a
    /// restore and refilled afterwards, because deserializing would otherwise swap them out for
    /// new instances that nothing is bound to.
    /// </summary>
    internal sealed class LiveInstances
    {
        /// <summary>
        /// References captured before the load; RestoreInto copies the loaded contents into these
        /// same instances so existing bindings keep working.
        /// </summary>
        private ObservableCollection<string>? _monitoredFolders;
        private ObservableCollection<string>? _additionalDlcDirectories;
        private RepairOptions? _repairOptions;
        /// <summary>
        /// One column collection per key; RestoreInto merges the loaded keys into this dictionary
        /// instead of replacing it.
        /// </summary>
        private Dictionary<string, ObservableCollection<OBVERA.Core.DataGrid.DataGridColumnConfig>>? _columnConfigs;

        /// <summary>
        /// Only stores the references and copies no data, so it has to run before
        /// LoadSettingsFromStream replaces the properties on s.
        /// </summary>
        public static LiveInstances Capture(AppSettings s)
        {
            return new LiveInstances
            {
                _monitoredFolders = s.MonitoredFolders,
                _additionalDlcDirectories = s.AdditionalDlcDirectories,
                _repairOptions = s.RepairOptions,
                _columnConfigs = s.DataGridColumnConfigs
            };
        }

        /// <summary>
        /// Assumes Capture was called on the same object before the load, so every captured field
        /// is non-null. Each property the load left as the captured instance is skipped; otherwise
        /// the loaded data is moved into the captured instance, which is then put back on s.
        /// </summary>
        public void RestoreInto(AppSettings s)
        {
            // CopyInto returns the live collection after refilling it, so the assignment puts the
            // old instance back in place of the loaded one.
            s.MonitoredFolders = CopyInto(_monitoredFolders!, s.MonitoredFolders);
            s.AdditionalDlcDirectories = CopyInto(_additionalDlcDirectories!, s.AdditionalDlcDirectories);
            if (!ReferenceEquals(_repairOptions, s.RepairOptions))
            {
                // Copies the value of each public property that can be both read and written from
                // the loaded RepairOptions into the captured one; read-only properties keep their
                // captured values.
                foreach (var p in typeof(RepairOptions).GetProperties())
                    if (p is { CanRead: true, CanWrite: true }) p.SetValue(_repairOptions, p.GetValue(s.RepairOptions));
                // The captured object, now holding the loaded values, goes back onto the settings.
                s.RepairOptions = _repairOptions!;
            }
            if (!ReferenceEquals(_columnConfigs, s.DataGridColumnConfigs))
            {
                // Merge rules: keys missing from the loaded dictionary are removed, keys in both
                // keep their live collection refilled, and new keys take the loaded collection.
                // Example: live {A, B} and loaded {B, C} give {B (live, refilled), C (loaded)}.
                var loaded = s.DataGridColumnConfigs;
                // ToList takes the keys to remove before the loop, because removing entries from a
                // dictionary while its key collection is being enumerated throws.
                foreach (var names in _columnConfigs!.Keys.Except(loaded.Keys).ToList()) _columnConfigs.Remove(names);
                // Deconstructs each KeyValuePair into the key and its loaded column collection.
                foreach (var (names, cols) in loaded)
                    _columnConfigs[names] = _columnConfigs.TryGetValue(names, out var live) ? CopyInto(live, cols) : cols;
                s.DataGridColumnConfigs = _columnConfigs;
            }
        }

        /// <summary>
        /// Replaces the items of live with those of loaded and keeps the live instance, so anything
        /// bound to it sees a reset followed by adds rather than a new object.
        /// </summary>
        private static ObservableCollection<T> CopyInto<T>(ObservableCollection<T> live, ObservableCollection<T> loaded)
        {
            // Clearing a collection that is also the source would empty both and leave nothing to
            // copy.
            if (ReferenceEquals(live, loaded)) return live;
            // Takes the items out before live is cleared, so the adds below read from a fixed
            // list.
            var items = loaded.ToList();
            live.Clear();
            foreach (var x in items) live.Add(x);
            return live;
        }
    }

    /// <summary>
    /// Rebuilt by LoadNotificationRows; each row gets RequestSave so an edit to a row is saved.
    /// </summary>
    public ObservableCollection<NotificationKindRow> NotificationKinds { get; } = new ObservableCollection<NotificationKindRow>();

    /// <summary>
    /// Filled by RebuildStorageGroups with the storage service's locations grouped by category;
    /// PruneEmptyRows later drops rows that measure zero.
    /// </summary>
    public ObservableCollection<StorageGroup> StorageGroups { get; } = new ObservableCollection<StorageGroup>();

    private readonly ILoggingService _logger;
    private readonly D3DValidator _d3dValidator;
    private readonly IDialogService _dialogService;
    private readonly SharedData _sharedData;
    private readonly MigrationService _migrationService;
    /// <summary>
    /// Optional services stay null when not supplied and are used through ?. or after a null check.
    /// </summary>
    private readonly IgnitionAuthService? _ignitionAuth;
    private readonly IgnitionTokenStorage? _ignitionToken;
    private readonly IgnitionUserService? _ignitionUserService;
    private readonly IgnitionApiClient? _ignitionApi;
    private readonly IMessenger _messenger;
    private readonly FolderMonitorService? _folderMonitorService;
    private readonly VelopackUpdateService? _velopack;
    private readonly StorageService? _storageService;
    private readonly DiagnosticBundleService? _diagnosticBundle;

    /// <summary>
    /// Debounces saves. Request restarts the wait, Flush writes at once, and Saved reports whether
    /// SaveNow succeeded.
    /// </summary>
    private readonly SettingsAutoSaver _autoSaver;

    /// <summary>
    /// Used both to name backup folders and in the restore prompt that asks for one of them.
    /// </summary>
    internal const string BackupFolderPrefix = "settings_";
    /// <summary>
    /// Offered as the "Open the upload page" action when a bundle is saved instead of sent.
    /// </summary>
    internal static readonly string DiagnosticsUploadPage = IgnitionSite.At("https://ignition4.calbetor.com/tools/obvera2/diagnostics");
    /// <summary>
    /// Inclusive bounds on the trimmed description length: 10 and 5000 characters are accepted, 9
    /// and 5001 are not.
    /// </summary>
    internal const int DescriptionMin = 10;
    internal const int DescriptionMax = 5000;

    // Set while the mirrored toggles are brought in line with AppSettings, so their handlers don't act.
    private bool _resyncingMirrors;

    /// <summary>
    /// One source per RefreshStorageSizes run; it is replaced at the start of each run and
    /// cancelled when the tab is left or the object is disposed.
    /// </summary>
    private CancellationTokenSource? _storageCts;
    /// <summary>
    /// Set only after a measurement finishes without error, so a cancelled or failed run lets the
    /// next activation measure again.
    /// </summary>
    private bool _storageMeasured;

    /// <summary>
    /// Builds only the navigation and selects General; AppSettings, the services and the autosaver
    /// stay null.
    /// </summary>
    public SettingsViewModel()
    {
        foreach (var item in SettingsSections.BuiltIn()) NavItems.Add(item);
        // SelectSection needs the items already added, or it finds no item with this id and
        // selects nothing.
        SelectSection(SettingsSections.General);
    }

    /// <summary>
    /// Order matters: fields and AppSettings are set first, then the navigation, the event
    /// subscriptions and the initial state, and the autosaver last.
    /// </summary>
    public SettingsViewModel(ILoggingService logger, D3DValidator d3dValidator, AppSettings appSettings, IDialogService dialogService,
        SharedData sharedData, MigrationService migrationService, IMessenger messenger,
        IReadOnlyList<IPlugin>? plugins = null, IReadOnlyList<PluginSettingsSection>? pluginSections = null,
        IgnitionAuthService? ignitionAuth = null, IgnitionTokenStorage? ignitionToken = null,
        IgnitionUserService? ignitionUserService = null, IgnitionApiClient? ignitionApi = null,
        FolderMonitorService? folderMonitorService = null, VelopackUpdateService? velopack = null,
        StorageService? storageService = null, DiagnosticBundleService? diagnosticBundle = null)
    {
        _logger = logger;
        _velopack = velopack;
        _storageService = storageService;
        _diagnosticBundle = diagnosticBundle;
        _d3dValidator = d3dValidator;
        AppSettings = appSettings;
        _dialogService = dialogService;
        _sharedData = sharedData;
        _migrationService = migrationService;
        _messenger = messenger;
        _ignitionAuth = ignitionAuth;
        _ignitionToken = ignitionToken;
        _ignitionUserService = ignitionUserService;
        _ignitionApi = ignitionApi;
        _folderMonitorService = folderMonitorService;

        // The Settings page and the plugin manager are part of the app, not installed plugins.
        InstalledPlugins = (plugins ?? Array.Empty<IPlugin>())
            .Where(p => p is not SettingsPlugin && p is not PluginManagerPlugin)
            .Select(p => new InstalledPluginRow(p.Label, p.Version))
            .ToList();
        // Left as an empty list when none are passed, so the count checks below never see null.
        PluginSections = pluginSections ?? Array.Empty<PluginSettingsSection>();

        // Built-in sections come first, followed by a "Plugins" entry and one entry per plugin
        // section only when there is at least one.
        foreach (var item in SettingsSections.BuiltIn()) NavItems.Add(item);
        if (PluginSections.Count > 0)
        {
            NavItems.Add(new SettingsNavItem("h-plugins", "Plugins", true));
            foreach (var section in PluginSections)
                NavItems.Add(new SettingsNavItem(SettingsSections.PluginPrefix + section.PluginLabel, section.Title, false));
        }
        // Marks General as selected once all items, plugin ones included, are present.
        SelectSection(SettingsSections.General);

        // Writes the backing field, so no change notification is raised while constructing.
        _isIgnitionLoggedIn = ignitionToken?.GetToken() != null;
        // Dispose removes this handler again; without that the longer-lived user service would
        // keep this view model alive.
        if (ignitionUserService != null) ignitionUserService.PropertyChanged += OnIgnitionUserChanged;

        // Dispose detaches these three handlers; OnAppSettingsChanged re-attaches the two
        // collection handlers when those collections are replaced.
        appSettings.PropertyChanged += OnAppSettingsChanged;
        appSettings.MonitoredFolders.CollectionChanged += OnFolderListChanged;
        appSettings.AdditionalDlcDirectories.CollectionChanged += OnFolderListChanged;

        // Sets the initial warning and the monitoring toggle before any view binds.
        RefreshRsDirWarning();
        SyncMonitoring();
        // The mirrors are written through their fields so the On...Changed handlers don't run
        // during construction and don't reload lists or start the D3D validator.
        _sortArticlesToEnd = appSettings.SortArticlesToEnd;
        _includeCustomPacks = appSettings.IncludeCustomPacks;
        _isValidateD3DEnabled = appSettings.ValidateD3D;
        // Builds the notification rows and raises PauseWhileRocksmith.
        LoadNotificationRows();

        // Created after the events are hooked; any change raised before this line reaches
        // RequestSave with a null saver and is not saved.
        _autoSaver = new SettingsAutoSaver(SaveNow);
        // Turns each save result into SaveState, which drives SaveFailed.
        _autoSaver.Saved += ok => SaveState = ok ? SaveStatus.Saved : SaveStatus.Failed;

        // Builds the storage groups without measuring them; measuring waits for ActivateAsync.
        EnsureStorageLocationsLoaded();
    }

    /// <summary>
    /// Starts as Saved and changes only through the autosaver's Saved event.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveFailed))]
    private SaveStatus _saveState = SaveStatus.Saved;

    /// <summary>
    /// Raised together with SaveState by the NotifyPropertyChangedFor attribute.
    /// </summary>
    public bool SaveFailed => SaveState == SaveStatus.Failed;

    // Every settings control binds to the same AppSettings object, so every edit lands here.
    private void OnAppSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Forwards changes to the computed properties that read them, so bindings such as
        // ScanThreadsIndex update when the setting changes underneath.
        switch (e.PropertyName)
        {
            case nameof(OBVERA.Core.AppSettings.RsInstalledDir):
                RefreshRsDirWarning();
                break;
            case nameof(OBVERA.Core.AppSettings.CleanOnClosing):
                OnPropertyChanged(nameof(IsResetArmed));
                break;
            case nameof(OBVERA.Core.AppSettings.MultiThread):
                OnPropertyChanged(nameof(ScanThreadsIndex));
                break;
            case nameof(OBVERA.Core.AppSettings.EnableAutoUpdate):
                OnPropertyChanged(nameof(AutoUpdateEnabled));
                break;
            case nameof(OBVERA.Core.AppSettings.AutoUpdatePlugins):
                OnPropertyChanged(nameof(AutoUpdatePluginsEnabled));
                break;
            // A restore can swap these collections out, so move the CollectionChanged handlers
            // onto the current ones.
            case nameof(OBVERA.Core.AppSettings.MonitoredFolders):
            case nameof(OBVERA.Core.AppSettings.AdditionalDlcDirectories):
                // Removing before adding keeps a single handler on each collection even when this
                // case runs more than once for the same instance.
                AppSettings!.MonitoredFolders.CollectionChanged -= OnFolderListChanged;
                AppSettings.MonitoredFolders.CollectionChanged += OnFolderListChanged;
                AppSettings.AdditionalDlcDirectories.CollectionChanged -= OnFolderListChanged;
                AppSettings.AdditionalDlcDirectories.CollectionChanged += OnFolderListChanged;
                break;
        }

        // A null name means many properties changed and always requests a save. Example:
        // WindowWidth is skipped here, while RsInstalledDir is saved.
        if (e.PropertyName == null || !NotSavedFromHere.Contains(e.PropertyName))
            RequestSave();
    }

    // Adding or removing a watched folder changes the list's items, not the list's reference, so
    // only this event tells the autosaver.
    private void OnFolderListChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RequestSave();

    /// <summary>
    /// Writes the settings file once the edits stop.
    /// </summary>
    internal void RequestSave() => _autoSaver?.Request();

    /// <summary>
    /// Writes a waiting edit now, if there is one.
    /// Returns whether nothing is left unsaved.
    /// </summary>
    internal bool FlushPendingSave() => _autoSaver?.Flush() ?? true;

    /// <summary>
    /// True while an edit has not reached disk yet.
    /// </summary>
    internal bool HasPendingSave => _autoSaver?.IsPending ?? false;

    /// <summary>
    /// The autosaver's callback; the bool it returns is what the Saved event reports.
    /// </summary>
    private bool SaveNow()
    {
        var saved = AppSettings!.SaveSettingsToFile();
        if (!saved)
        {
            _logger.Log(LogLevel.Warning, "OBVERA Settings could not be saved.");
        }

        return saved;
    }
    /// <summary>
    /// Changed only through SelectSection, which also updates IsSelected on the navigation items.
    /// </summary>
    [ObservableProperty]
    private string _selectedSectionId = SettingsSections.General;

    /// <summary>
    /// Any text other than whitespace puts the page into search mode through IsSearching.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearching))]
    private string _searchText = "";

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

    [RelayCommand]
    private void SelectSection(string? id)
    {
        // Ignores null, unknown ids and ids that belong only to header items: All is true when
        // every item either has another id or is a header.
        if (id == null || NavItems.All(n => n.Id != id || n.IsHeader)) return;
        SelectedSectionId = id;
        // Keeps each item's IsSelected in step with SelectedSectionId.
        foreach (var n in NavItems) n.IsSelected = n.Id == id;
        // Picking a destination ends a search, so the destination shows.
        SearchText = "";
    }

    /// <summary>
    /// Only sends a message tagged with Source "Settings"; the scan itself is run by whoever
    /// receives it.
    /// </summary>
    private void RequestFullRescan()
    {
        // No rescan while the first run hasn't finished.
        if (AppSettings!.FirstRun) return;
        _messenger.Send(new SongsRescanRequested { Source = "Settings" });
    }

    /// <summary>
    /// The index into this list is what ScanThreadsIndex gets and sets.
    /// </summary>
    public IReadOnlyList<string> ScanThreadsOptions { get; } = ["Automatic", "On", "Off"];

    // Maps the three options (Automatic, On, Off) to the number AppSettings stores: -1, 1 and 0.
    public int ScanThreadsIndex
    {
        // Example: MultiThread 0 gives index 2 ("Off"), 1 gives 1, and any other value, such as
        // -1, gives 0. Setting index 2 stores 0, and any index other than 1 or 2 stores -1. The
        // write raises MultiThread, which OnAppSettingsChanged turns back into a ScanThreadsIndex
        // notification.
        get => AppSettings!.MultiThread switch { 1 => 1, 0 => 2, _ => 0 };
        set => AppSettings!.MultiThread = value switch { 1 => 1, 2 => 0, _ => -1 };
    }

    // Turns the setting off without the toggle's handler running the validator again.
    private void TurnOffD3DValidation()
    {
        // The setting is written first, then the mirror inside the guard, so
        // OnIsValidateD3DEnabledChanged returns straight away instead of writing again.
        AppSettings!.ValidateD3D = false;
        _resyncingMirrors = true;
        try
        {
            IsValidateD3DEnabled = false;
        }
        finally
        {
            _resyncingMirrors = false;
        }
    }

    /// <summary>
    /// Writes the toggle into settings. Turning it on only reloads the list; turning it off asks
    /// for a full rescan.
    /// </summary>
    partial void OnIncludeCustomPacksChanged(bool value)
    {
        // True while ResyncMirrors or TurnOffD3DValidation updates the mirror, so the value is
        // already in settings.
        if (_resyncingMirrors) return;
        AppSettings!.IncludeCustomPacks = value;
        // Turning Custom packs off removes that whole set from the scan.
        if (value) AppSettings.ToggleReload();
        else RequestFullRescan();
    }

    /// <summary>
    /// An async void handler, so every failure is caught here; an exception thrown out of it would
    /// reach the dispatcher instead of a caller.
    /// </summary>
    async partial void OnIsValidateD3DEnabledChanged(bool value)
    {
        if (_resyncingMirrors) return;
        try
        {
            AppSettings!.ValidateD3D = value;
            // Turning it off only stores the setting; the validator runs only when it is turned
            // on.
            if (!value) return;

            // Only the Invalid and Missing states lead to a prompt; any other state leaves the
            // file alone.
            var state = _d3dValidator.Validate();
            if (state == D3DValidator.D3DState.Invalid)
            {
                var d3dPath = Path.Combine(AppSettings.RsInstalledDir, "D3DX9_42.dll");
                // The backup name carries the local time to the second, so each run writes a new
                // copy next to earlier ones.
                var backupPath = Path.Combine(AppSettings.EffectiveBackupDir, $"D3DX9_42.dll.{DateTime.Now:yyyyMMdd_HHmmss}.bak");
                var replaceMsg = "The installed 'D3DX9_42.dll' does not match the CDLC Enabler version. It may be another mod's proxy DLL (RSMods and custom loaders use this same filename).\n\nReplace it with the CDLC Enabler version? The current file will be backed up to:\n" + backupPath;
                // Declining turns the setting and the toggle back off, so the check does not stay
                // on for a file that was not replaced.
                if (!await _dialogService.ShowYesNoDialogAsync(replaceMsg))
                {
                    _logger.Log(LogLevel.Warning, "User aborted updating the 'D3DX9_42.dll' file ...");
                    TurnOffD3DValidation();
                    return;
                }

                // Never replace another mod's file without a copy of it.
                if (!FileExtensions.CopyFile(d3dPath, backupPath, true, false))
                {
                    _logger.Log(LogLevel.Error, "Could not back up 'D3DX9_42.dll' to " + backupPath + "; not replacing it.");
                    TurnOffD3DValidation();
                    await _dialogService.ShowSimpleDialogAsync("Could not back up the existing 'D3DX9_42.dll' to:\n" + backupPath + "\n\nThe file was not replaced.");
                    return;
                }

                _logger.Log(LogLevel.Information, "Backed up existing 'D3DX9_42.dll' to " + backupPath);
                // Reached only after the backup copy succeeded.
                _d3dValidator.HandleExistingInvalidD3DFile();
            }
            else if (state == D3DValidator.D3DState.Missing)
            {
                var installMsg = "The 'D3DX9_42.dll' file could not be found. Would you like OBVERA to install the CDLC Enabler DLL?";
                if (!await _dialogService.ShowYesNoDialogAsync(installMsg))
                {
                    _logger.Log(LogLevel.Information, "<WARNING> User aborted installing 'D3DX9_42.dll' file ...");
                    TurnOffD3DValidation();
                    return;
                }
                // Installs the file only after the user agrees.
                _d3dValidator.HandleNonExistentD3DFile();
            }
        }
        catch (Exception ex)
        {
            // After an exception the setting stays as it was set above, so the check stays on.
            _logger?.Log(LogLevel.Error, "D3D validation error: " + ex.Message);
        }
    }

    /// <summary>
    /// Updates the setting and the static sort flag, then reloads so lists re-sort by the new rule.
    /// </summary>
    partial void OnSortArticlesToEndChanged(bool value)
    {
        if (_resyncingMirrors) return;
        AppSettings!.SortArticlesToEnd = value;
        NameSortPair.UseSortValue = value;
        AppSettings.ToggleReload();
    }

    /// <summary>
    /// What the running build is allowed to do, read straight from ReleasePolicy rather than
    /// from AppSettings, so the active mode can never be changed from the UI.
    /// </summary>

    public bool IsAutoUpdateForced => ReleasePolicy.ForceAutoUpdate;

    /// <summary>
    /// When ReleasePolicy forces updates this reads true and ignores writes. Otherwise the setter
    /// writes EnableAutoUpdate, whose change OnAppSettingsChanged turns back into an
    /// AutoUpdateEnabled notification.
    /// </summary>
    public bool AutoUpdateEnabled
    {
        get => ReleasePolicy.ForceAutoUpdate || AppSettings!.EnableAutoUpdate;
        set
        {
            if (ReleasePolicy.ForceAutoUpdate) return;
            AppSettings!.EnableAutoUpdate = value;
        }
    }

    /// <summary>
    /// Read straight from ReleasePolicy, like IsAutoUpdateForced.
    /// </summary>
    public bool IsPluginAutoUpdateForced => ReleasePolicy.ForcePluginAutoUpdate;

    /// <summary>
    /// Same rules as AutoUpdateEnabled, applied to AutoUpdatePlugins and ForcePluginAutoUpdate.
    /// </summary>
    public bool AutoUpdatePluginsEnabled
    {
        get => ReleasePolicy.ForcePluginAutoUpdate || AppSettings!.AutoUpdatePlugins;
        set
        {
            if (ReleasePolicy.ForcePluginAutoUpdate) return;
            AppSettings!.AutoUpdatePlugins = value;
        }
    }

    /// <summary>
    /// Shows the same display version string as the About page.
    /// </summary>
    public string UpdatesDescription => $"Version {AppVersionText.Display}.";

    /// <summary>
    /// Replaced in the full constructor; the parameterless one leaves it empty.
    /// </summary>
    public IReadOnlyList<InstalledPluginRow> InstalledPlugins { get; } = Array.Empty<InstalledPluginRow>();

    /// <summary>
    /// False when no plugin other than the Settings page and the plugin manager was passed in.
    /// </summary>
    public bool HasInstalledPlugins => InstalledPlugins.Count > 0;

    /// <summary>
    /// Only asks for navigation to the "Plugins" page by name.
    /// </summary>
    [RelayCommand]
    private void OpenPlugins() => _messenger.Send(new NavigateToPluginRequested("Plugins"));

    /// <summary>
    /// Stays true from sending the request until its Completion finishes or the wait runs out, and
    /// doubles as a guard against a second check.
    /// </summary>
    [ObservableProperty]
    private bool _isCheckingForUpdate;

    // The actual check and download are the main window's.
    [RelayCommand]
    public async Task CheckForUpdates()
    {
        // A second click while a check runs does nothing.
        if (IsCheckingForUpdate) return;
        // Update checks happen only when an update service is present and reports IsSupported.
        if (_velopack?.IsSupported == true)
        {
            IsCheckingForUpdate = true;
            try
            {
                // The receiver completes request.Completion. WhenAny returns on whichever comes
                // first, the completion or ten minutes, so the busy flag always clears; a faulted
                // completion doesn't throw here.
                var request = new CheckForUpdatesRequested();
                _messenger.Send(request);
                await Task.WhenAny(request.Completion, Task.Delay(TimeSpan.FromMinutes(10)));
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "Update check failed: " + ex.Message);
                _messenger.Send(new StatusMessageRequested("Update check failed. See the activity log.", IsError: true));
            }
            finally
            {
                IsCheckingForUpdate = false;
            }
        }
        else
        {
            // Builds without self-update get a notice with a download address.
            await _dialogService.ShowSimpleDialogAsync(
                "This build doesn't update itself. Get the latest version from\nhttps://ignition4.calbetor.com/tools/obvera2");
        }
    }

    // ===== Account =====
    public string AccountName => IsIgnitionLoggedIn ? (_ignitionUserService?.User?.Name ?? "Logged in") : "Not logged in";

    /// <summary>
    /// Adds the group name and ". " only when the user has a non-empty group name; logged out, the
    /// text asks the user to log in.
    /// </summary>
    public string AccountStatus => IsIgnitionLoggedIn
        ? (!string.IsNullOrEmpty(_ignitionUserService?.User?.GroupName) ? _ignitionUserService!.User!.GroupName + ". " : "") + "Logged in on this computer."
        : "Log in for favorites, setlists, notifications and updates.";

    /// <summary>
    /// Example: "alpha beta gamma" gives "AG" (first letters of the first and last words), "sam"
    /// gives "SA" (up to two leading characters), and a logged-out or blank name gives "?".
    /// </summary>
    public string AccountInitials
    {
        get
        {
            var name = IsIgnitionLoggedIn ? _ignitionUserService?.User?.Name : null;
            if (string.IsNullOrWhiteSpace(name)) return "?";
            // Splits on spaces only and drops empty pieces, so " a  b " gives two words.
            var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return (words.Length > 1 ? $"{words[0][0]}{words[words.Length - 1][0]}" : name.Substring(0, Math.Min(2, name.Length))).ToUpperInvariant();
        }
    }

    /// <summary>
    /// Only IsLoggedIn and User changes matter; the rest are ignored.
    /// </summary>
    private void OnIgnitionUserChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The user can be fetched on a background thread: raise the changes on the UI thread.
        if (e.PropertyName != nameof(IgnitionUserService.IsLoggedIn) && e.PropertyName != nameof(IgnitionUserService.User))
            return;
        void Sync()
        {
            // Login state is re-read from the token store rather than from the user service's own
            // flag.
            IsIgnitionLoggedIn = _ignitionToken?.GetToken() != null;
            OnPropertyChanged(nameof(AccountName));
            OnPropertyChanged(nameof(AccountStatus));
            OnPropertyChanged(nameof(AccountInitials));
        }
        // Runs straight away on the UI thread and is posted there otherwise.
        if (Dispatcher.UIThread.CheckAccess()) Sync();
        else Dispatcher.UIThread.Post(Sync);
    }


    /// <summary>
    /// The login attempt still running, if any. A new login or a logout cancels it, and only the
    /// attempt that still owns it disposes it.
    /// </summary>
    private CancellationTokenSource? _ignitionLoginCts;

    /// <summary>
    /// Concurrent runs are allowed so a second click can start a fresh login that cancels the one
    /// still waiting.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public async Task LoginToIgnition()
    {
        if (_ignitionAuth == null) return;
        _ignitionLoginCts?.Cancel();
        var cts = _ignitionLoginCts = new CancellationTokenSource();
        try
        {
            var ok = await _ignitionAuth.LoginAsync(cts.Token);
            // An attempt replaced by a newer one returns without changing the login state.
            if (cts.IsCancellationRequested) return;
            // Logged in only when the login succeeded and a token was stored.
            IsIgnitionLoggedIn = ok && _ignitionToken?.GetToken() != null;
            if (ok)
            {
                // Refreshing the user raises User changes, and OnIgnitionUserChanged then updates
                // the account texts.
                await (_ignitionUserService?.RefreshAsync() ?? Task.CompletedTask);
                _logger.Log(LogLevel.Information, "Ignition login successful.");
            }
            else
                _logger.Log(LogLevel.Warning, "Ignition login failed or was cancelled.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.Log(LogLevel.Error, "Ignition login error: " + ex.Message); }
        finally
        {
            // A replaced attempt finds a different source here and leaves the newer attempt's
            // source alone.
            if (ReferenceEquals(_ignitionLoginCts, cts))
            {
                _ignitionLoginCts.Dispose();
                _ignitionLoginCts = null;
            }
        }
    }

    /// <summary>
    /// Cancels any login, clears the stored token and refreshes the user, so the account texts show
    /// logged out before the app returns to the login screen.
    /// </summary>
    [RelayCommand]
    public async Task LogoutFromIgnition()
    {
        _ignitionLoginCts?.Cancel();
        _ignitionToken?.ClearToken();
        await (_ignitionUserService?.RefreshAsync() ?? Task.CompletedTask);
        IsIgnitionLoggedIn = false;
        _logger.Log(LogLevel.Information, "Ignition logout.");
        // Take the user back to the login screen.
        _messenger.Send(new ReturnToLoginRequested());
    }

    [RelayCommand]
    private void OpenIgnitionProfile()
    {
        // A user with a positive id gets their profile page; no user, or an id of zero or less,
        // gets the site's front page.
        var id = _ignitionUserService?.User?.Id;
        OpenUrl(IgnitionSite.At(id.HasValue && id.Value > 0 ? $"https://ignition4.calbetor.com/profile/{id}" : "https://ignition4.calbetor.com/"));
    }

    /// <summary>
    /// ShowLogWindow is in NotSavedFromHere, so opening the log window does not request a save.
    /// </summary>
    [RelayCommand]
    private void OpenActivityLog() => AppSettings!.ShowLogWindow = true;

    public string HelpUrl => IgnitionSite.At("https://ignition4.calbetor.com/kb/OBVERA");

    // Version + OS/.NET detail surfaced on the About page.
    public string AppVersion => $"{AppVersionText.Display} (build {Constants.CustomVersion()})";

    /// <summary>
    /// Built from AppVersionText.Display, like UpdatesDescription.
    /// </summary>
    public string AboutDescription => $"CalbeTor Song Manager 2, version {AppVersionText.Display}.";

    /// <summary>
    /// The version of the .NET runtime the app is running on.
    /// </summary>
    public string DotNetVersion => Environment.Version.ToString();

    /// <summary>
    /// Worked out by DescribeOs each time the property is read.
    /// </summary>
    public string OsDescription => DescribeOs();

    /// <summary>
    /// Example: version 10.0.22631 gives "Windows 11 (build 22631)" and 10.0.19045 gives "Windows
    /// 10 (build 19045)". Other systems, and Windows with a major version other than 10, get the
    /// runtime's OSDescription.
    /// </summary>
    private static string DescribeOs()
    {
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        var v = Environment.OSVersion.Version;
        if (v.Major != 10)
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        // Windows 11 keeps the version number but the build goes past 22000.
        var name = v.Build >= 22000 ? "Windows 11" : "Windows 10";
        return $"{name} (build {v.Build})";
    }

    /// <summary>
    /// Failures to launch are logged and not shown to the user.
    /// </summary>
    [RelayCommand]
    public void OpenUrl(string? url)
    {
        try
        {
            ProcessHelper.OpenUrl(url!);
        }
        catch (Exception ex)
        {
            _logger?.Log(LogLevel.Error, "Failed to open URL: " + ex.Message);
        }
    }

    /// <summary>True when the Rocksmith folder isn't set or doesn't exist.</summary>
    [ObservableProperty]
    private bool _showRsDirWarning;

    /// <summary>
    /// Checks both that a folder is set and that it exists on disk, so a drive that has since been
    /// removed also shows the warning.
    /// </summary>
    private void RefreshRsDirWarning()
    {
        var dir = AppSettings?.RsInstalledDir;
        ShowRsDirWarning = string.IsNullOrEmpty(dir) || !Directory.Exists(dir);
    }

    /// <summary>
    /// Runs when the tab is left. On the first run it announces the song list once and clears
    /// FirstRun, then writes any waiting save.
    /// </summary>
    private bool Validate()
    {
        RefreshRsDirWarning();

        if (AppSettings!.FirstRun)
        {
            _messenger.Send(new SongsChanged { Source = "Settings" });
            // Clearing FirstRun raises a change, which OnAppSettingsChanged passes to RequestSave;
            // the flush below writes it straight away.
            AppSettings.FirstRun = false;
        }

        return FlushPendingSave();
    }

    /// <summary>
    /// Stops the storage measurement before validating.
    /// </summary>
    public Task LeaveTab()
    {
        // Cancel the storage measurement, if it's running - there's no reason to keep
        // measuring folder sizes after the user has already left the Settings tab.
        CancelStorageMeasurement();
        Validate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same steps as LeaveTab().
    /// </summary>
    public Task LeaveTab(bool isClosing)
    {
        CancelStorageMeasurement();
        Validate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the autosaver and any measurement, then detaches every handler the constructor
    /// attached.
    /// </summary>
    public void Dispose()
    {
        _autoSaver?.Dispose();
        _storageCts?.Cancel();
        _storageCts?.Dispose();
        _storageCts = null;
        // Unhook from the longer-lived services and settings.
        if (_ignitionUserService != null) _ignitionUserService.PropertyChanged -= OnIgnitionUserChanged;
        // Uses the backing field, which stays null after the parameterless constructor, so nothing
        // is detached then.
        if (_appSettings != null)
        {
            _appSettings.PropertyChanged -= OnAppSettingsChanged;
            _appSettings.MonitoredFolders.CollectionChanged -= OnFolderListChanged;
            _appSettings.AdditionalDlcDirectories.CollectionChanged -= OnFolderListChanged;
        }
    }

    /// <summary>
    /// The dialog opens on the chosen backup folder, or on the effective default when none is set.
    /// Choosing one changes BackupDir, which the autosaver then saves.
    /// </summary>
    [RelayCommand]
    public async Task BrowseBackupDir()
    {
        var current = !string.IsNullOrEmpty(AppSettings!.BackupDir) ? AppSettings.BackupDir : AppSettings.EffectiveBackupDir;
        var folder = await _dialogService.ShowOpenFolderDialogAsync("Select the backup folder", current);
        if (!string.IsNullOrEmpty(folder))
        {
            AppSettings.BackupDir = folder;
            _logger.Log(LogLevel.Information, "Backup folder set to: " + folder);
        }
    }

    // Each run gets its own folder, named settings_<timestamp>, holding the three settings files.
    // Song files aren't copied.
    [RelayCommand]
    public async Task BackupSettings()
    {
        // Any failure, whether creating the folder or copying a file, is logged and shown instead
        // of thrown.
        try
        {
            // Writes waiting edits and the current grid's layout to disk first, so the copies are
            // up to date.
            FlushPendingSave();
            // Save the current grid's column layout first
            AppSettings!.SaveSettingsToFile(AppSettings.CurrentDataGrid);

            // The name has one-second resolution; two backups in the same second share a folder
            // and overwrite each other's files.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var dest = Path.Combine(AppSettings.EffectiveBackupDir, $"{BackupFolderPrefix}{stamp}");
            Directory.CreateDirectory(dest);

            // The three settings files - not the song files. Watched-folder configuration
            // lives in appSettings.json, so a restore brings the list back too.
            var files = new[] { Constants.AppSettingsPath, Constants.SongsInfoPath, Constants.ProfileDataPath };
            // Files that don't exist are skipped, so the count runs from 0 to 3.
            var copied = 0;
            foreach (var f in files)
            {
                if (File.Exists(f))
                {
                    // Keeps each file's own name, which RestoreSettings relies on to find
                    // appSettings.json.
                    File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
                    copied++;
                }
            }

            _logger.Log(LogLevel.Information, $"Backed up {copied} settings file(s) to {dest}");
            await _dialogService.ShowSimpleDialogAsync($"Backed up {copied} file(s) to:\n{dest}");
        }
        catch (Exception ex)
        {
            // Files copied before the failure stay in the backup folder.
            _logger.Log(LogLevel.Error, "Settings backup failed: " + ex.Message);
            await _dialogService.ShowSimpleDialogAsync("Backup failed:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Flow: pick a folder, check it holds the settings file, confirm, then RestoreSettingsFrom;
    /// the final dialog reports which way it went.
    /// </summary>
    [RelayCommand]
    public async Task RestoreSettings()
    {
        var folder = await _dialogService.ShowOpenFolderDialogAsync("Select a backup folder (settings_...)", AppSettings!.EffectiveBackupDir);
        if (string.IsNullOrEmpty(folder)) return;
        // Only the settings file is read from the backup; the song and profile copies in the
        // folder are left alone.
        var file = Path.Combine(folder, Path.GetFileName(Constants.AppSettingsPath));
        if (!File.Exists(file))
        {
            await _dialogService.ShowSimpleDialogAsync("That folder has no appSettings.json. Pick one of the settings_ folders Back up made.");
            return;
        }
        var ok = await _dialogService.ShowConfirmDialogAsync(
            "Replace your current settings with the ones in this backup? Your song list and profile data stay as they are.",
            "Restore", "Cancel", folder, "Restore settings");
        if (!ok) return;
        // A false result means the running settings were not changed.
        var restored = RestoreSettingsFrom(file);
        await _dialogService.ShowSimpleDialogAsync(restored ? "Settings restored." : "That backup couldn't be read. Your settings weren't changed.");
    }

    /// <summary>
    /// Reads a settings file into the running object. Deserializing in place keeps everything
    /// that holds the object holding the one it already has.
    /// </summary>
    internal bool RestoreSettingsFrom(string file)
    {
        // Returns false without touching the running settings when the file can't be read or
        // parsed. On success the live collections, three kept values, the mirrors and the saved
        // file are all brought in line.
        string json;
        try
        {
            // A read failure returns before anything is captured or changed.
            json = File.ReadAllText(file);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Restore: couldn't read " + file + ": " + ex.Message);
            return false;
        }

        // These stay as they are now, whatever the backup says.
        var firstRun = AppSettings!.FirstRun;
        // Putting these back afterwards means a restore never re-runs first-run setup, never
        // changes the accepted agreement version, and neither arms nor disarms the reset.
        var agreementVersion = AppSettings.AcceptedAgreementVersion;
        var cleanArmed = AppSettings.CleanOnClosing;

        // What the scanned folders are before the restore, so a change can be told apart. The live
        // collections the grids bind to are captured too, so a deserialize doesn't throw them away.
        var live = LiveInstances.Capture(AppSettings);
        // Taken before the load so the folder set can be compared afterwards.
        var before = ScanRoots(AppSettings);

        // A failed load returns false without the steps below.
        if (!AppSettings.LoadSettingsFromStream(json)) return false;
        // Must follow the load at once, before anything reads the new collections, so bindings
        // keep the instances they already hold.
        live.RestoreInto(AppSettings);
        // Each assignment raises a change, which also requests a save.
        AppSettings.FirstRun = firstRun;
        AppSettings.AcceptedAgreementVersion = agreementVersion;
        AppSettings.CleanOnClosing = cleanArmed;

        // Brings the local toggles and computed properties in line with the loaded values without
        // running their side effects.
        ResyncMirrors();
        RequestSave();
        // Not left behind the debounce window.
        FlushPendingSave();
        // A changed set of scanned folders needs a full rescan.
        if (ScanRoots(AppSettings) != before) RequestFullRescan();
        // Reached on success whether or not a rescan was requested.
        _logger.Log(LogLevel.Information, "Settings restored from " + file);
        return true;
    }

    /// <summary>
    /// Example: folder "D:\G", packs on and extra folders X and Y give "D:\G|True|X|Y". Only these
    /// three inputs, and the order of the extra folders, change the result.
    /// </summary>
    private static string ScanRoots(AppSettings s) =>
        $"{s.RsInstalledDir}|{s.IncludeCustomPacks}|{string.Join("|", s.AdditionalDlcDirectories)}";

    /// <summary>
    /// Sets each mirror inside the guard, so the handlers don't write back, reload or start the
    /// validator. It then redoes what those handlers would have done and raises every computed
    /// property.
    /// </summary>
    private void ResyncMirrors()
    {
        _resyncingMirrors = true;
        try
        {
            IncludeCustomPacks = AppSettings!.IncludeCustomPacks;
            SortArticlesToEnd = AppSettings.SortArticlesToEnd;
            IsValidateD3DEnabled = AppSettings.ValidateD3D;
        }
        finally
        {
            _resyncingMirrors = false;
        }
        // Done here because OnSortArticlesToEndChanged returned early under the guard.
        NameSortPair.UseSortValue = AppSettings!.SortArticlesToEnd;
        OnPropertyChanged(nameof(IsResetArmed));
        OnPropertyChanged(nameof(AutoUpdateEnabled));
        OnPropertyChanged(nameof(AutoUpdatePluginsEnabled));
        OnPropertyChanged(nameof(ScanThreadsIndex));
        // Rebuilds the notification rows, since their values may have changed along with the
        // settings.
        LoadNotificationRows();
    }

    /// <summary>
    /// Shown on the page after an import, with the joined result messages or the failure text.
    /// </summary>
    [ObservableProperty]
    private string _migrationStatusText = "";

    /// <summary>
    /// Set together with MigrationStatusText once an import ends, whether it worked or failed.
    /// </summary>
    [ObservableProperty]
    private bool _hasMigrationStatus;

    /// <summary>
    /// Finds the old data automatically or through a folder dialog, confirms with a summary, then
    /// imports settings, the song collection and the work folder in that order. Afterwards it
    /// resyncs and saves.
    /// </summary>
    [RelayCommand]
    public async Task ImportFromOldObvera()
    {
        try
        {
            // Auto-detect old OBVERA data, falling back to browse dialog if not found
            var oldInstall = _migrationService!.DetectOldInstallation();
            // For automatic detection this is the detected path; for a folder the user picked it
            // is that folder.
            string oldPath;

            if (oldInstall != null)
            {
                oldPath = oldInstall.Path;
                _logger!.Log(LogLevel.Information, $"Auto-detected old OBVERA data at: {oldPath}");
            }
            else
            {
                // Ask the user to browse for the old OBVERA folder
                var browseMsg = "No OBVERA 1 data was found. Browse for the old OBVERA data folder?";
                if (!await _dialogService.ShowYesNoDialogAsync(browseMsg))
                    return;

                var initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var selected = await _dialogService.ShowOpenFolderDialogAsync("Select the OBVERA 1 data folder", initialDir);
                if (string.IsNullOrEmpty(selected)) return;

                // The picked folder is checked the same way automatic detection checks.
                oldInstall = _migrationService.DetectOldInstallation(selected);
                if (oldInstall == null)
                {
                    await _dialogService.ShowSimpleDialogAsync(
                        "The selected folder does not contain recognizable old OBVERA data (expected appSettings.xml, songsInfo.xml, or OBVERA work folders such as AudioCache, Backups or Remastered).");
                    return;
                }

                oldPath = selected;
            }

            // Its Message is the body of the confirmation dialog.
            var summary = _migrationService.GetMigrationSummary(oldPath);

            // The merge note is added only when songs would be imported into a list that already
            // has entries.
            var mergeNote = oldInstall.HasSongCollection && _sharedData!.ReadCollection(cols => cols.Count) > 0
                ? "\n\nImported songs are merged into OBVERA2's list by file path. Songs OBVERA2 already has keep their data; the import only fills in missing added dates and ignored issues."
                : "";
            var confirm = summary.Message + mergeNote + "\n\nWould you like to import this data?";
            if (!await _dialogService.ShowYesNoDialogAsync(confirm))
                return;

            // Detection and the parse read the same paths; never migrate while a scan owns them.
            if (oldInstall.HasSongCollection && _sharedData!.IsScanInProgress)
            {
                await _dialogService.ShowSimpleDialogAsync(
                    "A library scan is running. Wait for it to finish, then import again.");
                return;
            }

            // Each step that ran adds one sentence; they are joined with spaces for the status
            // text.
            var results = new List<string>();

            // Writes straight into the live AppSettings, which is why ResyncMirrors runs
            // afterwards.
            if (oldInstall.HasSettings)
            {
                var settingsOk = await _migrationService.MigrateSettingsAsync(oldPath, AppSettings!);
                results.Add(settingsOk ? "Settings imported successfully." : "Settings migration had no applicable entries.");
            }

            if (oldInstall.HasSongCollection)
            {
                var songResult = await _migrationService.ImportSongCollectionAsync(oldPath, _sharedData!);
                // A blocked import returns here, after any settings step above, so the work-folder
                // move, the status text and the resync are skipped.
                if (songResult.Blocked)
                {
                    // Nothing was imported; say why rather than reporting a library the user's songs aren't in.
                    await _dialogService.ShowSimpleDialogAsync(songResult.Message);
                    return;
                }
                results.Add(songResult.Message);
            }

            // Runs whatever was detected; its message is added only when something was moved,
            // discarded or failed.
            var moveResult = await _migrationService.MoveWorkFolderAsync(oldPath, Constants.WorkFolder);
            // Example: 5 moved, 2 duplicates and 0 failures give "Moved 5 files. 2 already existed
            // and were discarded."
            if (moveResult.FilesMoved > 0 || moveResult.DuplicatesDiscarded > 0 || moveResult.Failed > 0)
            {
                var moveMsg = $"Moved {moveResult.FilesMoved} files.";
                if (moveResult.DuplicatesDiscarded > 0)
                    moveMsg += $" {moveResult.DuplicatesDiscarded} already existed and were discarded.";
                if (moveResult.Failed > 0)
                    moveMsg += $" {moveResult.Failed} could not be moved.";
                results.Add(moveMsg);
            }

            var resultMessage = string.Join(" ", results);
            MigrationStatusText = resultMessage;
            HasMigrationStatus = true;
            // The migrated settings changed AppSettings directly, so the mirrors and computed
            // properties are refreshed before saving.
            ResyncMirrors();
            RequestSave();
            // Not left behind the debounce window.
            FlushPendingSave();
            _logger!.Log(LogLevel.Information, "Migration complete: " + resultMessage);
            await _dialogService.ShowSimpleDialogAsync("Import complete.\n" + resultMessage);
        }
        catch (Exception ex)
        {
            // Any step's exception ends the import here; steps already done stay done.
            _logger!.Log(LogLevel.Error, "Migration failed: " + ex.Message);
            MigrationStatusText = "Import failed: " + ex.Message;
            HasMigrationStatus = true;
            await _dialogService.ShowSimpleDialogAsync("Import failed: " + ex.Message);
        }
    }

    /// <summary>
    /// After confirmation it restores defaults, keeps FirstRun, clears notification choices and
    /// resyncs. A rescan is requested only when custom packs went from on to off; otherwise the
    /// lists are reloaded.
    /// </summary>
    [RelayCommand]
    public async Task ResetToDefaults()
    {
        var ok = await _dialogService.ShowConfirmDialogAsync(
            $"Reset settings to their defaults? That covers the switches on this page (song packs, sorting, updates, D3D check, scan threads, quarantine, notifications) and the window size.{Environment.NewLine}{Environment.NewLine}Kept as they are: your Rocksmith folder, other scanned folders, backup folder, watched folders and where files go, tool paths, charter name, repair options, column layouts and your scanned library. This can't be undone.", "Reset settings", "Cancel", null, "Reset settings to defaults", destructive: true);
        if (!ok) return;

        var firstRunBefore = AppSettings!.FirstRun;   // don't drag the setup wizard back out
        // Read before the reset so the rescan decision below can compare before and after.
        var customPacksBefore = AppSettings.IncludeCustomPacks;

        // FirstRun is put back straight after the defaults, so the setup wizard does not return.
        AppSettings.RestoreDefaults();
        AppSettings.FirstRun = firstRunBefore;

        // Notification choices go back to their defaults too.
        NotificationPreferences.Clear(AppSettings);

        // The defaults changed AppSettings directly, so the mirrors follow here without running
        // their handlers.
        ResyncMirrors();
        RequestSave();
        // Not left behind the debounce window.
        FlushPendingSave();
        _logger.Log(LogLevel.Information, "Settings reset to defaults.");

        // Turning Custom packs off removes that whole set from the scan.
        if (customPacksBefore && !AppSettings.IncludeCustomPacks)
            RequestFullRescan();
        else
            AppSettings.ToggleReload();
    }

    // ===== Reset the app =====

    public bool IsResetArmed => AppSettings!.CleanOnClosing;

    /// <summary>
    /// Only arms the reset; the deleting is done when the app closes, guided by CleanOnClosing in
    /// the saved file.
    /// </summary>
    [RelayCommand]
    public async Task ResetApp()
    {
        if (IsResetArmed) return;   // already armed; the button becomes a status line below
        var ok = await _dialogService.ShowConfirmDialogAsync(
            "When you close the app it will delete your settings, your scanned song library, debug.log, the saved grid layouts, the audio cache, the Tagger folder and the Song Packs folder, including the PC song pack cache. Your CDLC files aren't touched." + Environment.NewLine + Environment.NewLine +
            "The next launch starts from scratch and rescans your library. You can cancel the reset here until you close the app.",
            "Reset the app", "Cancel", null, "Reset the app", destructive: true);
        if (!ok) return;

        // Changing CleanOnClosing also notifies IsResetArmed through OnAppSettingsChanged, which
        // swaps the button for the status line.
        AppSettings!.CleanOnClosing = true;
        _logger.Log(LogLevel.Warning, "Reset the app: armed for the next close.");
        // The close-time cleanup reads the file, so this has to land before the app quits.
        FlushPendingSave();
    }

    /// <summary>
    /// Flushes straight away so the file read at close no longer carries the armed flag.
    /// </summary>
    [RelayCommand]
    public void CancelResetApp()
    {
        AppSettings!.CleanOnClosing = false;
        _logger.Log(LogLevel.Information, "Reset the app: cancelled.");
        FlushPendingSave();
    }

    /// <summary>
    /// Disables both the send and export commands while either of them runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendDiagnosticsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportDiagnosticsCommand))]
    private bool _isExportingDiagnostics;

    /// <summary>
    /// The CanExecute for both diagnostics commands.
    /// </summary>
    private bool CanRunDiagnostics() => !IsExportingDiagnostics;

    /// <summary>
    /// Without an API client or a login, the bundle is saved locally instead. Otherwise it asks for
    /// a description, stages the bundle, uploads it, and on a refusal moves it to the Desktop and
    /// explains why.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunDiagnostics))]
    private async Task SendDiagnostics()
    {
        // Nothing happens when no bundle service was supplied.
        if (_diagnosticBundle == null) return;
        IsExportingDiagnostics = true;
        try
        {
            // Not logged in to Ignition means no sending: the bundle is saved instead.
            if (_ignitionApi == null || !IsIgnitionLoggedIn)
            {
                await ShowSavedInsteadAsync(await SaveBundleToDesktopAsync(),
                    "Sending a bundle needs you to be logged in to Ignition.");
                return;
            }

            // Asked only when there is somewhere to send it, so nobody types a description that
            // then lands nowhere.
            var description = await AskForDescriptionAsync();
            // Null means the user cancelled the description prompt, so nothing is built.
            if (description == null) return;

            // Staged in the temp folder and deleted once it has been sent.
            var staging = Path.Combine(Path.GetTempPath(), "OBVERA2-diagnostics");
            // Creating a folder that already exists does nothing, so repeated sends reuse it.
            Directory.CreateDirectory(staging);
            // Builds the bundle inside the staging folder and returns the zip's path.
            var zip = await _diagnosticBundle.CreateBundleAsync(staging);
            var result = await _ignitionApi.UploadDiagnosticsAsync(zip, description);

            // Only a Sent outcome deletes the staged zip; every other outcome keeps it.
            if (result.Outcome == DiagnosticsUploadOutcome.Sent)
            {
                FileExtensions.DeleteFile(zip);
                _logger.Log(LogLevel.Information, "Diagnostics bundle sent" + (result.Reference != null ? " (" + result.Reference + ")" : "") + ".");
                await _dialogService.ShowSimpleDialogAsync(
                    result.Reference != null
                        ? "Bundle sent. Staff can find it as " + result.Reference + ". Mention that in your bug report."
                        : "Bundle sent. Staff can find it under your name.");
                return;
            }

            // Kept, and said so. All of these leave the user with something they can send on later.
            var savedAt = MoveToDesktop(zip);
            // The reason text comes from UploadRefusalText.
            await ShowSavedInsteadAsync(savedAt, UploadRefusalText(result));
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Diagnostics bundle failed: " + ex.Message);
            await _dialogService.ShowSimpleDialogAsync("Couldn't create the bundle:\n" + ex.Message);
        }
        finally
        {
            IsExportingDiagnostics = false;
        }
    }

    /// <summary>
    /// What to tell the user when the upload didn't go through. Says what they can do about it,
    /// rather than repeating HTTP status codes at them.
    /// </summary>
    internal static string UploadRefusalText(DiagnosticsUploadResult result)
    {
        // Maps each upload outcome to one sentence the user can act on.
        switch (result.Outcome)
        {
            case DiagnosticsUploadOutcome.SendingDisabled:
                return "Sending bundles from the app isn't switched on yet.";
            case DiagnosticsUploadOutcome.NotAuthorised:
                return "Ignition didn't accept your login. Log in again to send bundles.";
            case DiagnosticsUploadOutcome.LoginOutdated:
                return "Your login is from before bundles could be sent. Log out and log in again to send them.";
            case DiagnosticsUploadOutcome.AccountBlocked:
                return "Ignition isn't taking bundles from your account right now.";
            case DiagnosticsUploadOutcome.TooLarge:
                return "The bundle is too big to send (20 MB at most).";
            case DiagnosticsUploadOutcome.Failed:
                // Adds the server's message after the sentence when there is one.
                return "Ignition didn't take the bundle." + (result.Message != null ? " " + result.Message : "");
            case DiagnosticsUploadOutcome.RateLimited:
                // Prefer the server's own message.
                return result.Message ?? "That's the most bundles for today. Try again tomorrow.";
            // Covers any outcome not listed above, Sent included.
            default:
                return "The upload didn't go through.";
        }
    }

    // ===== Logs =====
    // Empties the log files.

    [RelayCommand]
    public async Task EmptyLogs()
    {
        // After confirmation it truncates the main log, deletes the repairs error log and clears
        // the logger. A success is logged into the new file; a failure is shown in a dialog.
        var ok = await _dialogService.ShowConfirmDialogAsync(
            "Empty the log files? This can't be undone.", "Empty logs", "Cancel", null, "Empty logs", destructive: true);
        if (!ok) return;
        // The result says whether the log file could be emptied.
        var truncated = _logger.TruncateLogFile();
        // Deleted whether or not the main log was emptied.
        FileExtensions.DeleteFile(Constants.RepairsErrorLogPath);
        _logger.ClearLog();
        if (truncated)
            _logger.Log(LogLevel.Information, "Log files have been emptied. Starting new log ...");
        else
            // The file is in use, so it couldn't be emptied.
            await _dialogService.ShowSimpleDialogAsync(
                "Couldn't empty the log file - it's in use. Close the app and delete it manually if you need to.");
    }

    /// <summary>
    /// Same guard and busy flag as SendDiagnostics, but it only saves the bundle locally.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunDiagnostics))]
    private async Task ExportDiagnostics()
    {
        if (_diagnosticBundle == null) return;
        IsExportingDiagnostics = true;
        try
        {
            // Exceptions from building the bundle land in the catch below.
            var zip = await SaveBundleToDesktopAsync();
            await _dialogService.ShowSimpleDialogAsync(
                "Diagnostics bundle saved:" + Environment.NewLine + zip + Environment.NewLine + Environment.NewLine +
                "It has the app's logs, settings and scanned song list. No login token and no backups. Attach it to your bug report.");
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Diagnostics bundle failed: " + ex.Message);
            await _dialogService.ShowSimpleDialogAsync("Couldn't create the bundle:\n" + ex.Message);
        }
        finally
        {
            IsExportingDiagnostics = false;
        }
    }

    // Writes the bundle and shows where it went, pre-selected.
    private async Task<string> SaveBundleToDesktopAsync()
    {
        // Callers check _diagnosticBundle before calling, hence the !.
        var zip = await _diagnosticBundle!.CreateBundleAsync();
        RevealQuietly(zip);
        return zip;
    }

    /// <summary>
    /// Puts the bundle on the Desktop and shows it there, for when it cannot be sent.
    /// </summary>
    private string MoveToDesktop(string zip)
    {
        // Falls back to the work folder when the Desktop path is empty or missing.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
            desktop = Constants.WorkFolder; // no Desktop to write to

        var destination = Path.Combine(desktop, Path.GetFileName(zip));
        try
        {
            // Replaces any file of the same name at the destination.
            File.Move(zip, destination, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Diagnostics: couldn't move the bundle to " + desktop + ": " + ex.Message);
            // Reports the path the file is actually at, so the dialog never names a path that
            // wasn't written.
            destination = zip; // where it already is; better than losing it
        }
        RevealQuietly(destination);
        return destination;
    }

    /// <summary>
    /// Failing to open the file manager is logged only; the bundle has already been written.
    /// </summary>
    private void RevealQuietly(string path)
    {
        try { ProcessHelper.RevealInFileManager(path); }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Diagnostics: couldn't show " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Shows the reason, the saved path and a button that opens the upload page.
    /// </summary>
    private Task ShowSavedInsteadAsync(string zipPath, string reason) =>
        _dialogService.ShowNoticeDialogAsync(
            "Bundle saved instead",
            reason + " It was saved here instead:" + Environment.NewLine + zipPath + Environment.NewLine +
            Environment.NewLine + "Upload it on Ignition or attach it to your bug report.",
            "OK", "Open the upload page", () => OpenUrl(DiagnosticsUploadPage));

    // Asks until the description has an acceptable length, showing what was typed each time.
    private async Task<string?> AskForDescriptionAsync()
    {
        // Example: "bad" trims to 3 characters, under the minimum, so a notice is shown and the
        // prompt reopens with "bad" filled in. Only cancelling or a valid length ends the loop.
        var description = "";
        while (true)
        {
            var entered = await _dialogService.ShowTextInputDialog(
                "What went wrong? Staff read this with the bundle.", description);
            if (entered == null) return null; // cancelled

            description = entered.Trim();
            if (description.Length >= DescriptionMin && description.Length <= DescriptionMax)
                return description;

            await _dialogService.ShowSimpleDialogAsync(
                description.Length < DescriptionMin
                    ? $"Say a bit more: at least {DescriptionMin} characters."
                    : $"That's too long. Keep it under {DescriptionMax} characters.");
        }
    }

    /// <summary>
    /// The dialog starts on the current folder or on the Steam folder. The pick must contain a dlc
    /// subfolder, and switching away from a folder already set asks for confirmation; on success
    /// the folder is stored and a full rescan requested.
    /// </summary>
    [RelayCommand]
    public async Task ChangeRsDir()
    {
        var current = !string.IsNullOrEmpty(AppSettings!.RsInstalledDir) ? AppSettings.RsInstalledDir : SteamExtensions.GetSteamDirectory();
        var result = await _dialogService.ShowOpenFolderDialogAsync("Select the Rocksmith 2014 folder", current);
        if (string.IsNullOrEmpty(result)) return;
        // A folder without a dlc subfolder is refused and nothing changes.
        if (!Directory.Exists(Path.Combine(result, "dlc")))
        {
            await _dialogService.ShowSimpleDialogAsync("Pick the folder that has a 'dlc' folder in it.");
            return;
        }

        // True only when a different folder, ignoring case, is already set. Example: none set
        // means no question; the same path in another case is stored again and rescanned without
        // asking.
        var willChange = !string.IsNullOrEmpty(AppSettings.RsInstalledDir) && !string.Equals(AppSettings.RsInstalledDir, result, StringComparison.OrdinalIgnoreCase);
        if (willChange)
        {
            // Inverted on purpose: confirming sets it to false so the code continues, and
            // cancelling sets it to true so the line below returns.
            willChange = !await _dialogService.ShowConfirmDialogAsync(
                $"Switch your main Rocksmith folder? This will rescan your library.",
                "Change folder", "Cancel", result, "Change Rocksmith folder");
        }
        if (willChange) return;

        AppSettings.RsInstalledDir = result;
        _logger.Log(LogLevel.Information, $"Rocksmith folder set to: {result}");
        // Requested after every accepted pick, including one that matches the current folder.
        RequestFullRescan();
    }

    /// <summary>
    /// Folders already in the list, ignoring case, are skipped. An added folder reloads the list
    /// rather than starting a full rescan, and the collection change is what saves it.
    /// </summary>
    [RelayCommand]
    public async Task AddAdditionalDlcDir()
    {
        var current = !string.IsNullOrEmpty(AppSettings!.RsInstalledDir) ? AppSettings.RsInstalledDir : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var result = await _dialogService.ShowOpenFolderDialogAsync("Select a folder to scan for CDLC", current);
        if (string.IsNullOrEmpty(result)) return;

        if (!AppSettings.AdditionalDlcDirectories.Any(d => string.Equals(d, result, StringComparison.OrdinalIgnoreCase)))
        {
            AppSettings.AdditionalDlcDirectories.Add(result);
            _logger.Log(LogLevel.Information, $"Added folder to scan: {result}");
            AppSettings.ToggleReload();
        }
    }

    /// <summary>
    /// Asks first; the rescan and log entry happen only when the folder was in the list and was
    /// removed.
    /// </summary>
    [RelayCommand]
    public async Task RemoveAdditionalDlcDir(string? dir)
    {
        var ok = await _dialogService.ShowConfirmDialogAsync(
            $"Stop scanning this folder? Songs in it leave your library. This will rescan your library.",
            "Remove folder", "Keep it", dir, "Remove folder", destructive: true);
        if (!ok) return;
        if (AppSettings!.AdditionalDlcDirectories.Remove(dir!))
        {
            _logger.Log(LogLevel.Information, $"Removed folder from scan: {dir}");
            RequestFullRescan();
        }
    }
    /// <summary>
    /// Mirror of the monitor service's running state; OnIsMonitoringChanged starts or stops the
    /// service unless SyncMonitoring is the one setting it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonitoringStatus))]
    private bool _isMonitoring;

    /// <summary>
    /// Raised along with IsMonitoring through NotifyPropertyChangedFor.
    /// </summary>
    public string MonitoringStatus => IsMonitoring ? "Running." : "Off. New downloads aren't picked up.";

    // Set while the toggle is brought in line with the service, so that doesn't start or stop it.
    private bool _syncingMonitoring;

    /// <summary>
    /// Reads the service's actual state back into the toggle inside the guard; with no service the
    /// toggle shows off.
    /// </summary>
    private void SyncMonitoring()
    {
        _syncingMonitoring = true;
        try
        {
            IsMonitoring = _folderMonitorService?.IsMonitoring ?? false;
        }
        finally
        {
            _syncingMonitoring = false;
        }
    }

    /// <summary>
    /// Runs when the user flips the toggle, not when SyncMonitoring updates it.
    /// </summary>
    partial void OnIsMonitoringChanged(bool value)
    {
        if (_syncingMonitoring) return;
        if (value) StartMonitoring(); else StopMonitoring();
    }

    /// <summary>
    /// Stores the preference, starts the service, then reads the real state back, so a service that
    /// didn't start leaves the toggle off.
    /// </summary>
    public void StartMonitoring()
    {
        AppSettings!.FolderMonitoringEnabled = true;
        _folderMonitorService?.StartMonitoring();
        SyncMonitoring();
    }

    /// <summary>
    /// Mirrors StartMonitoring: stores the preference, stops the service and reads the state back.
    /// </summary>
    public void StopMonitoring()
    {
        AppSettings!.FolderMonitoringEnabled = false;
        _folderMonitorService?.StopMonitoring();
        SyncMonitoring();
    }

    /// <summary>
    /// Starts in the downloads folder when it is set and exists, otherwise in the user profile.
    /// Folders that overlap the dlc folder are refused, and duplicates (ignoring case) are skipped.
    /// </summary>
    [RelayCommand]
    public async Task AddMonitoredFolder()
    {
        // Start where a download would be rather than on the app's own folder.
        var start = !string.IsNullOrEmpty(AppSettings!.DownloadsDir) && Directory.Exists(AppSettings.DownloadsDir)
            ? AppSettings.DownloadsDir
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var result = await _dialogService.ShowOpenFolderDialogAsync("Select a folder to watch", start);
        if (string.IsNullOrEmpty(result)) return;

        // A watched folder overlapping the dlc folder would move songs out of the library.
        if (FolderMonitorService.OverlapsFolder(result, AppSettings.Rs2DlcFolder))
        {
            await _dialogService.ShowSimpleDialogAsync(
                "That folder is, contains, or sits inside your dlc folder. Pick a folder outside it, such as your Downloads folder.");
            return;
        }

        // The collection change from Add reaches OnFolderListChanged, which requests the save.
        if (!AppSettings.MonitoredFolders.Any(d => string.Equals(d, result, StringComparison.OrdinalIgnoreCase)))
        {
            AppSettings.MonitoredFolders.Add(result);
            _logger.Log(LogLevel.Information, $"Added watched folder: {result}");
        }
    }

    /// <summary>
    /// Asks first; removal raises the collection change that saves the list.
    /// </summary>
    [RelayCommand]
    public async Task RemoveMonitoredFolder(string? folder)
    {
        var ok = await _dialogService.ShowConfirmDialogAsync("Stop watching this folder for new downloads? Files already moved stay where they are.", "Remove folder", "Keep it", folder, "Remove watched folder", destructive: true);
        if (!ok) return;
        AppSettings!.MonitoredFolders.Remove(folder!);
        _logger.Log(LogLevel.Information, $"Removed watched folder: {folder}");
    }

    /// <summary>
    /// The dialog starts on the current destination or, when none is set, on the dlc folder.
    /// </summary>
    [RelayCommand]
    public async Task BrowseMonitorDestination()
    {
        var current = !string.IsNullOrEmpty(AppSettings!.DlMonitorDestinationFolder) ? AppSettings.DlMonitorDestinationFolder : AppSettings.Rs2DlcFolder;
        var result = await _dialogService.ShowOpenFolderDialogAsync("Select where finished files go", current ?? "");
        if (!string.IsNullOrEmpty(result))
        {
            AppSettings.DlMonitorDestinationFolder = result;
            _logger.Log(LogLevel.Information, $"Monitor destination set to: {result}");
        }
    }

    /// <summary>
    /// Sets the destination to an empty string, which BrowseMonitorDestination treats as not set.
    /// </summary>
    [RelayCommand]
    private void ClearMonitorDestination() => AppSettings!.DlMonitorDestinationFolder = "";

    /// <summary>
    /// Only asks for navigation to the "Download Repair" page by name.
    /// </summary>
    [RelayCommand]
    private void OpenInbox() => _messenger.Send(new NavigateToPluginRequested("Download Repair"));

    // Where a file dialog should start for a path already in settings. Starting in the file's own
    // folder saves the user navigating there; one that's gone stale falls back to the dialog's default.
    private static string StartFolderOf(string? path)
    {
        // Example: a stored "C:\Tools\eof.exe" gives "C:\Tools" when that folder exists. A missing
        // folder, or an empty path, gives "".
        if (!string.IsNullOrEmpty(path))
        {
            var folder = Path.GetDirectoryName(path);
            if (folder != null && Directory.Exists(folder)) return folder;
        }
        return "";
    }

    /// <summary>
    /// Cancelling the dialog leaves the stored path as it is.
    /// </summary>
    [RelayCommand]
    private async Task BrowseEofPath()
    {
        // eof.exe is a .exe, like DLC Builder.
        var result = await _dialogService.ShowOpenFileDialogAsync("Select EOF (eof.exe)", ProgramFiles, StartFolderOf(AppSettings!.EofPath));
        // Only a non-empty result replaces the stored path.
        if (!string.IsNullOrEmpty(result)) AppSettings.EofPath = result;
    }

    /// <summary>
    /// Same pattern as BrowseEofPath, applied to DlcBuilderPath.
    /// </summary>
    [RelayCommand]
    private async Task BrowseDlcBuilderPath()
    {
        var result = await _dialogService.ShowOpenFileDialogAsync("Select DLC Builder (DLCBuilder.exe)", ProgramFiles, StartFolderOf(AppSettings!.DlcBuilderPath));
        if (!string.IsNullOrEmpty(result)) AppSettings.DlcBuilderPath = result;
    }

    /// <summary>
    /// Starts on the projects folder when it is set and exists, otherwise in Documents.
    /// </summary>
    [RelayCommand]
    private async Task BrowseProjectsFolder()
    {
        var current = !string.IsNullOrEmpty(AppSettings!.ProjectsFolder) && Directory.Exists(AppSettings.ProjectsFolder) ? AppSettings.ProjectsFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var result = await _dialogService.ShowOpenFolderDialogAsync("Select your projects folder", current);
        if (!string.IsNullOrEmpty(result)) AppSettings.ProjectsFolder = result;
    }

    /// <summary>
    /// Stored through NotificationPreferences under its key, with its default used when nothing has
    /// been stored.
    /// </summary>
    public bool PauseWhileRocksmith
    {
        get => NotificationPreferences.Get(AppSettings!, NotificationPreferences.PauseWhileRocksmithKey, NotificationPreferences.PauseWhileRocksmithDefault);
        set
        {
            // An unchanged value raises no notification and requests no save.
            if (PauseWhileRocksmith == value) return;
            NotificationPreferences.Set(AppSettings!, NotificationPreferences.PauseWhileRocksmithKey, value);
            OnPropertyChanged(nameof(PauseWhileRocksmith));
            RequestSave();
        }
    }

    /// <summary>
    /// Clears and rebuilds the rows from NotificationPreferences.Kinds against the current
    /// settings, then raises PauseWhileRocksmith, which reads the same preferences.
    /// </summary>
    private void LoadNotificationRows()
    {
        NotificationKinds.Clear();
        foreach (var kind in NotificationPreferences.Kinds)
            NotificationKinds.Add(new NotificationKindRow(kind, AppSettings!, RequestSave));
        OnPropertyChanged(nameof(PauseWhileRocksmith));
    }

    /// <summary>
    /// Opens the account's notification settings page through IgnitionSite.At.
    /// </summary>
    [RelayCommand]
    private void OpenIgnitionNotificationSettings() => OpenUrl(IgnitionSite.At("https://ignition4.calbetor.com/user/notifications"));

    // ===== Storage =====

    [ObservableProperty]
    private bool _isMeasuringStorage;

    /// <summary>
    /// Set by RefreshStorageSizes and UpdateStorageTotal; it also shows when measuring was
    /// cancelled or failed.
    /// </summary>
    [ObservableProperty]
    private string _storageTotalText = "Not measured yet";

    /// <summary>
    /// Runs each time the page comes to the front: it re-reads the login state, refreshes the
    /// folder warning, makes sure the storage groups exist, and measures only when no measurement
    /// has finished yet.
    /// </summary>
    public Task ActivateAsync()
    {
        // Re-read these each time the page comes to the top, since the plugin stays constructed.
        IsMonitoring = _folderMonitorService?.IsMonitoring ?? false;
        // The token store is the source of truth for the login state, as in OnIgnitionUserChanged.
        IsIgnitionLoggedIn = _ignitionToken?.GetToken() != null;

        RefreshRsDirWarning();
        EnsureStorageLocationsLoaded();
        // Measuring the folders walks their whole trees, which takes a while over a network
        // share or a Steam Deck's microSD card, so only do it once per session, and let the
        // user refresh it after cleaning something up.
        if (!_storageMeasured) RefreshStorageSizes();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels an in-flight <see cref="RefreshStorageSizes"/> measurement. Called when the user
    /// navigates away from the Settings tab.
    /// </summary>
    public void CancelStorageMeasurement()
    {
        // Just signal the token; the finally in the async method sets IsMeasuringStorage false
        // once the in-flight measurement actually exits.
        _storageCts?.Cancel();
    }

    /// <summary>
    /// Builds the storage groups once.
    /// </summary>
    public void EnsureStorageLocationsLoaded()
    {
        // Builds only when there is a storage service and no groups yet; RefreshStorageSizes
        // rebuilds on its own.
        if (_storageService == null || StorageGroups.Count > 0) return;

        RebuildStorageGroups();
    }

    /// <summary>
    /// (Re)builds the storage groups from the storage service's current locations, leaving out the
    /// ones that don't exist.
    /// </summary>
    private void RebuildStorageGroups()
    {
        // Rows are replaced with new objects, so sizes measured earlier are lost until the next
        // measurement.
        if (_storageService == null) return;
        StorageGroups.Clear();
        // Locations that don't exist are dropped; groups come in the order their category first
        // appears.
        foreach (var group in _storageService.BuildLocations().Where(l => l.Exists).GroupBy(l => l.Category))
            StorageGroups.Add(new StorageGroup(group.Key, [.. group]));
    }

    /// <summary>
    /// Removes rows whose size is exactly zero, then any group left without rows.
    /// </summary>
    private void PruneEmptyRows()
    {
        // Hide rows that measure zero, such as ones cleaning emptied out, and groups left empty.
        foreach (var group in StorageGroups.ToList())
        {
            // Rows not measured yet, with a null size, are kept; ToList lets rows be removed while
            // going through them.
            foreach (var location in group.Locations.Where(l => l.SizeBytes == 0).ToList())
                group.Locations.Remove(location);
            // Removing from StorageGroups is safe here because the loop runs over a copy of the
            // list.
            if (group.Locations.Count == 0) StorageGroups.Remove(group);
        }
    }

    /// <summary>
    /// Rebuilds the groups, then measures each row in turn, and finally prunes, totals and marks
    /// the session as measured. Cancellation and errors are reported in StorageTotalText.
    /// </summary>
    [RelayCommand]
    private async Task RefreshStorageSizes()
    {
        // A measurement already running is not restarted.
        if (_storageService == null || IsMeasuringStorage) return;

        // Rebuilt before the rows are listed, so the list below refers to the new row objects.
        RebuildStorageGroups(); // in case anything was cleaned out since it was last opened
        // Any earlier source is cancelled and disposed before the new one replaces it.
        _storageCts?.Cancel();
        _storageCts?.Dispose();
        _storageCts = new CancellationTokenSource();
        // The token is captured here, so a later replacement of _storageCts doesn't affect this
        // run.
        var token = _storageCts.Token;

        IsMeasuringStorage = true;
        StorageTotalText = "Measuring...";

        try
        {
            // Snapshot the full row list up front: iterating a live collection that's being
            // mutated isn't safe.
            var rows = StorageGroups.SelectMany(g => g.Locations).ToList();

            foreach (var row in rows)
            {
                // Checked before each row, and MeasureAsync also receives the token, so a cancel
                // stops between rows or during one.
                token.ThrowIfCancellationRequested();

                row.IsMeasuring = true;
                try
                {
                    row.SizeBytes = await StorageService.MeasureAsync(row.Path, token);
                }
                finally
                {
                    // Clears the row's busy flag even when measuring throws or is cancelled.
                    row.IsMeasuring = false;
                }
            }

            // Reached only when every row was measured.
            PruneEmptyRows();
            UpdateStorageTotal();
            _storageMeasured = true;
        }
        catch (OperationCanceledException)
        {
            // Rows already measured keep their sizes; _storageMeasured stays false.
            StorageTotalText = "Measurement cancelled";
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Storage: measuring failed: " + ex.Message);
            StorageTotalText = "Couldn't measure";
        }
        finally
        {
            // Cleared in every case, which lets the next refresh through the guard above.
            IsMeasuringStorage = false;
        }
    }

    /// <summary>
    /// Updates <see cref="StorageTotalText"/> from the "OBVERA data" / "All OBVERA data" row, which is
    /// the folder OBVERA's own footprint lives under.
    /// </summary>
    private void UpdateStorageTotal()
    {
        // Looks up the row by its exact category and name; when the row is missing or not measured
        // yet, the text reads "Not measured yet".
        var obveraData = StorageGroups
            .FirstOrDefault(g => g.Category == "OBVERA data")?
            .Locations.FirstOrDefault(l => l.Name == "All OBVERA data");

        // The pattern matches only a non-null size and binds it to bytes.
        StorageTotalText = obveraData?.SizeBytes is { } bytes
            ? $"OBVERA is using {StorageService.FormatSize(bytes)}"
            : "Not measured yet";
    }

    /// <summary>
    /// Confirms with the path, the expected space freed and any warning, then cleans, re-measures
    /// the location and the data total, and reports the bytes freed.
    /// </summary>
    [RelayCommand]
    private async Task CleanStorage(StorageLocation? location)
    {
        // Does nothing without a storage service, a location, or a location that allows cleaning.
        if (_storageService == null || location == null || !location.CanClean) return;

        // The location's own warning is shown after a blank line when it has one.
        var warning = string.IsNullOrWhiteSpace(location.CleanWarning) ? string.Empty : Environment.NewLine + Environment.NewLine + location.CleanWarning;
        // Added only for a measured size above zero; a null or zero size adds nothing.
        var sizeNote = location.SizeBytes is > 0 ? $" This will free about {StorageService.FormatSize(location.SizeBytes.Value)}." : string.Empty;
        var ok = await _dialogService.ShowConfirmDialogAsync(
            $"Clean \"{location.Name}\"?{Environment.NewLine}{Environment.NewLine}{location.Path}{sizeNote}{warning}",
            "Clean", "Cancel", null, "Clean storage", destructive: true);
        if (!ok) return;

        try
        {
            // Returns the number of bytes removed, which chooses the message below.
            var freed = await _storageService.CleanAsync(location);
            // Measured without a cancellation token, so it is not stopped by leaving the tab.
            location.SizeBytes = await StorageService.MeasureAsync(location.Path);
            // A location cleaned down to zero disappears from the panel here.
            PruneEmptyRows();

            // Update OBVERA data folder size to reflect cleaned files
            await RefreshObveraRootSizeAsync();

            // Zero bytes freed gives "Nothing to clean" instead of a freed amount.
            await (freed > 0
                ? _dialogService.ShowSimpleDialogAsync($"Freed {StorageService.FormatSize(freed)} from {location.Name}.")
                : _dialogService.ShowSimpleDialogAsync("Nothing to clean in " + location.Name + "."));
        }
        catch (Exception ex)
        {
            // Any failure while cleaning, re-measuring or showing the result is logged and shown
            // here once.
            _logger.Log(LogLevel.Error, $"Storage: cleaning {location.Name} failed: {ex.Message}");
            await _dialogService.ShowSimpleDialogAsync("Couldn't clean " + location.Name + ":\n" + ex.Message);
        }
    }

    /// <summary>
    /// Re-measures the OBVERA data row and updates the "All OBVERA data" location in the storage panel
    /// to reflect files just removed by a clean operation.
    /// </summary>
    private async Task RefreshObveraRootSizeAsync()
    {
        // Found by the same exact category and name as in UpdateStorageTotal.
        var obveraData = StorageGroups
            .FirstOrDefault(g => g.Category == "OBVERA data")?
            .Locations.FirstOrDefault(l => l.Name == "All OBVERA data");
        // Nothing to update when that row is missing or was pruned.
        if (obveraData == null) return;

        // No try/catch of its own: CleanStorage is this method's only caller, and it already
        // wraps the whole sequence, so a failure here is logged and reported exactly once there.
        obveraData.SizeBytes = await StorageService.MeasureAsync(obveraData.Path);

        // Refreshes the headline total from the new size.
        UpdateStorageTotal();
    }

    /// <summary>
    /// A path that is a file is shown selected in the file manager; anything else is opened as a
    /// folder.
    /// </summary>
    [RelayCommand]
    private void OpenStorageLocation(StorageLocation? location)
    {
        if (location == null) return;
        try
        {
            // File.Exists is false for directories, so folder rows take the OpenFolder branch.
            if (File.Exists(location.Path)) ProcessHelper.RevealInFileManager(location.Path);
            else ProcessHelper.OpenFolder(location.Path);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $"Storage: couldn't open {location.Path}: {ex.Message}");
        }
    }

    /// <summary>
    /// The two states the autosaver's Saved event can report; Failed turns SaveFailed on.
    /// </summary>
    internal enum SaveStatus
    {
        Saved,
        Failed
    }
}
