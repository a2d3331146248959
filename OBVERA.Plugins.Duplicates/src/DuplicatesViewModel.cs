/*
 * Finds groups of duplicate songs in the shared library by a chosen key and shows them in a grid
 * grouped by label. The user ticks copies by hand, by older date or by older version, and then
 * moves them to a duplicates folder or sends them to the Recycle Bin. ScanForDuplicates fills
 * _currentGroups and the rows. Move and delete first pass ValidateSelection and a confirmation,
 * then do the file work off the UI thread. RemoveFromCollections then prunes the library, the
 * groups and the rows, and a SongsChanged message is sent. ControlsEnabled doubles as the busy
 * flag, and _listGeneration lets a confirmation be refused when the list was rebuilt or cleared
 * meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.FileOperations;
using OBVERA.UserInterface;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Rocksmith2014.Essentials;

namespace OBVERA.Plugins.Duplicates;

internal partial class DuplicatesViewModel : ViewModelBase, IRecipient<SongsChanged>
{
    /// <summary>
    /// True only while LoadUiState applies stored values, so the change hooks do not write the same
    /// values straight back to the settings file.
    /// </summary>
    private bool _loadingState;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Bumped whenever the list is rebuilt by a scan or cleared as out of date. Move and delete
    /// capture it before their dialogs and compare it afterwards in StillCurrent.
    /// </summary>
    private int _listGeneration;

    /// <summary>
    /// Set when another part reports a library change while this view model is busy; SetIdle then
    /// clears the list once the running work is done.
    /// </summary>
    private bool _clearWhenIdle;

    private readonly ILoggingService _logger;
    private readonly SharedData _sharedData;
    private readonly IDialogService _dialogService;
    private readonly DuplicateDetectionService _detectionService;
    private readonly IMessenger _messenger;

    [ObservableProperty]
    private DuplicateType searchMode;

    [ObservableProperty]
    private bool includeDisabled = true;

    /// <summary>
    /// Maps SearchModeIndex to a mode: index 0 is DlcKey, 1 is PersistentId, 2 is ArtistTitleAlbum.
    /// </summary>
    private static readonly DuplicateType[] Modes = { DuplicateType.DlcKey, DuplicateType.PersistentId, DuplicateType.ArtistTitleAlbum };
    [ObservableProperty]
    private bool controlsEnabled = true;

    [ObservableProperty]
    private RangeObservableCollection<SelectableSong> duplicateCollection = new();

    [ObservableProperty]
    private DataGridCollectionView? duplicateCollectionView;

    [ObservableProperty]
    private string statusText = "Ready";

    [ObservableProperty]
    private string emptyText = "Scan to list duplicate groups.";

    /// <summary>
    /// Computed, so both constructors raise PropertyChanged for it on every CollectionChanged of
    /// the rows.
    /// </summary>
    public bool HasResults => DuplicateCollection.Count > 0;

    public int SearchModeIndex
    {
        // A mode missing from Modes gives IndexOf -1, which is shown as index 0.
        get => Math.Max(0, Array.IndexOf(Modes, SearchMode));
        set
        {
            // An out-of-range index, such as -1 for no selection, leaves SearchMode unchanged.
            if (value < 0 || value >= Modes.Length)
                return;

            SearchMode = Modes[value];
        }
    }
    /// <summary>How each file is taken away. Walled off for the tests, which must not
    /// send real files to the Recycle Bin.</summary>
    internal Func<string, Task<bool>> RemoveFile { get; set; } = FileExtensions.RecycleFileAsync;

    /// <summary>Where Move to Duplicates Folder puts them. Settable so the move can be
    /// tested without touching the real Duplicates folder.</summary>
    internal string DuplicatesFolder { get; set; } = Constants.DuplicatesFolder;

    /// <summary>
    /// Each change writes the key and saves the whole settings file. The designer constructor
    /// leaves _appSettings null, so nothing is saved there.
    /// </summary>
    private void SaveUiState(string key, string value)
    {
        if (_loadingState || _appSettings is null)
            return;

        _appSettings.UiState[key] = value;
        _appSettings.SaveSettingsToFile();
    }

    private void LoadUiState()
    {
        if (_appSettings is null)
            return;

        // The finally block resets the flag even if reading a stored value throws, so later
        // changes are saved again.
        _loadingState = true;
        try
        {
            // A stored mode that no longer exists falls back to the default.
            if (_appSettings.UiState.TryGetValue("Duplicates.SearchMode", out string? savedMode)
                && Enum.TryParse(savedMode, out DuplicateType parsedMode)
                && Enum.IsDefined(parsedMode))
            {
                SearchMode = parsedMode;
            }

            // Any stored text other than "0" counts as true, matching the "1"/"0" written by
            // OnIncludeDisabledChanged.
            if (_appSettings.UiState.TryGetValue("Duplicates.IncludeDisabled", out string? savedInclude))
                IncludeDisabled = savedInclude != "0";
        }
        finally
        {
            _loadingState = false;
        }
    }

    /// <summary>
    /// The groups the grid was made from. A row knows which group it is in; the selection rules
    /// work on the groups themselves.
    /// </summary>
    private List<DuplicateGroup> _currentGroups = new();

    /// <summary>
    /// The package version of each duplicate file, read off the disk rather than from the song cache.
    /// </summary>
    private readonly Dictionary<string, string> _rawVersions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Designer constructor.
    /// </summary>
    public DuplicatesViewModel()
    {
        // The designer view is ungrouped; only the runtime constructor adds the Group header.
        DuplicateCollection = [];
        DuplicateCollectionView = new DataGridCollectionView(DuplicateCollection);
        DuplicateCollection.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasResults));
    }

    /// <summary>
    /// The rows must exist before CreateGroupedView, which wraps the current DuplicateCollection.
    /// LoadUiState must run after _appSettings is set, or it returns at once.
    /// </summary>
    public DuplicatesViewModel(ILoggingService logger, AppSettings appSettings, SharedData sharedData,
        IDialogService dialogService, DuplicateDetectionService detectionService, IMessenger messenger)
    {
        _logger = logger;
        _sharedData = sharedData;
        _dialogService = dialogService;
        _detectionService = detectionService;
        _messenger = messenger;
        _appSettings = appSettings;
        DuplicateCollection = [];
        DuplicateCollectionView = CreateGroupedView();
        DuplicateCollection.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasResults));
        LoadUiState();

        _messenger.Register<SongsChanged>(this);
    }

    public void Receive(SongsChanged message)
    {
        // Messages this view model sent itself carry Source nameof(Duplicates). Its rows were
        // already updated, so clearing them would throw away the remaining groups.
        if (message.Source == nameof(Duplicates))
            return;

        // A message from another thread is re-posted to the UI thread, because the handler changes
        // bound properties and the grid's collection.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Receive(message));
            return;
        }

        // Busy scanning, moving or deleting. Those functions work on songs they were already
        // handed, and they send the message themselves when they remove any. Clearing here would
        // call the group view stale while a move is still running.
        if (!ControlsEnabled)
        {
            _clearWhenIdle = true;
            return;
        }

        ClearAsOutOfDate();
    }

    /// <summary>
    /// Resets the deferred flag first. An already empty list is left alone, with no generation bump
    /// and no new EmptyText. Otherwise the bump makes any pending move or delete confirmation fail
    /// in StillCurrent.
    /// </summary>
    private void ClearAsOutOfDate()
    {
        _clearWhenIdle = false;

        if (DuplicateCollection.Count == 0)
            return;

        _listGeneration++;
        _currentGroups = [];
        _rawVersions.Clear();
        DuplicateCollection.ReplaceAll(Array.Empty<SelectableSong>());
        EmptyText = "Out of date. Scan again to list duplicate groups.";
        StatusText = "The library changed, so the duplicate list was cleared. Scan again.";
    }

    /// <summary>
    /// Re-evaluated on each enumeration, so it always reflects the groups as RemoveFromCollections
    /// has last pruned them.
    /// </summary>
    private IEnumerable<IReadOnlyCollection<Song>> GroupSongs =>
        _currentGroups.Select<DuplicateGroup, IReadOnlyCollection<Song>>(g => g.Songs);

    [RelayCommand]
    public async Task ScanForDuplicates()
    {
        if (!ControlsEnabled)
            return;

        // The songs are copied to a list inside the read, so the background grouping never touches
        // the shared collection.
        List<Song> songs = _sharedData.ReadCollection(c => c.ToList());
        if (songs.Count == 0)
        {
            bool goToSongManager = await _dialogService.ShowYesNoDialogAsync(
                "No songs are loaded yet. Scan your song collection in Song Manager first. Go there now?");
            if (goToSongManager)
                _messenger.Send(new NavigateToPluginRequested("Song Manager"));
            return;
        }

        ControlsEnabled = false;
        StatusText = "Scanning for duplicates...";
        _logger.Log(LogLevel.Information, $"Scanning for duplicates using mode: {SearchMode}");

        try
        {
            // The bound properties are copied to locals before Task.Run, so the background lambda
            // does not read view-model state from another thread.
            bool includeDisabled = IncludeDisabled;
            DuplicateType mode = SearchMode;
            // Filtering and grouping stay off the UI thread.
            List<DuplicateGroup> groups = await Task.Run(() =>
            {
                // Only songs whose Enabled is exactly "No" are dropped; any other value, null
                // included, is kept.
                List<Song> workSongs = includeDisabled
                    ? songs
                    : songs.Where(s => s.Enabled != "No").ToList();
                return mode switch
                {
                    DuplicateType.DlcKey => _detectionService.FindDuplicatesByDlcKey(workSongs),
                    DuplicateType.PersistentId => _detectionService.FindDuplicatesByPersistentId(workSongs),
                    DuplicateType.ArtistTitleAlbum => _detectionService.FindDuplicatesByArtistTitleAlbum(workSongs),
                    _ => new List<DuplicateGroup>()
                };
            });
            _currentGroups = groups;
            _rawVersions.Clear();

            // A new list means new rows, so confirmations begun on the old rows must not act.
            _listGeneration++;
            _clearWhenIdle = false;

            // A song can sit in more than one group; it is listed once, under one label.
            List<Song> shownSongs = groups.SelectMany(g => g.Songs).Distinct(ReferenceEqualityComparer.Instance).Cast<Song>().ToList();
            // A song with no entry in the labels would get an empty label, which places it under
            // one blank header.
            Dictionary<Song, string> groupOf = GroupLabels(groups);

            DuplicateCollection.ReplaceAll(
                shownSongs.Select(s => new SelectableSong(s) { Group = groupOf.GetValueOrDefault(s, "") }).ToList());

            int packRows = shownSongs.Count(DuplicateSelectionRules.IsPackRow);
            EmptyText = groups.Count == 0
                ? "No duplicates found with this search mode."
                : "Scan to list duplicate groups.";
            // Example: 3 groups, 7 songs, 1 with tuning and 0 with pitch variations, and 2 pack
            // rows give "Found 3 duplicate groups (7 songs total). Tuning variations: 1, Pitch
            // variations: 0. 2 are inside song packs and have to be sorted out by hand."
            StatusText = $"Found {groups.Count} duplicate groups ({shownSongs.Count} songs total). " +
                        $"Tuning variations: {groups.Count(g => g.HasTuningVariations)}, " +
                        $"Pitch variations: {groups.Count(g => g.HasPitchVariations)}" +
                        (packRows > 0 ? $". {packRows} are inside song packs and have to be sorted out by hand." : "");
            _logger.Log(LogLevel.Information, StatusText);
        }
        catch (Exception ex)
        {
            // _currentGroups is assigned only after grouping succeeds, so a failed scan leaves the
            // previous list and groups in place.
            StatusText = "Error during scan: " + ex.Message;
            _logger.Log(LogLevel.Error, "Duplicate scan failed: " + ex.Message);
        }
        finally
        {
            SetIdle();
        }
    }

    /// <summary>
    /// Controls are re-enabled before the deferred clear, because ClearAsOutOfDate only sets text
    /// and rows and does not depend on the busy flag.
    /// </summary>
    private void SetIdle()
    {
        ControlsEnabled = true;
        if (_clearWhenIdle)
        {
            ClearAsOutOfDate();
        }
    }

    /// <summary>
    /// Example: a move captures generation 4. While its dialog is open, a library change clears the
    /// list and the generation becomes 5, so the move stops here with this status.
    /// </summary>
    private bool StillCurrent(int generation)
    {
        if (generation == _listGeneration)
            return true;

        StatusText = "The duplicate list changed while you were confirming. Nothing was done. Scan again.";
        return false;
    }

    /// <summary>
    /// The songs the user has checked, if it is safe to act on them and they do not contradict the
    /// duplicate rules. Says what the problem is when it returns null.
    /// </summary>
    private async Task<List<Song>?> ValidateSelection(string verb)
    {
        // The same Song can appear only once in the rows, but Distinct by reference guards the
        // count shown in the confirmation.
        List<Song> selectedSongs = DuplicateCollection.Where(r => r.IsChecked).Select(r => r.Song).Distinct(ReferenceEqualityComparer.Instance).Cast<Song>().ToList();
        if (selectedSongs.Count == 0)
        {
            StatusText = "No songs selected. Check the duplicates you want to " + verb + ".";
            return null;
        }

        var selectedSet = new HashSet<Song>(selectedSongs, ReferenceEqualityComparer.Instance);
        // One read of the library answers both: whether the selection is still in it, and which
        // files the songs left unchecked still use.
        (bool listChanged, HashSet<string> sharedFiles) = _sharedData.ReadCollection(c =>
        {
            // Membership is by reference. A rescan that replaced the Song objects counts as a
            // change even when the files are the same.
            var master = new HashSet<Song>(c, ReferenceEqualityComparer.Instance);
            // These are the paths of every library song that is not checked, compared without
            // regard to case.
            HashSet<string> files = c.Where(s => !selectedSet.Contains(s)).Select(s => s.FilePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return (selectedSongs.Any(s => !master.Contains(s)), files);
        });
        if (listChanged)
        {
            await _dialogService.ShowSimpleDialogAsync(
                "The library has changed since this duplicate scan. Scan for duplicates again first.");
            return null;
        }

        // Example: two songs share one FilePath and only one is ticked. The unticked one puts the
        // path in sharedFiles, so the ticked one is refused. With both ticked, neither is refused
        // unless IsPackRow flags it.
        var refuse = selectedSongs.Where(s => DuplicateSelectionRules.IsPackRow(s) || sharedFiles.Contains(s.FilePath)).ToList();
        if (refuse.Count > 0)
        {
            var message = new StringBuilder();
            message.AppendLine($"Can't {verb} these, because their file also holds other songs and every one of them would go too:");
            foreach (Song song in refuse.Take(10))
                message.AppendLine($"  {song.ArtistName.Value} - {song.Title.Value}  ({Path.GetFileName(song.FilePath)})");
            if (refuse.Count > 10)
                message.AppendLine($"  ... and {refuse.Count - 10} more.");
            message.AppendLine();
            message.Append("Uncheck them and sort those out by hand.");
            await _dialogService.ShowSimpleDialogAsync(message.ToString());
            return null;
        }

        // The current groups and the selection go to GroupsLeftEmpty; any group it returns blocks
        // the action. Each blocked group is named by its first song.
        var left = DuplicateSelectionRules.GroupsLeftEmpty(GroupSongs, selectedSet);
        if (left.Count > 0)
        {
            var message = new StringBuilder();
            message.AppendLine($"That would {verb} every copy of {left.Count} song(s). Leave at least one copy of each unchecked:");
            foreach (var group in left.Take(10))
            {
                Song first = group.First();
                message.AppendLine($"  {first.ArtistName.Value} - {first.Title.Value}");
            }
            if (left.Count > 10)
                message.AppendLine($"  ... and {left.Count - 10} more.");
            await _dialogService.ShowSimpleDialogAsync(message.ToString());
            return null;
        }

        // In row order, with no duplicates by reference.
        return selectedSongs;
    }

    [RelayCommand]
    public async Task MoveToDuplicatesFolder()
    {
        if (!ControlsEnabled)
            return;

        // Captured before the awaits, so anything that rebuilds or clears the list during either
        // dialog is caught by StillCurrent.
        int generation = _listGeneration;
        var selectedSongs = await ValidateSelection("move");
        if (selectedSongs is null)
            return;

        bool confirmed = await _dialogService.ShowYesNoDialogAsync(
            $"Move {selectedSongs.Count} selected song(s) to the Duplicates folder?");
        if (!confirmed)
            return;
        if (!StillCurrent(generation))
            return;

        ControlsEnabled = false;
        StatusText = $"Moving {selectedSongs.Count} songs to Duplicates folder...";
        var moved = new List<Song>();
        int failed = 0;
        string? error = null;
        // Copied to a local so the whole background loop uses one folder even if the property is
        // reassigned.
        string folder = DuplicatesFolder;
        try
        {
            await Task.Run(() =>
            {
                // If the folder cannot be created, the outer catch reports the error and nothing
                // has been moved.
                Directory.CreateDirectory(folder);
                foreach (Song song in selectedSongs)
                {
                    try
                    {
                        // ".dup" is appended to the full file name, so "a.psarc" becomes
                        // "a.psarc.dup".
                        string destination = UniqueDestination(folder, Path.GetFileName(song.FilePath) + ".dup");
                        File.Move(song.FilePath, destination);
                        _logger.Log(LogLevel.Information, "Moved duplicate: " + song.FilePath + " -> " + destination);
                        moved.Add(song);
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.Error, "Failed to move " + song.FilePath + ": " + ex.Message);
                        // A failed file is counted and the loop goes on; its song stays in the
                        // library and the rows.
                        failed++;
                    }
                }
            });
        }
        catch (Exception exceptionError)
        {
            error = exceptionError.Message;
            _logger.Log(LogLevel.Error, "Moving duplicates failed: " + exceptionError.Message);
        }
        finally
        {
            // Cleanup whether the move finished or broke.
            RemoveFromCollections(moved);
            // RemoveFromCollections keeps the check state of the rows it rebuilds, so the
            // survivors are unticked here.
            ClearChecks();
            // After an outer error, only the error text is shown, not the per-file counts.
            StatusText = error is null
                ? $"Moved {moved.Count} song(s) to Duplicates folder. Failed: {failed}"
                : $"Couldn't move to the Duplicates folder: {error}";
            _logger.Log(LogLevel.Information, StatusText);
            SetIdle();
        }

        // Sent after SetIdle. Receive ignores its own Source, so the rows already pruned here are
        // kept while other listeners learn of the removal.
        if (moved.Count > 0)
            _messenger.Send(new SongsChanged { Source = nameof(Duplicates), Kind = ChangeKind.Deleted });
    }

    /// <summary>
    /// Moving two selected copies of one song must not throw the second one away just because a
    /// copy of it is already in the folder.
    /// </summary>
    internal static string UniqueDestination(string folder, string fileName)
    {
        // Example: "a.psarc.dup" already exists. The extension is ".dup" and the base is
        // "a.psarc", so it tries "a.psarc (2).dup", then "(3)", until a free name is found.
        string destination = Path.Combine(folder, fileName);
        if (!File.Exists(destination))
            return destination;

        string extension = Path.GetExtension(fileName);
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        int counter = 2;
        do
        {
            destination = Path.Combine(folder, $"{baseName} ({counter}){extension}");
            counter++;
        }
        while (File.Exists(destination));

        return destination;
    }

    [RelayCommand]
    public async Task DeleteSelected()
    {
        if (!ControlsEnabled)
            return;

        int generation = _listGeneration;
        var selectedSongs = await ValidateSelection("delete");
        if (selectedSongs is null)
            return;

        bool confirmed = await _dialogService.ShowYesNoDialogAsync(
            $"Send {selectedSongs.Count} selected song(s) to the Recycle Bin?",
            null, "Delete Selected");
        if (!confirmed)
            return;
        if (!StillCurrent(generation))
            return;

        ControlsEnabled = false;
        StatusText = $"Sending {selectedSongs.Count} selected songs to the Recycle Bin...";
        var deleted = new List<Song>();
        int missing = 0;
        int failed = 0;
        try
        {
            // The async lambda awaits RemoveFile for each file in turn, so files are removed one
            // at a time and in selection order.
            await Task.Run(async () =>
            {
                foreach (Song song in selectedSongs)
                {
                    try
                    {
                        if (File.Exists(song.FilePath))
                        {
                            // A false result becomes an IOException, which the catch below counts
                            // as failed, and the song is kept.
                            if (!await RemoveFile(song.FilePath))
                                throw new IOException("couldn't send it to the Recycle Bin");
                            _logger.Log(LogLevel.Information, "Recycled duplicate: " + song.FilePath);
                        }
                        else
                        {
                            _logger.Log(LogLevel.Warning, "File not found for deletion: " + song.FilePath);
                            // A missing file is counted here and still falls through to be taken
                            // out of the list.
                            missing++;
                        }

                        // A file already gone is no reason to carry the old row around too. Take
                        // it and let the Song Manager's rescan show what is actually true.
                        deleted.Add(song);
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(LogLevel.Error, "Failed to delete " + song.FilePath + ": " + ex.Message);
                        failed++;
                    }
                }
            });
        }
        finally
        {
            RemoveFromCollections(deleted);
            ClearChecks();
            // Example: 5 selected, 1 already missing and 1 failed give 4 in deleted, shown as
            // "Sent 3 song(s) to the Recycle Bin. Already missing: 1. Failed: 1".
            StatusText = $"Sent {deleted.Count - missing} song(s) to the Recycle Bin. " +
                         $"Already missing: {missing}. Failed: {failed}";
            _logger.Log(LogLevel.Information, StatusText);
            SetIdle();
        }

        if (deleted.Count > 0)
            _messenger.Send(new SongsChanged { Source = nameof(Duplicates), Kind = ChangeKind.Deleted });
    }

    /// <summary>
    /// One label per song, taken from the first group that holds it. A label already used by an
    /// earlier group gets that group's key appended.
    /// </summary>
    internal static Dictionary<Song, string> GroupLabels(IEnumerable<DuplicateGroup> groups)
    {
        // Keyed by reference, so separate Song objects with equal data each get their own entry.
        var result = new Dictionary<Song, string>(ReferenceEqualityComparer.Instance);
        var printed = new HashSet<string>(StringComparer.Ordinal);
        foreach (DuplicateGroup group in groups)
        {
            // An empty group has no song to name it, so its Key is the label.
            Song? anchor = group.Songs.FirstOrDefault();
            string label = anchor is null
                ? group.Key
                : $"{anchor.ArtistName?.Value} – {anchor.Title?.Value}  ({group.Songs.Count} copies)";
            // Example: two groups both labelled "Artist – Title  (2 copies)". The second becomes
            // "Artist – Title  (2 copies)  [its key]", so the grid shows two headers rather than
            // merging them.
            if (!printed.Add(label))
            {
                label += "  [" + group.Key + "]";
                printed.Add(label);
            }
            foreach (Song song in group.Songs)
                result.TryAdd(song, label);
        }

        return result;
    }

    private DataGridCollectionView CreateGroupedView()
    {
        var view = new DataGridCollectionView(DuplicateCollection);
        // Rows are grouped by their Group text, so one header stands for each distinct label.
        view.GroupDescriptions.Add(new DataGridPathGroupDescription("Group"));
        return view;
    }

    private void RemoveFromCollections(List<Song> gone)
    {
        // Nothing removed means the library, groups and rows are left exactly as they are.
        if (gone.Count == 0)
            return;

        var goneSet = new HashSet<Song>(gone, ReferenceEqualityComparer.Instance);

        _sharedData.WriteCollection(c =>
        {
            foreach (Song song in gone)
                c.Remove(song);
        });

        foreach (DuplicateGroup group in _currentGroups)
            group.Songs.RemoveAll(goneSet.Contains);
        // A group with one song left is no longer a duplicate. Example: a pair with one copy moved
        // is dropped, and the remaining copy loses its row.
        _currentGroups.RemoveAll(g => g.Songs.Count < 2);

        Dictionary<Song, string> groupOf = GroupLabels(_currentGroups);
        // The rows are rebuilt as new objects that carry over IsChecked. ToList runs before
        // ReplaceAll, because the query reads the collection that ReplaceAll then changes.
        DuplicateCollection.ReplaceAll(
            DuplicateCollection.Where(r => groupOf.ContainsKey(r.Song))
                .Select(r => new SelectableSong(r.Song) { Group = groupOf[r.Song], IsChecked = r.IsChecked }).ToList());
    }

    private void ClearChecks()
    {
        foreach (SelectableSong row in DuplicateCollection)
            row.IsChecked = false;
    }

    /// <summary>
    /// Ticks every song but the newest copy of each group in the current search mode, newest being
    /// the one with the later file date.
    /// </summary>
    [RelayCommand]
    public void SelectAllOlderByDate()
    {
        if (_currentGroups.Count == 0)
        {
            StatusText = "No duplicate groups found. Please scan first.";
            return;
        }

        // Each group keeps the song that NewerByDate ranks newest; the returned set holds the
        // rest.
        HashSet<Song> selected = DuplicateSelectionRules.SelectAllButNewest(GroupSongs, DuplicateSelectionRules.NewerByDate);
        ApplySelection(selected);

        StatusText = $"Selected {selected.Count} older song(s) by date across " +
                    $"{_currentGroups.Count} groups." + PackNote();
        _logger.Log(LogLevel.Information, StatusText);
    }

    /// <summary>
    /// The package version of every duplicate, read off the disk rather than from the song cache.
    /// </summary>
    [RelayCommand]
    public async Task SelectAllOlderByVersion()
    {
        if (_currentGroups.Count == 0)
        {
            StatusText = "No duplicate groups found. Please scan first.";
            return;
        }

        ControlsEnabled = false;
        StatusText = "Reading package versions...";
        try
        {
            // Only paths not already read are listed, without regard to case, so a second run
            // reads only files new to the groups.
            var files = GroupSongs.SelectMany(g => g).Select(s => s.FilePath).Where(p => !_rawVersions.ContainsKey(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var (path, version) in await Task.Run(async () =>
            {
                var read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Count; i++)
                {
                    // Progress goes to the UI thread every 10 files; with 25 files it posts at 0,
                    // 10 and 20. A post that arrives once idle is skipped, so it cannot overwrite
                    // the final status.
                    if (i % 10 == 0)
                    {
                        string text = $"Reading package versions ({i}/{files.Count})...";
                        Dispatcher.UIThread.Post(() => { if (!ControlsEnabled) StatusText = text; });
                    }
                    // A null result is stored too, so that file is not read again on a later run
                    // and VersionOf falls back to the cached version.
                    read[files[i]] = await ReadPackageVersionAsync(files[i]);
                }

                return read;
            }))
                _rawVersions[path] = version;

            var selected = DuplicateSelectionRules.SelectAllButNewest(GroupSongs, DuplicateSelectionRules.NewerByVersion(VersionOf));
            ApplySelection(selected);

            StatusText = $"Selected {selected.Count} older song(s) by version across " +
                        $"{_currentGroups.Count} groups." + PackNote();
            _logger.Log(LogLevel.Information, StatusText);
        }
        catch (Exception ex)
        {
            StatusText = "Couldn't select by version: " + ex.Message;
            _logger.Log(LogLevel.Error, StatusText);
        }
        finally
        {
            SetIdle();
        }
    }

    /// <summary>
    /// The on-disk version, or the cached one when the file gave none.
    /// </summary>
    private string? VersionOf(Song song)
    {
        // A missing or blank disk version falls back to the cached Version, formatted with the
        // invariant culture. With neither, it is null.
        if (!_rawVersions.TryGetValue(song.FilePath, out string? raw) || string.IsNullOrWhiteSpace(raw))
            return song.Version.HasValue ? song.Version.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

        return raw;
    }

    /// <summary>
    /// One package's version, read from its toolkit version entry. Null for a package that is
    /// missing, has no such entry or cannot be read.
    /// </summary>
    private async Task<string?> ReadPackageVersionAsync(string path)
    {
        try
        {
            // A missing file returns before the package is opened.
            if (!File.Exists(path))
                return null;

            var entries = await PsarcEditor.ListEntries(path);
            if (!entries.Contains("toolkit.version"))
                return null;

            var data = await PsarcEditor.ExtractEntry(path, "toolkit.version");
            // The entry's bytes are read as UTF-8 text, and the value is taken from its Version
            // field.
            return new ToolkitMetadataParser(Encoding.UTF8.GetString(data)).ParsePackage("Version");
        }
        catch (Exception exceptionError)
        {
            _logger.Log(LogLevel.Warning, "Couldn't read the package version of " + path + ": " + exceptionError.Message);
            return null;
        }
    }

    private void ApplySelection(HashSet<Song> selected)
    {
        // Every row is assigned, so ticks that are not in the new set are cleared as well.
        foreach (SelectableSong row in DuplicateCollection)
            row.IsChecked = selected.Contains(row.Song);
    }

    private string PackNote()
    {
        // Counts the pack rows currently in the grid, whether or not the rule just applied touched
        // them.
        int skipped = DuplicateCollection.Count(r => DuplicateSelectionRules.IsPackRow(r.Song));
        return skipped > 0 ? $" {skipped} song(s) inside song packs were left alone." : "";
    }

    [RelayCommand]
    public void ClearSelection()
    {
        ClearChecks();
        StatusText = "Selection cleared.";
    }

    [RelayCommand]
    public async Task OpenFolder(SelectableSong? row)
    {
        // A null row and a path with no directory part both end up at the message below.
        string? folder = row is null ? null : Path.GetDirectoryName(row.Song.FilePath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            StatusText = "That folder doesn't exist any more.";
            return;
        }

        await _dialogService.OpenFolderAsync(folder);
    }

    [RelayCommand]
    public void ShowInSongManager(SelectableSong? row)
    {
        if (row is null)
            return;

        // The song is selected before navigating, so Song Manager has the request when it comes
        // into view.
        _messenger.Send(new SelectSongsRequested(new[] { row.Song.FilePath }));
        _messenger.Send(new NavigateToPluginRequested("Song Manager"));
    }

    partial void OnSearchModeChanged(DuplicateType value)
    {
        // SearchModeIndex is computed, so the index binding is told to refresh before the mode is
        // saved.
        OnPropertyChanged(nameof(SearchModeIndex));
        SaveUiState("Duplicates.SearchMode", value.ToString());
    }

    /// <summary>
    /// Stored as "1" or "0"; LoadUiState reads only "0" as false.
    /// </summary>
    partial void OnIncludeDisabledChanged(bool value) => SaveUiState("Duplicates.IncludeDisabled", value ? "1" : "0");
}
