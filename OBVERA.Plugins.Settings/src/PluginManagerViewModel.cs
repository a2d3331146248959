using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Entities;
using OBVERA.Core.Messages;
using OBVERA.LocalTools.Plugins;
using OBVERA.UserInterface;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// Backs the plugin list on the Plugins tab. One long list of every plugin OBVERA
/// knows about - the ones that ship with OBVERA and the ones you've added yourself -
/// each with an on/off switch and (for the dropped-in ones) install, remove and
/// update controls. Toggling a switch or moving a row takes effect the next time
/// OBVERA starts.
/// </summary>
internal partial class PluginManagerViewModel : ViewModelBase, IActivatable
{
    // ── Services / data (set by the constructor) ────────────────────────────
    private readonly ILoggingService _logger;
    private readonly IDialogService _dialogService;
    private readonly IMessenger _messenger;
    private readonly AppSettings _appSettings;
    private readonly IReadOnlyDictionary<string, string> _pluginSourcePaths;
    private readonly PluginInstallerService _installerService;
    private readonly PluginUpdateService _updates;

    // ── Catalog / restart state ─────────────────────────────────────────────
    [ObservableProperty] private string installUrl = "";
    [ObservableProperty] private string catalogStatus = "";
    [ObservableProperty] private bool isCheckingCatalog;
    [ObservableProperty] private bool hasCheckedCatalog;
    [ObservableProperty] private bool signInNeeded;
    [ObservableProperty] private int restartCount;
    [ObservableProperty] private bool catalogFailed;
    [ObservableProperty] private string catalogProblem = "";

    public bool ShowAvailable => HasCheckedCatalog || CatalogFailed;
    public bool HasCatalogRows => CatalogRows.Count > 0;
    public bool IsRestartNeeded => RestartCount > 0;
    public string RestartMessage => RestartCount == 1
        ? "Restart OBVERA to finish 1 plugin change."
        : $"Restart OBVERA to finish {RestartCount} plugin changes.";

    /// <summary>True when auto-update is forced on.</summary>
    public bool IsAutoUpdateForced => PluginUpdateService.AutoUpdateForced;

    [RelayCommand]
    private void RestartApp()
    {
        _messenger.Send(new RestartRequested());
    }

    /// <summary>Whether plugins get updated automatically. Always on (and not settable) while auto-update is forced.</summary>
    public bool AutoUpdateEnabled
    {
        // While forced the setting reads as on no matter what is stored; without settings it
        // defaults to on.
        get => IsAutoUpdateForced ? true : (_appSettings?.AutoUpdatePlugins ?? true);
        set
        {
            // Writes are dropped while forced, so the stored preference survives for when forcing
            // is lifted.
            if (IsAutoUpdateForced || _appSettings == null) return;
            _appSettings.AutoUpdatePlugins = value;
            _appSettings.SaveSettingsToFile();
            OnPropertyChanged(nameof(AutoUpdateEnabled));
        }
    }

    /// <summary>Sideloading is not offered in this build.</summary>
    public bool ShowSideload => false;

    /// <summary>
    /// Every plugin OBVERA knows about, built-in and user-installed - one list, in the
    /// stored order (user plugins default to the end). The enabled flags live in AppSettings.
    /// </summary>
    public ObservableCollection<PluginEntry> PluginEntries { get; } = new();

    /// <summary>
    /// The other published user plugins OBVERA doesn't have yet (the update list minus
    /// anything already in the list above), each with an Install or Update button.
    /// Filled in once the catalog check has run.
    /// </summary>
    public ObservableCollection<CatalogRow> CatalogRows { get; } = new();

    /// <summary>
    /// Parameterless constructor leaves every service null and the lists empty.
    /// </summary>
    public PluginManagerViewModel() { }

    public PluginManagerViewModel(
        ILoggingService logger,
        IDialogService dialogService,
        IMessenger messenger,
        AppSettings appSettings,
        IReadOnlyList<IPlugin> allPlugins,
        IReadOnlyDictionary<string, string> pluginSourcePaths,
        PluginInstallerService? installerService = null,
        PluginUpdateService? updates = null)
    {
        _logger = logger;
        _dialogService = dialogService;
        _messenger = messenger;
        _appSettings = appSettings;
        _pluginSourcePaths = pluginSourcePaths;
        // Both services are optional; the null-forgiving operator only hides the warning, and
        // every use checks for null first.
        _installerService = installerService!;
        _updates = updates!;

        PopulatePluginEntries(allPlugins);

        if (_updates != null)
        {
            // Changed may fire off the UI thread; posting to the dispatcher keeps the bound
            // collections and properties updated on the UI thread only.
            _updates.Changed += (_, _) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(SyncFromUpdates);
            // Syncs once now so the tab reflects any check that already ran before this view model
            // existed.
            SyncFromUpdates();
        }
    }

    /// <summary>
    /// Called when the Plugins tab appears: starts the catalog check unless one
    /// has already run or is still running.
    /// </summary>
    public Task ActivateAsync()
    {
        // Only starts a check when none has finished and none is in flight, so reopening the tab
        // doesn't trigger repeat checks. The task is not awaited; progress arrives through
        // Changed.
        if (_updates is { HasChecked: false, IsChecking: false })
            _updates.CheckAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Refreshes the list from the update service: per-row update info and the
    /// "available" list.
    /// </summary>
    private void SyncFromUpdates()
    {
        if (_updates == null) return;

        IsCheckingCatalog = _updates.IsChecking;
        CatalogStatus = _updates.Status;
        HasCheckedCatalog = _updates.HasChecked;
        SignInNeeded = _updates.SignInNeeded;
        RestartCount = _updates.RestartCount;
        // Counts as failed only when no check is running and none has succeeded, and there is
        // something to report: either a sign-in is needed or the service left a non-empty status.
        CatalogFailed = !_updates.HasChecked && !_updates.IsChecking
                        && (_updates.SignInNeeded || _updates.Status.Length > 0);
        CatalogProblem = !CatalogFailed ? "" : _updates.SignInNeeded
            ? "The plugin list needs an Ignition sign-in. Sign in from the account menu, then retry."
            : _updates.Status + " Check your internet connection, then retry.";
        // ShowAvailable is computed from HasCheckedCatalog and CatalogFailed, so it must be raised
        // by hand after both are set.
        OnPropertyChanged(nameof(ShowAvailable));

        // Case-insensitive, first item wins: a second catalog item with the same id in another
        // letter case is ignored when matching rows.
        var catalog = new Dictionary<string, PluginCatalogItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _updates.Items)
            catalog.TryAdd(item.Entry.Id, item);

        var shownIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every list row is refreshed, including ones with no catalog match, which get a null
        // Catalog so a stale Update button disappears.
        foreach (var e in PluginEntries)
        {
            shownIds.Add(e.Id);
            e.Catalog = catalog.GetValueOrDefault(e.Id);
            e.RestartPending = _updates.IsRestartNeeded(e.Id);
        }

        // Rebuilt from scratch on each change. A catalog item already shown as a list row is
        // skipped, as is one marked NotInstalled.
        CatalogRows.Clear();
        foreach (var item in _updates.Items)
        {
            // Only catalog rows that aren't already in the list above.
            if (shownIds.Contains(item.Entry.Id)) continue;
            if (item.Availability == PluginAvailability.NotInstalled) continue;
            CatalogRows.Add(new CatalogRow(item, _updates.IsRestartNeeded(item.Entry.Id)));
        }
        // Both HasCatalogRows and the restart properties are computed, so they need explicit
        // notifications after the rows and RestartCount change.
        OnPropertyChanged(nameof(HasCatalogRows));
        OnPropertyChanged(nameof(IsRestartNeeded));
        OnPropertyChanged(nameof(RestartMessage));
    }

    [RelayCommand]
    private async Task CheckForPluginUpdates()
    {
        if (_updates == null)
        {
            await _dialogService.ShowSimpleDialogAsync("Plugin updates aren't available in this build.");
            return;
        }
        await _updates.CheckAsync();
    }

    [RelayCommand]
    private Task UpdatePlugin(PluginEntry? entry) =>
        entry?.Catalog != null ? Install(entry.Catalog) : Task.CompletedTask;

    [RelayCommand]
    private Task InstallCatalogPlugin(CatalogRow? row) =>
        row != null ? Install(row.Item) : Task.CompletedTask;

    /// <summary>Confirm, then install/update from the catalog.</summary>
    private async Task Install(PluginCatalogItem item)
    {
        if (_updates == null) return;
        if (!item.CanInstall)
        {
            await _dialogService.ShowSimpleDialogAsync(
                item.Availability == PluginAvailability.RequiresNewerApp
                    ? "'" + item.Name + "' needs a newer version of OBVERA. The app updates itself; this will be installable after it has."
                    : "'" + item.Name + "' has nothing to install.");
            return;
        }

        var verb = item.IsInstalled ? "Update" : "Install";
        // Installed version is shown as-is; only a fresh install gets a "v" prefix on the offered
        // version.
        var versions = item.InstalledVersion != null
            ? item.InstalledVersion + " -> " + item.OfferedVersion
            : "v" + item.OfferedVersion;
        if (!await _dialogService.ShowYesNoDialogAsync(
                verb + " '" + item.Name + "' (" + versions + ")?",
                string.IsNullOrWhiteSpace(item.Entry.Description) ? null : item.Entry.Description))
            return;

        var result = await _updates.InstallAsync(item);
        if (!result.Success)
            await _dialogService.ShowSimpleDialogAsync(verb + " failed: " + result.Message);
    }

    /// <summary>
    /// Remove one of the published user plugins straight off the Plugins tab.
    /// The removal happens on the next OBVERA start.
    /// </summary>
    [RelayCommand]
    private async Task UninstallCatalogPlugin(CatalogRow? row)
    {
        // Only rows whose item is installed can be removed; anything else is a no-op.
        if (row?.Item.IsInstalled != true || _updates == null) return;
        if (!await _dialogService.ShowConfirmDialogAsync(
                "Remove '" + row.Name + "'?", "Remove", "Keep it", null,
                "Remove plugin", destructive: true))
            return;
        var id = row.Item.Entry.Id;
        // Uninstall is synchronous, so it runs off the UI thread; the id is copied first so the
        // closure doesn't read the row.
        if (!await Task.Run(() => _updates.Uninstall(id)))
            await _dialogService.ShowSimpleDialogAsync(
                "Couldn't remove '" + row.Name + "'. See the log for details.");
    }

    /// <summary>
    /// Load every plugin OBVERA knows about (built-in + installed), ordered by the
    /// stored order (plugins not listed in PluginStates yet use their own default
    /// order), minus the Settings and Plugins plugins, which have no list row of
    /// their own.
    /// </summary>
    private void PopulatePluginEntries(IReadOnlyList<IPlugin> allPlugins)
    {
        var states = _appSettings.PluginStates;
        var entries = allPlugins
            .Where(p => p.Label != "Settings"
                     && p.Label != "Plugins")
            .Select(p =>
            {
                // Matched by label, case-sensitive; a plugin with no stored state defaults to
                // enabled and to its own Order.
                var state = states.FirstOrDefault(s => s.Label == p.Label);
                // A plugin counts as built-in unless its source path is known and lies under the
                // plugins folder, so a plugin with no recorded path is treated as built-in and
                // cannot be uninstalled.
                var isBuiltIn = !_pluginSourcePaths.TryGetValue(p.Label, out var src)
                                || !src.StartsWith(Core.Constants.PluginsFolder, StringComparison.OrdinalIgnoreCase);
                return new PluginEntry
                {
                    Plugin = p,
                    IsBuiltIn = isBuiltIn,
                    Enabled = state?.Enabled ?? true,
                    DisplayOrder = state?.DisplayOrder ?? p.Order
                };
            })
            .OrderBy(e => e.DisplayOrder)
            .ToList();

        PluginEntries.Clear();
        foreach (var e in entries)
        {
            e.PropertyChanged += OnPluginEntryPropertyChanged;
            PluginEntries.Add(e);
        }
    }

    /// <summary>
    /// When a plugin's "enable at next startup" toggle changes, persist the
    /// change immediately and send a PluginConfigChanged message. The change
    /// doesn't actually take effect until the next full startup.
    /// </summary>
    private void OnPluginEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the Enabled switch is persisted here; other property changes, such as Catalog or
        // RestartPending from a sync, must not write settings.
        if (e.PropertyName == nameof(PluginEntry.Enabled))
        {
            SyncStatesToAppSettings();
            _messenger.Send(new PluginConfigChanged());
        }
    }

    /// <summary>
    /// Moves the plugin up one row in the list. The ordering takes effect the next
    /// time OBVERA starts.
    /// </summary>
    [RelayCommand]
    private void MovePluginUp(PluginEntry? entry)
    {
        int index = PluginEntries.IndexOf(entry);
        // Index is -1 for a null or unknown entry and 0 for the top row; both leave the list as it
        // is.
        if (index <= 0)
            return;

        PluginEntries.Move(index, index - 1);
        // Renumbering after the move makes every DisplayOrder match its row, 0-based, before the
        // order is saved. For example, moving row 3 up to row 2 stores 2 for it and 3 for the row
        // it passed.
        ReindexDisplayOrders();
        SyncStatesToAppSettings();
        _messenger.Send(new PluginConfigChanged());
    }

    /// <summary>
    /// Moves the plugin down one row in the list. The ordering takes effect the next
    /// time OBVERA starts.
    /// </summary>
    [RelayCommand]
    private void MovePluginDown(PluginEntry? entry)
    {
        int index = PluginEntries.IndexOf(entry);
        // Rejects entries that aren't in the list and the last row.
        if (index < 0 || index >= PluginEntries.Count - 1)
            return;

        PluginEntries.Move(index, index + 1);
        ReindexDisplayOrders();
        SyncStatesToAppSettings();
        _messenger.Send(new PluginConfigChanged());
    }

    [RelayCommand]
    private async Task InstallPlugin()
    {
        // Sideloading is switched off through ShowSideload, so this command returns at once
        // whenever that is false.
        if (!ShowSideload || _installerService == null) return;

        var filters = new FilePickerFileType("Plugin Files")
        {
            Patterns = ["*.dll", "*.zip"]
        };

        var file = await _dialogService.ShowOpenFileDialogAsync("Select Plugin (DLL or ZIP)", filters);
        if (string.IsNullOrEmpty(file)) return;

        var result = await _installerService.InstallFromFileAsync(file);
        if (result.Success) _updates?.NoteExternalChange(result.Id); // provenance: sideloaded, not app-updated
        await _dialogService.ShowSimpleDialogAsync(result.Success ? result.Message : "Install failed: " + result.Message);
    }

    [RelayCommand]
    private async Task InstallFromUrl()
    {
        if (!ShowSideload || _installerService == null) return;

        if (string.IsNullOrWhiteSpace(InstallUrl))
        {
            await _dialogService.ShowSimpleDialogAsync("Please enter a URL.");
            return;
        }

        var result = await _installerService.InstallFromUrlAsync(InstallUrl.Trim());
        if (result.Success)
        {
            InstallUrl = "";
            _updates?.NoteExternalChange(result.Id); // provenance: sideloaded, not app-updated
        }
        await _dialogService.ShowSimpleDialogAsync(result.Success ? result.Message : "Install failed: " + result.Message);
    }

    [RelayCommand]
    private async Task UninstallPlugin(PluginEntry? entry)
    {
        if (entry == null || entry.IsBuiltIn) return;

        if (!await _dialogService.ShowConfirmDialogAsync("Remove '" + entry.Plugin.Label + "'? It will be removed when OBVERA restarts.", "Remove", "Keep it", null, "Remove plugin", destructive: true))
            return;

        var id = entry.Id;
        var updates = _updates;
        var installer = _installerService;
        // Prefers the update service so it can track the pending removal, and falls back to the
        // installer. With neither service present the result is false.
        var ok = await Task.Run(() =>
            (updates != null ? updates.Uninstall(id) : installer?.Uninstall(id) == true));
        if (!ok)
        {
            await _dialogService.ShowSimpleDialogAsync("Couldn't remove '" + entry.Plugin.Label + "'. See the log for details.");
            return;
        }

        // Drop it from the persisted state
        _appSettings.PluginStates.RemoveAll(s => s.Label == entry.Plugin.Label);
        entry.IsRemoved = true;
        entry.RestartPending = true;
        _appSettings.SaveSettingsToFile();
        _logger.Log(LogLevel.Information, $"Plugin '{entry.Plugin.Label}' marked for removal on restart.");
    }

    // ── List bookkeeping ────────────────────────────────────────────────────

    /// <summary>Renumbers every entry to its current position in the list, 0-based.</summary>
    private void ReindexDisplayOrders()
    {
        for (var i = 0; i < PluginEntries.Count; i++)
            PluginEntries[i].DisplayOrder = i;
    }

    /// <summary>
    /// Writes the list back to AppSettings.PluginStates (so it survives restarts),
    /// keeping the stored state of anything that wasn't loaded this run.
    /// </summary>
    private void SyncStatesToAppSettings()
    {
        // Rows whose plugin was not loaded this run keep their stored state untouched; only rows
        // for loaded plugins are rewritten. Removed entries are left out of both halves, so an
        // uninstalled plugin's state disappears from settings.
        var loaded = PluginEntries.Select(e => e.Plugin.Label).ToHashSet(StringComparer.Ordinal);
        var preserved = _appSettings.PluginStates.Where(s => !loaded.Contains(s.Label));

        // Preserved states come first, then the list in its current order. Order in the stored
        // list does not matter on load because entries are sorted by DisplayOrder there.
        _appSettings.PluginStates = preserved
            .Concat(PluginEntries.Where(e => !e.IsRemoved)
                .Select(e => new PluginState
                {
                    Label = e.Plugin.Label,
                    Enabled = e.Enabled,
                    DisplayOrder = e.DisplayOrder
                }))
            .ToList();
        _appSettings.SaveSettingsToFile();
    }
}
