using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Inbox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using OBVERA.UserInterface;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.Inbox;

/// <summary>
/// What the Download Repair page binds to: what arrived, what was repaired, what still needs an
/// answer, and the switches that describe the routine it runs.
/// </summary>
internal partial class InboxViewModel : ViewModelBase, IActivatable
{
    private readonly DownloadsInboxService? _inbox;
    private readonly AppSettings _settings;
    private readonly ILoggingService? _logger;
    private readonly IMessenger? _messenger;
    private readonly IDialogService? _dialogs;

    /// <summary>Set while the page is being filled in, so the switches do not write settings back at themselves.</summary>
    private bool _loading;

    /// <summary>One bulk answer at a time, whatever a second "Replace all" click does.</summary>
    private bool _bulkRunning;

    // The service's own answers to the same three things, filled in by the constructor. They default to
    // do-nothing-and-say-so, which is what the design surface shows and is also the safe answer if
    // the view is ever shown somewhere the service was not wired up.
    internal Func<InboxItem, InboxDecision, Task<bool>> Resolve { get; set; } = static (_, _) => Task.FromResult(false);
    internal Func<InboxItem, InboxItem?> RetryItem { get; set; } = static _ => null;
    internal Func<Task<int>> ProcessFolder { get; set; } = static () => Task.FromResult(0);
    internal Action<bool> SetMonitoring { get; set; } = static _ => { };

    /// <summary>Writes the settings file once the switches change.</summary>
    internal Action SaveSettings { get; set; } = static () => { };

    /// <summary>
    /// Stops every monitor taking this path's event for its own the instant it arrives, not only
    /// once the drag is over. Set by the constructor.
    /// </summary>
    internal Action<string> HoldPath { get; set; } = static _ => { };

    public ObservableCollection<InboxRowViewModel> Rows { get; } = [];

    [ObservableProperty]
    private int _arrivedCount;

    [ObservableProperty]
    private int _repairedCount;

    [ObservableProperty]
    private int _needsDecisionCount;

    [ObservableProperty]
    private int _filedCount;

    [ObservableProperty]
    private string _watchedFolders = string.Empty;

    [ObservableProperty]
    private bool _isWatching;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _hasFinished;

    [ObservableProperty]
    private bool _hasRows;

    [ObservableProperty]
    private bool _hasFolders;

    /// <summary>For the design surface: no service behind it.</summary>
    public InboxViewModel()
    {
        _settings = new AppSettings();
    }

    public InboxViewModel(
        DownloadsInboxService inbox,
        FolderMonitorService monitor,
        AppSettings settings,
        ILoggingService? logger,
        IMessenger? messenger = null,
        IDialogService? dialogs = null)
    {
        _inbox = inbox;
        _settings = settings;
        _logger = logger;
        _messenger = messenger;
        _dialogs = dialogs;

        Resolve = inbox.ResolveAsync;
        RetryItem = inbox.Retry;
        ProcessFolder = () => inbox.ProcessFolderNowAsync();
        SaveSettings = () => settings.SaveSettingsToFile();
        HoldPath = inbox.Hold;

        // Watching a folder reindexes it on the way up, which on a large library is seconds, so it
        // runs off the calling thread.
        var monitorLock = new object();
        // The bool argument is ignored. The monitor follows the two settings flags as they stand
        // when the task runs, so callers must write the settings first.
        SetMonitoring = _ => Task.Run(() =>
        {
            var watching = false;
            try
            {
                // Start/Stop are not serialised by the class itself, and repeated toggles can
                // run them concurrently on their own threads.
                lock (monitorLock)
                {
                    // Assigned inside the try so the warning below says "start" or "stop" to match
                    // what was tried. If the flags read as off, or the failure happens before this
                    // line, it says "stop".
                    watching = settings.Inbox.Enabled && settings.FolderMonitoringEnabled;

                    if (watching)
                        monitor.StartMonitoring();
                    else
                        monitor.StopMonitoring();
                }
            }
            catch (Exception ex)
            {
                logger?.Log(LogLevel.Warning, $"Download Repair: couldn't {(watching ? "start" : "stop")} watching: {ex.Message}");
            }
        });

        // Inserting at 0 puts the last item in the collection at the top. Newly arriving items are
        // added the same way further down, so the newest is always first.
        foreach (var item in inbox.Items)
            Rows.Insert(0, new InboxRowViewModel(item, this));

        // The service can be emptied or refilled without this page knowing it is on screen,
        // so the list and its counts follow the collection rather than being pushed at them.
        inbox.Items.CollectionChanged += OnItemsChanged;

        LoadFromSettings();
        RecountAll();
    }

    public Task ActivateAsync()
    {
        // Reload the switches here so a change made in Settings shows when the page returns.
        LoadFromSettings();

        // "4m ago" was computed when each row was made, so refresh it on every visit.
        foreach (var row in Rows)
            row.RefreshTime();
        return Task.CompletedTask;
    }

    private void LoadFromSettings()
    {
        _loading = true;
        try
        {
            var folders = _settings.MonitoredFolders.ToList();
            HasFolders = folders.Count > 0;
            WatchedFolders = folders.Count > 0
                ? string.Join(", ", folders)
                : "no folder yet";
            IsWatching = _settings.Inbox.Enabled && _settings.FolderMonitoringEnabled;

            // Raised while _loading is still set, so any binding that writes back through a setter
            // does not save the settings.
            foreach (var name in SettingNames)
                OnPropertyChanged(name);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Keeps Rows in step with the service's collection, disposing each row as it leaves.
    /// </summary>
    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // Clear() raises Reset once, whatever the size: no old-item list comes with it. The
            // items come through the sender instead and the list is rebuilt from it.
            foreach (var row in Rows) row.Dispose();
            Rows.Clear();

            // A Reset carries no item list. The rebuild only happens when the sender can be
            // enumerated as InboxItem, and otherwise the page stays empty until the next change.
            if (sender is System.Collections.Generic.IEnumerable<InboxItem> source)
                foreach (var item in source)
                    Rows.Insert(0, new InboxRowViewModel(item, this));
        }
        else
        {
            if (e.OldItems != null)
                foreach (var item in e.OldItems.OfType<InboxItem>())
                {
                    // Rows are matched to items by reference, not by equality, so two items with
                    // the same path still each keep their own row. An item with no row is skipped.
                    var row = Rows.FirstOrDefault(r => ReferenceEquals(r.Item, item));
                    if (row == null) continue;
                    row.Dispose();
                    Rows.Remove(row);
                }

            if (e.NewItems != null)
                foreach (var item in e.NewItems.OfType<InboxItem>())
                    Rows.Insert(0, new InboxRowViewModel(item, this));
        }

        RecountAll();
    }

    /// <summary>A row changed state: recount.</summary>
    internal void RowChanged()
    {
        RecountAll();
    }

    /// <summary>
    /// Derives every header figure and flag from the current rows, so it is called after any
    /// change.
    /// </summary>
    private void RecountAll()
    {
        // Counts come from the rows, not the service, so they always agree with what the list
        // shows.
        var items = Rows.Select(r => r.Item).ToList();
        ArrivedCount = items.Count;
        RepairedCount = items.Count(i => i.RepairState == InboxStageState.Done);
        NeedsDecisionCount = items.Count(i => i.NeedsDecision);
        FiledCount = items.Count(i => i.Outcome is InboxOutcome.Filed or InboxOutcome.Replaced or InboxOutcome.KeptBoth);
        HasFinished = items.Any(i => i.IsFinished);
        HasRows = items.Count > 0;
    }

    internal async Task ResolveAsync(InboxRowViewModel row, InboxDecision decision)
    {
        try
        {
            // False means the service no longer had this item waiting, for example because it was
            // answered elsewhere. It is not treated as an error.
            if (!await Resolve(row.Item, decision))
                StatusText = "That file isn't waiting on a decision any more.";
        }
        catch (Exception ex)
        {
            _logger?.Log(LogLevel.Warning, $"Download Repair: decision failed for {row.FileName}: {ex.Message}");
            StatusText = $"Couldn't do that: {ex.Message}";
        }
    }

    internal void RetryRow(InboxRowViewModel row)
    {
        // Null means the service would not queue it again. The file's presence only chooses which
        // reason to show.
        if (RetryItem(row.Item) is null)
            StatusText = File.Exists(row.Item.SourcePath)
                ? $"{row.FileName} can't be run again from where it is now."
                : $"{row.FileName} is no longer in the downloads folder.";
    }

    [RelayCommand]
    private void ClearFinished()
    {
        _inbox?.ClearFinished();
    }

    /// <summary>Goes to the same place the top-bar Settings button goes, so the page's own button and the app's are one path.</summary>
    [RelayCommand]
    private void OpenSettings()
    {
        _messenger?.Send(new NavigateToPluginRequested("Settings"));
    }

    [RelayCommand]
    private async Task OpenDownloadsFolder()
    {
        // Missing folders are skipped. The first one that exists is opened.
        var folder = _settings.MonitoredFolders.FirstOrDefault(Directory.Exists);
        if (folder is null)
        {
            StatusText = "No downloads folder to open yet.";
            return;
        }

        await OpenFolderAsync(folder);
    }

    internal async Task OpenFolderAsync(string folder)
    {
        if (_dialogs == null) return;   // the design surface has no dialog service behind it
        try
        {
            await _dialogs.OpenFolderAsync(folder);
        }
        catch (Exception ex)
        {
            StatusText = $"Couldn't open the folder: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ChooseFolder()
    {
        if (_dialogs == null) return;   // the design surface has no dialog service behind it

        // Opens at the configured downloads folder when it exists, otherwise at the user profile.
        var start = !string.IsNullOrEmpty(_settings.DownloadsDir) && Directory.Exists(_settings.DownloadsDir)
            ? _settings.DownloadsDir
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        var picked = await _dialogs.ShowOpenFolderDialogAsync("Select your downloads folder", start);
        if (string.IsNullOrEmpty(picked)) return;

        // Rejected before the path is normalised. The dlc folder must never be watched, or filed
        // songs would come back in as arrivals.
        if (FolderMonitorService.OverlapsFolder(picked, _settings.Rs2DlcFolder))
        {
            StatusText = "That folder is, contains, or sits inside your dlc folder. "
                + "Pick one outside it, such as Downloads.";
            return;
        }

        picked = Path.GetFullPath(picked);

        // Compared without a trailing separator and ignoring case, so "C:\Downloads\" and
        // "c:\downloads" count as one folder and no duplicate is added. The status still reports
        // it as watched.
        if (!_settings.MonitoredFolders.Any(f =>
                string.Equals(Path.TrimEndingDirectorySeparator(f), Path.TrimEndingDirectorySeparator(picked), StringComparison.OrdinalIgnoreCase)))
        {
            _settings.MonitoredFolders.Add(picked);
        }

        SaveSettings();
        LoadFromSettings();

        // Restarting picks up the new folder. Paused watching stays paused.
        if (IsWatching)
            SetMonitoring(true);

        StatusText = $"Watching {picked}.";
    }

    [RelayCommand]
    private Task ReplaceAll() => ResolveAllAsync(InboxDecision.ReplaceArchiveOld,
        "Replace {0} older version(s)? Each old file is kept as a .org backup.");

    [RelayCommand]
    private Task KeepBothAll() => ResolveAllAsync(InboxDecision.KeepBoth,
        "Keep both versions for {0} file(s)? Each download is filed next to the one you have.");

    [RelayCommand]
    private Task SkipAll() => ResolveAllAsync(InboxDecision.Skip,
        "Skip {0} file(s)? They stay in the downloads folder.");

    private async Task ResolveAllAsync(InboxDecision decision, string confirm)
    {
        // Checked and set with no await in between, on the UI thread, so a second click that
        // arrives while the dialog or the loop is awaiting returns here.
        if (_bulkRunning) return;
        _bulkRunning = true;
        try
        {
            // A snapshot, so rows arriving or leaving during the awaits below do not disturb the
            // loop.
            var waiting = Rows.Where(r => r.Item.NeedsDecision).ToList();
            if (waiting.Count == 0) return;

            // Without a dialog service there is no confirmation, and the bulk answer runs straight
            // away.
            if (_dialogs != null && !await _dialogs.ShowYesNoDialogAsync(string.Format(confirm, waiting.Count)))
                return;

            StatusText = $"Working through {waiting.Count} file(s)...";
            foreach (var row in waiting)
            {
                // An earlier answer in this run, or the service itself, may already have settled
                // this one.
                if (!row.Item.NeedsDecision) continue;
                await ResolveAsync(row, decision);
            }

            // Only replaces the progress text. A failure message set by ResolveAsync along the way
            // is left visible.
            if (StatusText.StartsWith("Working through", StringComparison.Ordinal))
                StatusText = $"Done with {waiting.Count} file(s).";
        }
        finally
        {
            _bulkRunning = false;
        }
    }

    internal void ShowInSongManager(InboxRowViewModel row)
    {
        if (string.IsNullOrEmpty(row.Item.FinalPath) || _messenger == null)
            return;

        // The inbox page is only switching plugins, never doing the lookup: the request still goes
        // through the one place that owns it.
        _messenger.Send(new SelectSongsRequested([row.Item.FinalPath]));
        _messenger.Send(new NavigateToPluginRequested("Song Manager"));
    }

    /// <summary>
    /// Undoes a Replace. The archived older version goes back to its name, the newer one is parked
    /// in the downloads folder where it came from, and the library is told to rescan so the older
    /// arrangement is selectable again.
    /// </summary>
    internal async Task UndoReplaceAsync(InboxRowViewModel row)
    {
        // Undo needs three files: the replacement, its archived predecessor, and the path the
        // predecessor had. Each is checked before any dialog appears.
        var item = row.Item;
        var current = item.FinalPath;   // the version that replaced
        var original = item.ConflictPath;   // where it used to live
        if (item.Outcome != InboxOutcome.Replaced || string.IsNullOrEmpty(current) || string.IsNullOrEmpty(original))
        {
            StatusText = "Can't undo that one.";
            return;
        }

        var archived = item.ArchivedPath;
        if (string.IsNullOrEmpty(archived) || !File.Exists(archived))
        {
            StatusText = "The .org backup of the old version isn't there any more.";
            return;
        }

        if (!File.Exists(current))
        {
            StatusText = "The replacement file has moved, so there's nothing to swap back.";
            return;
        }

        if (_dialogs != null && !await _dialogs.ShowYesNoDialogAsync(
                $"Put the old version back? The new download goes back to the downloads folder.",
                Path.GetFileName(original),
                "Undo Replace"))
            return;

        try
        {
            // It goes back into the folder it came from rather than to a fresh name, so the rescan
            // files it with everything else.
            var sourceDir = !string.IsNullOrEmpty(item.SourcePath) ? Path.GetDirectoryName(item.SourcePath) : null;
            // Falls back to the first monitored folder that still exists when the original one is
            // gone.
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
                sourceDir = _settings.MonitoredFolders.FirstOrDefault(Directory.Exists);
            if (sourceDir == null)
            {
                StatusText = "The downloads folder it came from is gone, so the swap wasn't done.";
                return;
            }

            var dest = Path.Combine(sourceDir, Path.GetFileName(current));
            // Picks a name not already taken in the downloads folder, trying the plain name first.
            // For example, if "song.psarc" is taken the file becomes "song_2.psarc", then
            // "song_3.psarc", and so on. The extension stays last so the watcher still recognises
            // the file.
            for (var n = 2; File.Exists(dest); n++)
                dest = Path.Combine(sourceDir,
                    $"{Path.GetFileNameWithoutExtension(current)}_{n}{Path.GetExtension(current)}");

            // The old path may hold the replacement itself when the replace kept the same name.
            // That case goes ahead, because the first move frees the path. Any other file there
            // stops the swap before anything moves, so nothing is left half-swapped.
            if (File.Exists(original) && !string.Equals(original, current, StringComparison.OrdinalIgnoreCase))
            {
                StatusText = "Something else is at the old file's path now, so the swap wasn't done.";
                return;
            }

            // Before either move, so the watcher does not take the newer version apart while it is
            // being put back.
            HoldPath(dest);

            // The order matters. The newer file leaves first, so the archived copy can take its
            // path back when both share one name. If the second move fails, the newer file is
            // already at dest, and the catch reports that without moving it back.
            File.Move(current, dest);
            File.Move(archived, original);
            _messenger?.Send(new SongsRescanRequested { Source = "DownloadsInbox" });

            // The row now points at where the newer file sits, and ArchivedPath is cleared. The
            // Outcome check above then refuses a second undo of the same item.
            item.FinalPath = dest;
            item.ArchivedPath = null;
            item.Outcome = InboxOutcome.Undone;
            item.Message = "Undone. The old version is back; the new download is in the downloads folder.";
            StatusText = $"Restored {Path.GetFileName(original)}.";
            _logger?.Log(LogLevel.Information, $"Download Repair: undid replace, restored {original}, new file at {dest}");
        }
        catch (Exception ex)
        {
            _logger?.Log(LogLevel.Warning, $"Download Repair: undo failed for {row.FileName}: {ex.Message}");
            StatusText = $"Couldn't undo: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ProcessFolderNow()
    {
        // The routine cannot run without a monitored folder. Pick one rather than leaving the
        // button doing nothing.
        if (_settings.MonitoredFolders.Count == 0)
        {
            await ChooseFolder();
            if (_settings.MonitoredFolders.Count == 0)
            {
                // ChooseFolder may already have explained why no folder was added, for example an
                // overlap with dlc, so that message is kept.
                if (string.IsNullOrEmpty(StatusText))
                    StatusText = "Choose a downloads folder first.";
                return;
            }
        }

        StatusText = "Looking for new files...";
        try
        {
            // The number is how many files were queued. Zero gets its own message.
            var queued = await ProcessFolder();
            StatusText = queued == 0 ? "Nothing new in the downloads folder." : $"Queued {queued} file(s).";
        }
        catch (Exception ex)
        {
            StatusText = $"Couldn't read the downloads folder: {ex.Message}";
        }
    }

    // --- the routine's switches. They write the one settings file themselves, rather than leaning
    //     on the host to notice. ---

    public string WatchLabel => IsWatching ? "Watching" : "Paused";

    /// <summary>Many decisions waiting at once is what the bulk buttons are for.</summary>
    public bool ShowBulk => NeedsDecisionCount > 1;

    public string TemplateHint => "Tokens: <artist> <title> <album> <year> <author> <version>. Use / for a subfolder. Empty files straight into dlc.";

    private InboxSettings InboxSettings => _settings.Inbox;
    private RepairOptions Preset => InboxSettings.RepairPreset;

    public bool RepairOnArrival
    {
        get => InboxSettings.RepairOnArrival;
        set => Apply(InboxSettings.RepairOnArrival, value, v => InboxSettings.RepairOnArrival = v);
    }

    public bool AddDd
    {
        get => Preset.AddDynamicDifficulty;
        set => Apply(Preset.AddDynamicDifficulty, value, v => Preset.AddDynamicDifficulty = v);
    }

    public bool FixAppId
    {
        get => Preset.FixAppId;
        set => Apply(Preset.FixAppId, value, v => Preset.FixAppId = v);
    }

    public bool PreserveStats
    {
        get => Preset.PreserveStats;
        set => Apply(Preset.PreserveStats, value, v => Preset.PreserveStats = v);
    }

    public bool FixArrangements
    {
        get => Preset.FixArrangements;
        set => Apply(Preset.FixArrangements, value, v => Preset.FixArrangements = v);
    }

    public bool FixBassTuning
    {
        get => Preset.FixBassTuning;
        set => Apply(Preset.FixBassTuning, value, v => Preset.FixBassTuning = v);
    }

    public bool FixErBassFlags
    {
        get => Preset.FixErBassFlags;
        set => Apply(Preset.FixErBassFlags, value, v => Preset.FixErBassFlags = v);
    }

    public bool FixVolume
    {
        get => Preset.FixVolume;
        set => Apply(Preset.FixVolume, value, v => Preset.FixVolume = v);
    }

    public bool AdjustScrollSpeed
    {
        get => Preset.AdjustScrollSpeed;
        set => Apply(Preset.AdjustScrollSpeed, value, v => Preset.AdjustScrollSpeed = v);
    }

    public decimal? ScrollSpeed
    {
        get => Preset.ScrollSpeed;
        set
        {
            // A cleared box arrives as null and is ignored, so the stored speed is kept rather
            // than emptied.
            if (value is not { } v || Preset.ScrollSpeed == v) return;
            Preset.ScrollSpeed = v;
            OnPropertyChanged();
            // Changing the number reads as asking for it, so the switch turns on on its own.
            if (!_loading && !Preset.AdjustScrollSpeed)
            {
                Preset.AdjustScrollSpeed = true;
                OnPropertyChanged(nameof(AdjustScrollSpeed));
            }

            if (!_loading) SaveSettings();
        }
    }

    public bool VolumeFixToolkitOnly
    {
        get => InboxSettings.VolumeFixToolkitOnly;
        set => Apply(InboxSettings.VolumeFixToolkitOnly, value, v => InboxSettings.VolumeFixToolkitOnly = v);
    }

    public int OlderVersionIndex
    {
        get => (int)InboxSettings.OlderVersionRule;
        set
        {
            // A selector with nothing chosen reports -1, and that must not become a rule.
            if (value < 0) return;
            Apply((int)InboxSettings.OlderVersionRule, value, v => InboxSettings.OlderVersionRule = (InboxOlderVersionRule)v);
        }
    }

    public string[] OlderVersionOptions { get; } =
    [
        "Replace it, keep a .org backup",
        "Keep both",
        "Leave it in Downloads",
        "Replace it, old one to the Recycle Bin"
    ];

    public string SubfolderTemplate
    {
        get => InboxSettings.SubfolderTemplate;
        // Null from the text box is stored as empty, which files straight into dlc, as the hint
        // says.
        set => Apply(InboxSettings.SubfolderTemplate, value ?? string.Empty, v => InboxSettings.SubfolderTemplate = v);
    }

    public bool QuarantineUnreadable
    {
        get => InboxSettings.QuarantineUnreadable;
        set => Apply(InboxSettings.QuarantineUnreadable, value, v => InboxSettings.QuarantineUnreadable = v);
    }

    private void Apply<T>(T current, T value, Action<T> set, [CallerMemberName] string? name = null)
    {
        // An unchanged value raises nothing and writes nothing, so re-binding on load costs no
        // save.
        if (EqualityComparer<T>.Default.Equals(current, value)) return;
        set(value);
        OnPropertyChanged(name);
        // During a reload the value came from the settings, so writing it back is skipped.
        if (!_loading) SaveSettings();
    }


    partial void OnNeedsDecisionCountChanged(int value)
    {
        OnPropertyChanged(nameof(ShowBulk));
    }


    partial void OnIsWatchingChanged(bool value)
    {
        OnPropertyChanged(nameof(WatchLabel));
        // The label follows every change. Settings and the monitor are only touched when the user
        // flips the switch, not when the page loads.
        if (_loading) return;

        // Persisted before the monitor is told either way, so the next launch agrees with what the
        // page is showing.
        _settings.Inbox.Enabled = value;
        // Both flags must be set before SetMonitoring, which reads them back rather than using
        // value.
        _settings.FolderMonitoringEnabled = value;
        SaveSettings();
        SetMonitoring(value);
    }

    // Raised together whenever the settings are reloaded.
    private static readonly string[] SettingNames =
    [
        nameof(RepairOnArrival), nameof(AddDd), nameof(FixAppId), nameof(PreserveStats),
        nameof(FixArrangements), nameof(FixBassTuning), nameof(FixErBassFlags), nameof(FixVolume),
        nameof(VolumeFixToolkitOnly), nameof(AdjustScrollSpeed), nameof(ScrollSpeed),
        nameof(OlderVersionIndex), nameof(SubfolderTemplate), nameof(QuarantineUnreadable)
    ];
}
