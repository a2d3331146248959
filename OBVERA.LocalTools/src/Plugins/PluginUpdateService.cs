using OBVERA.Core;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// Checks the plugin catalog, installs and removes plugins, and keeps track
/// of what is waiting for a restart. A check and an install are separate:
/// the app checks on a timer, and installs happen when asked or when
/// auto-update is on.
/// </summary>
public class PluginUpdateService {

    /// <summary>
    /// How stale the catalog in hand may get before an install re-reads it.
    /// </summary>
    internal TimeSpan LinkLifetime { get; set; } = TimeSpan.FromMinutes(10);

    private readonly PluginCatalogService _catalog;
    private readonly PluginInstallerService _installer;
    private readonly PluginLoadState _loadState;
    private readonly AppSettings _settings;
    private readonly ILoggingService _logger;
    private readonly string _appVersion;

    private Timer? _timer;
    private PluginCatalog? _lastCatalog;
    private DateTime _fetchedAtUtc;

    internal string AppVersion => _appVersion;

    public PluginUpdateService(PluginCatalogService catalog,
        PluginInstallerService installer,
        PluginLoadState loadState,
        AppSettings settings,
        ILoggingService logger)
        : this(catalog, installer, loadState, settings, logger, appVersion: null) { }

    internal PluginUpdateService(PluginCatalogService catalog,
        PluginInstallerService installer,
        PluginLoadState loadState,
        AppSettings settings,
        ILoggingService logger,
        string? appVersion) {
        _catalog = catalog;
        _installer = installer;
        _loadState = loadState;
        _settings = settings;
        _logger = logger;
        // Falls back to the assembly's major.minor.build, then to "0.0.0" when the assembly has no
        // version, so resolving always compares against something.
        _appVersion = appVersion ?? typeof(PluginUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>How often the app rechecks on its own.</summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// One check or install at a time: two concurrent runs would interleave
    /// writes to Items and to the blocklist file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Plugin ids installed, changed or removed this session. Their change
    /// only takes effect after a restart.
    /// </summary>
    private readonly HashSet<string> _changedThisSession = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The resolved list, sorted by name. It is replaced on every resolve, so read it rather than cache it.</summary>
    public IReadOnlyList<PluginCatalogItem> Items { get; private set; } = Array.Empty<PluginCatalogItem>();

    public bool IsChecking { get; private set; }

    /// <summary>
    /// True once a check has succeeded, and stays true through later ones -
    /// so "Items" is empty because there is nothing to update rather than
    /// because nobody has tried.
    /// </summary>
    public bool HasChecked { get; private set; }

    /// <summary>A short description of the last check or install.</summary>
    public string Status { get; private set; } = "";

    /// <summary>True when the last catalog fetch reported that a sign-in is needed.</summary>
    public bool SignInNeeded { get; private set; }

    /// <summary>Raised after a check, install or uninstall.</summary>
    public event EventHandler? Changed;

    /// <summary>True when the release policy forces plugin auto-update.</summary>
    public static bool AutoUpdateForced => OBVERA.Core.Policy.ReleasePolicy.ForcePluginAutoUpdate;

    /// <summary>
    /// True when updates found by a check are installed right away, either
    /// because the policy forces it or because the user turned it on.
    /// </summary>
    public bool AutoUpdateEnabled => AutoUpdateForced || _settings.AutoUpdatePlugins;

    public void Start(TimeSpan firstCheck) {
        if (_timer is not null) {
            return;
        }
        // The discard keeps the timer callback from awaiting; CheckAsync catches its own failures,
        // so nothing escapes onto the timer thread.
        _timer = new Timer(_ => _ = CheckAsync(), null, firstCheck, RecheckInterval);
    }

    // ---------------------------------------------------------------- check

    public async Task CheckAsync(CancellationToken ct = default) {
        // A zero wait means a tick that arrives while an install or another check holds the gate
        // is dropped rather than queued; the next tick retries.
        if (!await _gate.WaitAsync(TimeSpan.Zero, ct)) {
            return;
        }
        try {
            IsChecking = true;
            Status = "Checking...";
            RaiseChanged();

            PluginCatalogFetch fetched = await _catalog.FetchCatalogAsync(ct);
            // Set before the null check so a failed fetch still reports that a sign-in is needed.
            SignInNeeded = fetched.SignInNeeded;

            if (fetched.Catalog is null) {
                Status = fetched.Problem ?? "Couldn't read the plugin catalog.";
                // The earlier Items, catalog and HasChecked stay as they were; only Status
                // changes.
                return;
            }

            _lastCatalog = fetched.Catalog;
            _fetchedAtUtc = DateTime.UtcNow;
            HasChecked = true;

            // Saved before resolving so the folder's blocklist matches the catalog the new list
            // was built from, even if the save itself only logs.
            SaveBlocklist(fetched.Catalog.Blocked);
            Resolve();

            if (AutoUpdateEnabled) {
                // ToList takes a copy because each install is followed by Resolve calls that
                // replace Items.
                foreach (PluginCatalogItem item in Items
                             .Where(i => i.Availability == PluginAvailability.UpdateAvailable)
                             .ToList()) {
                    PluginInstallerService.InstallResult result = await InstallCoreAsync(item, ct);
                    _logger.Log(result.Success ? LogLevel.Information : LogLevel.Warning,
                        $"Plugin auto-update {item.Entry.Id} -> {item.OfferedVersion}: {result.Message}");
                }
                // A second resolve picks up the versions just installed, so they show as pending
                // rather than still offering an update.
                Resolve();
            }

            Status = Summarize();
            _logger.Log(LogLevel.Information, $"Plugin catalog checked: {Status}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            Status = "";
        }
        catch (Exception ex) {
            // A failed check reports and keeps the list it had. Throwing
            // out of the timer would take the process down with it.
            Status = $"Check failed: {ex.Message}";
            _logger.Log(LogLevel.Warning, $"Plugin check failed: {ex.Message}");
        }
        finally {
            IsChecking = false;
            _gate.Release();
            RaiseChanged();
        }
    }

    /// <summary>Downloads, verifies and installs one version of a plugin.</summary>
    public async Task<PluginInstallerService.InstallResult> InstallAsync(PluginCatalogItem item, CancellationToken ct = default) {
        if (!item.CanInstall) {
            string why = item.Availability == PluginAvailability.RequiresNewerApp
                ? $"{item.Name} needs a newer version of OBVERA. The app updates itself; try again after it has."
                : $"{item.Name} has nothing to install.";
            return new PluginInstallerService.InstallResult(false, why, null, null, false);
        }

        // Unlike a check, an install waits its turn, so a request made during a timer check still
        // runs afterwards.
        await _gate.WaitAsync(ct);
        try {
            // The catalog may be hours old, and its download link with it.
            // Re-read first, or "Download" can fail for no reason the user
            // can act on.
            item = await RefreshIfStaleAsync(item, ct);
            // The refreshed catalog may no longer offer this version, or may now block it.
            if (!item.CanInstall) {
                return new PluginInstallerService.InstallResult(false, $"{item.Name} has nothing to install.", null, null, false);
            }

            PluginInstallerService.InstallResult result = await InstallCoreAsync(item, ct);
            Resolve();
            Status = Summarize();
            return result;
        }
        finally {
            _gate.Release();
            RaiseChanged();
        }
    }

    /// <summary>Removes a plugin. The copy already loaded keeps working until the next start.</summary>
    public bool Uninstall(string id) {
        // Runs outside the gate, so it can overlap a check; only the session set is locked.
        bool removed = _installer.Uninstall(id);
        if (removed && Directory.Exists(
                PluginStore.FolderFor(_installer.PluginsFolder, id))) {
            // The folder is still there, so the removal finishes on restart.
            MarkChanged(id);
        } else if (removed) {
            // Gone for good: it is neither installed nor pending and must
            // not stay "updated".
            lock (_changedThisSession) {
                _changedThisSession.Remove(id);
            }
        }
        Resolve();
        RaiseChanged();
        return removed;
    }

    /// <summary>
    /// Records that the plugin folder changed from outside this service,
    /// and re-reads it. Do not call this on something that did not change
    /// the folder.
    /// </summary>
    public void NoteExternalChange(string? id) {
        if (!string.IsNullOrEmpty(id)) {
            MarkChanged(id);
        }
        Resolve();
        RaiseChanged();
    }

    // -------------------------------------------------------------- resolve

    /// <summary>
    /// Re-reads the catalog when the one on hand is old enough that its
    /// link may be near expiry. Returns the freshly resolved equivalent
    /// of <paramref name="item"/> when there is one, otherwise the item
    /// it was given.
    /// </summary>
    private async Task<PluginCatalogItem> RefreshIfStaleAsync(PluginCatalogItem item, CancellationToken ct) {
        // _fetchedAtUtc starts at DateTime.MinValue, so an install before any successful check
        // always re-reads.
        if (DateTime.UtcNow - _fetchedAtUtc < LinkLifetime) {
            return item;
        }

        // A failed refresh loses nothing - the held catalog still resolves.
        PluginCatalogFetch fetched = await _catalog.FetchCatalogAsync(ct);
        if (fetched.Catalog is null) {
            return item;
        }

        _lastCatalog = fetched.Catalog;
        _fetchedAtUtc = DateTime.UtcNow;
        SaveBlocklist(fetched.Catalog.Blocked);
        Resolve();

        // Matched by id ignoring case, the same comparison the rest of the service uses for plugin
        // ids.
        return Items.FirstOrDefault(i => i.Entry.Id.Equals(item.Entry.Id, StringComparison.OrdinalIgnoreCase))
               ?? item;
    }

    /// <summary>Installs one version - no catalog re-read, no re-resolve.</summary>
    private async Task<PluginInstallerService.InstallResult> InstallCoreAsync(PluginCatalogItem item, CancellationToken ct) {
        if (item.Release is null || string.IsNullOrEmpty(item.DownloadUrl)) {
            return new PluginInstallerService.InstallResult(false, "No download available.", null, null, false);
        }

        PluginInstallerService.InstallResult result = item.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? await _installer.InstallFromUrlAsync(item.DownloadUrl, item.Release.Sha256, ct)
            : await _installer.InstallFromFileAsync(item.DownloadUrl, item.Release.Sha256);

        if (result.Success) {
            // Only a successful install is recorded; a failed one leaves the restart count
            // unchanged.
            MarkChanged(item.Entry.Id);
        }

        return result;
    }

    private void MarkChanged(string id) {
        // Locked because the timer check, user installs and uninstalls can reach this set from
        // different threads.
        lock (_changedThisSession) {
            _changedThisSession.Add(id);
        }
    }

    private void SaveBlocklist(IReadOnlyList<PluginBlock> blocked) {
        try {
            PluginBlocklist.Save(PluginBlocklist.PathFor(_installer.PluginsFolder), blocked);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // A folder that cannot be written is logged, not fatal.
            _logger.Log(LogLevel.Warning, $"Couldn't save the plugin blocklist: {ex.Message}");
        }
    }

    /// <summary>Applies the author's block list, the folder and this run's load record.</summary>
    private void Resolve() {
        // Nothing is resolved until a catalog has been read once, so Items stays empty until then.
        if (_lastCatalog is null) {
            return;
        }

        string folder = _installer.PluginsFolder;
        IReadOnlyList<InstalledPlugin> installed = PluginStore.Scan(folder);

        // ToDictionary throws on a duplicate id, so two installed folders whose ids differ only by
        // case would make the resolve fail.
        Dictionary<string, PluginCheck> checks = installed.ToDictionary(
            p => p.Id,
            p => PluginTrust.Check(p, _lastCatalog.Blocked,
                _installer.RequireSignature, _installer.SigningKeys),
            StringComparer.OrdinalIgnoreCase);

        IReadOnlyList<PluginCatalogItem> resolved = _catalog.Resolve(_lastCatalog, new PluginResolveContext {
            Installed = installed.ToDictionary(
                p => p.Id,
                p => checks[p.Id].Version ?? "0.0.0",
                StringComparer.OrdinalIgnoreCase),
            Incompatible = installed.Where(p => !p.ApiSupported).Select(p => p.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase),
            // Only the reasons the catalog cannot know: an author's block
            // or an unsigned file.
            Refused = checks
                .Where(c => c.Value.Refusal is PluginRefusal.NotSigned or PluginRefusal.Blocked)
                .ToDictionary(c => c.Key, c => c.Value.Reason,
                    StringComparer.OrdinalIgnoreCase),
            Pending = PluginStore.Pending(folder),
            BuiltIn = _loadState.BuiltIn,
            AppVersion = _appVersion
        });

        // Replaced in one assignment, so a reader holds either the old list or the new one, never
        // a half-built one.
        Items = resolved
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // --------------------------------------------------------------- counts

    /// <summary>There is a newer version.</summary>
    public int UpdateCount => Items.Count(i => i.Availability == PluginAvailability.UpdateAvailable);

    /// <summary>
    /// Plugins waiting for a restart. Counts plugins, not changes - updating
    /// one twice still waits for one restart.
    /// </summary>
    public int RestartCount => RestartIds().Count;

    /// <summary>
    /// Everything that needs attention: an update to install or a restart
    /// to make.
    /// </summary>
    public int AttentionCount => UpdateCount + RestartCount;

    /// <summary>True when the plugin's change only takes effect after the app starts again.</summary>
    public bool IsRestartNeeded(string id) => RestartIds().Contains(id);

    /// <summary>The plugins waiting for a restart - each once, however often they were changed.</summary>
    private HashSet<string> RestartIds() {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        lock (_changedThisSession) {
            ids.UnionWith(_changedThisSession);
        }

        // Catches the manual cases too - dropping a version into the
        // folder, removing one outside the app.
        ids.UnionWith(Items.Where(i => i.Availability == PluginAvailability.PendingRestart)
            .Select(i => i.Entry.Id));

        // Blocked now but loaded this run: a restart unloads it.
        ids.UnionWith(Items
            .Where(i => i.Availability == PluginAvailability.Blocked
                && _loadState.Refused.All(r => !r.Id.Equals(i.Entry.Id, StringComparison.OrdinalIgnoreCase)))
            .Select(i => i.Entry.Id));

        // Refused at startup but acceptable now: a restart loads it.
        ids.UnionWith(Items
            .Where(i => i.InstalledVersion is not null
                && i.RefusedReason is null
                && !i.InstalledIsIncompatible
                && _loadState.Refused.Any(r => r.Id.Equals(i.Entry.Id, StringComparison.OrdinalIgnoreCase)))
            .Select(i => i.Entry.Id));

        // A plugin that matches several rules is counted once; e.g. updated this session and also
        // shown as PendingRestart gives a count of 1.
        return ids;
    }

    private string Summarize() {
        int updates = UpdateCount;
        // What the badge counts, not raw change-counts.
        int restarts = RestartCount;
        int news = Items.Count(i => i.Availability == PluginAvailability.Available);

        var parts = new List<string>();
        if (updates > 0) {
            parts.Add($"{updates} update(s) available");
        }
        if (restarts > 0) {
            parts.Add($"{restarts} waiting for a restart");
        }
        if (news > 0) {
            parts.Add($"{news} available to install");
        }

        // With 2 updates and 1 restart this reads "2 update(s) available, 1 waiting for a
        // restart."
        return parts.Count == 0 ? "Everything is up to date." : string.Join(", ", parts) + ".";
    }

    // A failing listener must not take the service down with it.
    private void RaiseChanged() {
        try {
            // Handlers run on the calling thread, which may be the timer's thread rather than the
            // UI thread.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) {
            _logger.Log(LogLevel.Warning, $"Plugin update listener failed: {ex.Message}");
        }
    }

}
