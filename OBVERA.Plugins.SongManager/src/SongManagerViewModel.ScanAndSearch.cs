using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.DataGridFiltering;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.PsarcTools;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DialogHostAvalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using OBVERA.LocalTools;

namespace OBVERA.Plugins.SongManager;

partial class SongManagerViewModel : ViewModelBase, IExportableGrid, ILeavable, IActivatable,
    IRecipient<SongsChanged>,
    IRecipient<SongsRescanRequested>,
    IRecipient<SelectSongsRequested>,
    IRecipient<SongUserDataChanged>,
    IPaletteCommandSource
{
    /// <summary>
    /// Starts a quick rescan of the song collection.
    /// </summary>
    [RelayCommand]
    public void TriggerRescan()
    {
        PopulateSongManager();
    }

    [RelayCommand]
    private void CancelScan()
    {
        // The source may be disposed between the null check and Cancel; that race is swallowed.
        try { _scanCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    // Scan only, never writes the collection. Existing songs are passed on so the scanner
    // can reuse them.
    private async Task RescanSongCollection(List<string> filesList, IReadOnlyList<Song>? existingSongs = null)
    {
        // Each scan owns its own token source; the field is cleared before disposal so a later
        // cancel never reaches a disposed source.
        System.Threading.CancellationTokenSource scanCts = new();
        try
        {
            _scanCts = scanCts;

            string? hint = null;
            // The hard-drive hint is shown only when there is nothing to reuse, since only a first
            // scan reads every file in full.
            if ((existingSongs is null || existingSongs.Count <= 0)
                && DriveKind.IsHardDrive(_appSettings.Rs2DlcFolder) == true)
            {
                hint = "Hard drive: the first scan takes a few minutes";
                _logger.Log(LogLevel.Information, $"First scan of {filesList.Count} files on a hard drive.");
            }
            else if (CacheFromOlderVersion)
            {
                hint = "Updating your library for this version";
            }

            // Created on the UI thread so reports arrive there.
            IProgress<FileOperationProgress> scanProgress = await Dispatcher.UIThread.InvokeAsync(() => CreateScanProgress(hint));
            try
            {
                await _fileScanner.ParseSongs(SongCollection, filesList, scanProgress, scanCts.Token, existingSongs);
            }
            finally
            {
                // Cleared in the inner finally, before the outer finally disposes the source.
                _scanCts = null;
            }
        }
        finally
        {
            scanCts?.Dispose();
        }
    }

    private IProgress<FileOperationProgress> CreateScanProgress(string? note)
    {
        Stopwatch clock = Stopwatch.StartNew();
        return new Progress<FileOperationProgress>(report =>
        {
            _progressService.Processed = report.Done;
            _progressService.Total = report.Total;
            _progressService.Skipped = report.Skipped;
            _progressService.Failed = report.Failed;
            _progressService.CurrentFile = report.CurrentFile;
            _progressService.Detail = ScanDetail(report.Done, report.Total, clock.Elapsed, note);
        });
    }

    /// <summary>
    /// The progress line's detail: an optional note and, once a few files are done, the
    /// rate in files per second and an estimate of the time left.
    /// </summary>
    internal static string ScanDetail(int done, int total, TimeSpan elapsed, string? note)
    {
        string rate = "";
        // No rate before 3 seconds and 10 files, so an early burst or a slow start doesn't give a
        // wild estimate.
        if (elapsed.TotalSeconds >= 3.0 && done >= 10)
        {
            double filesPerSecond = done / elapsed.TotalSeconds;
            // Example: 120 of 600 files done in 8 s is 15 files/s; 480 left takes 32 s, so "15
            // files/s · under a minute left". Max guards against done exceeding total.
            TimeSpan eta = TimeSpan.FromSeconds(Math.Max(0, total - done) / filesPerSecond);
            string ends = eta.TotalSeconds < 60.0
                ? "under a minute left"
                : $"about {Math.Ceiling(eta.TotalMinutes):0} min left";
            rate = $"{filesPerSecond:0} files/s · {ends}";
        }

        if (string.IsNullOrEmpty(note)) return rate;
        // Either part may be empty; the separator appears only when both are present.
        return rate.Length == 0 ? note : note + " · " + rate;
    }

    // Returns true when a fresh collection was written and the caller may persist it.
    private async Task<bool> Rescan(bool fullRescan)
    {
        // Never touch the collection on a path that can't be read: the scan refuses and
        // everything stays as it was.
        if (string.IsNullOrEmpty(_appSettings.RsInstalledDir))
        {
            _logger.Log(LogLevel.Warning, "No valid Rocksmith installation directory configured.");
            ShowScanProblem("No Rocksmith folder is set, so there's nothing to scan.");
            ToggleUiControls(true);
            return false;
        }

        // An unreachable drive must not look like an empty library, so the scan stops here and the
        // saved list stays as it was.
        if (!Directory.Exists(_appSettings.Rs2DlcFolder))
        {
            _logger.Log(LogLevel.Warning, $"The dlc folder can't be reached: {_appSettings.Rs2DlcFolder}");
            ShowScanProblem($"Can't reach the dlc folder: {_appSettings.Rs2DlcFolder}. If it's on an external or network drive, check that it's connected. Your song list is unchanged.");
            ToggleUiControls(true);
            return false;
        }

        List<string> filesList;
        try
        {
            // Inlay files are dropped by name, case-insensitively, before scanning.
            filesList = _fileScanner.FilesList(_appSettings.Rs2DlcFolder, _appSettings.IncludeCustomPacks)
                .Where(fi => !fi.Contains("inlay", StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Failed to enumerate songs: " + ex.Message);
            ShowScanProblem("Couldn't read the dlc folder " + _appSettings.Rs2DlcFolder + ": " + ex.Message);
            ToggleUiControls(true);
            return false;
        }

        // An empty file list is treated as an offline or wrong folder, not as a library with no
        // songs, so nothing is cleared.
        if (filesList.Count == 0)
        {
            _logger.Log(LogLevel.Warning, $"No Rocksmith 2014 songs found in: {_appSettings.Rs2DlcFolder}. Library left unchanged.");
            ShowScanProblem($"No songs (.psarc files) found in {_appSettings.Rs2DlcFolder}. Your song list is unchanged. If the folder is on a drive that's offline, reconnect it.");
            ToggleUiControls(true);
            return false;
        }

        try
        {
            // Snapshot taken before any clearing, so a full rescan that is cancelled or throws can
            // put the library back and the scanner can reuse existing entries.
            IReadOnlyList<Song> existingSnapshot = _sharedData.ReadCollection(c => c.ToList());

            if (fullRescan)
            {
                // A full rescan empties the shared collection and the grid before scanning, and
                // other views are told at once.
                _sharedData.WriteCollection(c => c.Clear());
                await Dispatcher.UIThread.InvokeAsync(() => SongCollection.Clear());
                _messenger.Send(new SongsChanged { Source = "SongManager" });
            }
            else
            {
                // A quick scan starts the grid from the shared library, so a song another page
                // removed from it doesn't come back from the grid's older list.
                await Dispatcher.UIThread.InvokeAsync(() => SongCollection.ReplaceAll(existingSnapshot));
            }

            try
            {
                await RescanSongCollection(filesList, existingSnapshot);
                // The scan filled the grid's collection with the whole library; it becomes the
                // shared collection the save writes.
                List<Song> scanned = await Dispatcher.UIThread.InvokeAsync(() => SongCollection.ToList());
                _sharedData.WriteCollection(c => RestoreCollection(c, scanned));
            }
            catch (OperationCanceledException)
            {
                // A cancel restores the snapshot only on a full rescan; a quick rescan never
                // cleared anything. No save follows because false is returned.
                if (fullRescan)
                {
                    _sharedData.WriteCollection(c => RestoreCollection(c, existingSnapshot));
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (!string.IsNullOrEmpty(SearchText)) SearchCdlc(SearchText, force: true);
                        else RebuildSongList(clearSearchBox: false, force: true);
                    });
                    _messenger.Send(new SongsChanged { Source = "SongManager" });
                }
                _scanCancelled = true;
                _logger.Log(LogLevel.Information, "Scan stopped.");
                return false;
            }
            catch
            {
                // Any other failure restores the snapshot the same way, tells other views, and
                // rethrows so the caller can report it.
                if (fullRescan)
                {
                    _sharedData.WriteCollection(c => RestoreCollection(c, existingSnapshot));
                    _messenger.Send(new SongsChanged { Source = "SongManager" });
                }
                throw;
            }

            return true;
        }
        finally
        {
            // Runs on every exit, including the early returns above, so the controls come back and
            // the progress line is reset.
            ToggleUiControls(true);
            Dispatcher.UIThread.Post(() =>
            {
                _progressService.Processed = 0;
                _progressService.Total = 0;
                _progressService.CurrentFile = string.Empty;
                _progressService.Detail = string.Empty;
            });
        }
    }

    /// <summary>
    /// Freshly repaired songs changed on disk, so their entries in the collection are re-parsed
    /// on the spot instead of making the user wait for a full rescan.
    /// </summary>
    private async Task RefreshRepairedSongsAsync(IReadOnlyList<SongRepairResult> results)
    {
        int refreshed = await RefreshSongsAsync(results.Where(r => r.Success && !string.IsNullOrEmpty(r.FilePath)).Select(r => r.FilePath));
        if (refreshed > 0) _logger.Log(LogLevel.Information, $"Refreshed {refreshed} repaired song(s) without a library rescan.");
    }

    [RelayCommand]
    public async Task RescanSelectedSongs()
    {
        if (!MenuStripEnabled) return;

        (List<Song> songs, SongScope scope) = ResolveScope(DisplayedSongs, ClickSelectedItems.OfType<Song>().ToList());
        // Rescan selected refuses to fall back to every displayed song; whole-library work belongs
        // to Rescan.
        if (scope == SongScope.AllDisplayed || songs.Count == 0)
        {
            await _dialogService.ShowSimpleDialogAsync("Check or highlight the songs to rescan first. Use Rescan to rescan the whole library.");
            return;
        }

        try
        {
            int refreshed = await RefreshSongsAsync(songs.Select(s => s.FilePath));
            _logger.Log(LogLevel.Information, $"Rescanned {refreshed} of {songs.Count} selected song(s).");
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Rescanning the selected songs failed: " + ex.Message);
            await _dialogService.ShowSimpleDialogAsync("Rescanning the selected songs failed:\n\n" + ex.Message);
        }
    }

    // Shared by Rescan selected and the post-repair refresh, so both keep the date added,
    // the ignored issues and the selection rather than coming back as a fresh read.
    private async Task<int> RefreshSongsAsync(IEnumerable<string> paths)
    {
        // Missing files and duplicate paths are dropped first; no existing file gives 0 and
        // nothing changes.
        List<string> repairedPaths = paths.Where(p => !string.IsNullOrEmpty(p) && File.Exists(p))
            .Distinct().ToList();
        if (repairedPaths.Count == 0) return 0;

        PsarcExplorer explorer = _serviceProvider.GetRequiredService<PsarcExplorer>();
        List<Song> fresh = new();
        // Parsing runs off the UI thread. One bad file is logged and skipped so the rest still
        // refresh.
        await Task.Run(async () =>
        {
            foreach (string path in repairedPaths)
            {
                try
                {
                    Song? song = await explorer.ParseFileFlat(path);
                    if (song != null) fresh.Add(song);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Warning, $"Re-parse failed for {path}: {ex.Message}");
                }
            }
        });

        if (fresh.Count == 0) return 0;

        _sharedData.WriteCollection(collection =>
        {
            Dictionary<string, int> index = IndexByPath(collection);
            foreach (Song song in fresh)
            {
                // Only paths already in the collection are replaced; a fresh parse never adds a
                // new song. User-owned fields are copied across so the refresh doesn't reset them.
                if (index.TryGetValue(song.FilePath, out int i))
                {
                    Song existing = collection[i];
                    song.DateAdded = existing.DateAdded;
                    song.IgnoredIssues = existing.IgnoredIssues;
                    song.Selected = existing.Selected;
                    collection[i] = song;
                }
            }
        });

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            ApplyUserData(fresh);

            Dictionary<string, int> index = IndexByPath(SongCollection);
            // The highlighted row is swapped for its fresh copy too, so the highlight follows it.
            string? currentPath = (SongCollectionView.CurrentItem as Song)?.FilePath;
            // Status text is held back while rows are swapped and updated once afterwards.
            _suppressStatusText = true;
            try
            {
                foreach (Song song in fresh)
                {
                    // Paths not in the grid, such as filtered-out songs, are updated in the shared
                    // collection only.
                    if (index.TryGetValue(song.FilePath, out int i)) SongCollection[i] = song;
                }
            }
            finally
            {
                _suppressStatusText = false;
            }
            SongCollectionView.Refresh();
            if (fresh.FirstOrDefault(song => song.FilePath == currentPath) is { } current)
                SongCollectionView.MoveCurrentTo(current);
            UpdateStatusText();
            UpdateChipCounts();

            // A running scan saves the file itself; two writers of one file would race.
            if (!_scanGate.IsRunning) await SaveSongCollectionToFile();
        });

        _messenger.Send(new SongsChanged { Source = "SongManager" });
        return fresh.Count;
    }

    /// <summary>
    /// Puts the cached library back when a scan fails, so a crash or a cancel doesn't leave
    /// a half-built library on screen. Called on the collection's write lock; the collection
    /// keeps its identity so the grid never has to be re-bound.
    /// </summary>
    internal static void RestoreCollection(IList<Song> target, IReadOnlyList<Song> snapshot)
    {
        target.Clear();
        foreach (Song song in snapshot) target.Add(song);
    }

    /// <summary>
    /// Path to index map for applying per-song fixes. First entry wins on a path collision so
    /// repeated paths can't throw.
    /// </summary>
    private static Dictionary<string, int> IndexByPath(IList<Song> songs)
    {
        // Case-insensitive, so paths differing only in case map to the same entry.
        Dictionary<string, int> index = new(songs.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < songs.Count; i++) index.TryAdd(songs[i].FilePath, i);
        return index;
    }

    public async Task SaveSongCollectionToFile()
    {
        string fileName = Path.GetFileName(Constants.SongsInfoPath);

        if (await _sharedData.SaveSongCollectionToFileAsync(true))
        {
            _logger.Log(LogLevel.Information, "Saved File: " + fileName);
        }
        else
        {
            _logger.Log(LogLevel.Warning, "Could not save " + fileName + " - it may be open in another program.");
        }
    }

    private void PopulateSongManager(bool fullRescan = false)
    {
        if (!_scanGate.TryBegin(fullRescan))
        {
            _logger.Log(LogLevel.Information, "Scan already in progress; another will run when it finishes.");
            return;
        }

        _logger.Log(LogLevel.Information, fullRescan
            ? "Performing full rescan of song collection ..."
            : "Performing quick rescan of song collection ...");

        _scanCancelled = false;
        ToggleUiControls(false);

        _ = Task.Run(async () =>
        {
            bool checkForUpdates = false;
            try
            {
                if (!await Rescan(fullRescan)) return;

                // A queued rerun sets a reload flag and saves only; otherwise the scan saves,
                // reloads from the file straight away and checks for song updates.
                if (_scanGate.RerunQueued)
                {
                    _needsReload = true;
                    await SaveSongCollectionToFile();
                }
                else
                {
                    // The second pass's save must land before reloading from that file, or the
                    // reload would read the previous list.
                    await SaveSongCollectionToFile();
                    await LoadFromSaveFileAsync();
                    checkForUpdates = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Rescan failed: " + ex);
                ReportScanFailure(ex);
            }
            finally
            {
                // End reports whether another scan was queued meanwhile. If none is, the
                // controls come back and the progress line is cleared; if one is and this scan was
                // cancelled, the cancel is passed on; otherwise the queued scan starts.
                (bool queued, bool queuedFull) = _scanGate.End();
                if (!queued)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        ToggleUiControls(true);
                        _progressService.Processed = 0;
                        _progressService.Total = 0;
                        _progressService.CurrentFile = string.Empty;
                        _progressService.Detail = string.Empty;
                    });
                    // Started once the scan has ended, so the check's save isn't taken for a scan's.
                    if (checkForUpdates) _ = CheckForUpdatesAfterScanAsync();
                }
                else if (_scanCancelled)
                {
                    try { _scanCts?.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
                else
                {
                    PopulateSongManager(queuedFull);
                }
            }
        });
    }

    /// <summary>
    /// Reads the library back from the saved file into the shared collection and shows it,
    /// with the search and filters in force.
    /// </summary>
    internal async Task LoadFromSaveFileAsync()
    {
        if (!await _sharedData.LoadSongCollectionFromFileAsync()) return;
        // Tags and ratings go onto the freshly read songs once their stores are loaded.
        await _userDataLoaded;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ApplyUserData(_sharedData.ReadCollection(c => c.ToList()));
            // A scan that reloads still holds the gate, so the rebuild is forced.
            if (!string.IsNullOrEmpty(SearchText)) SearchCdlc(SearchText, force: true);
            else RebuildSongList(clearSearchBox: false, force: true);
            SongsMasterVisible = SongCollection.Count > 0;
            UpdateChipCounts();
            UpdateStatusText();
        });
    }

    /// <summary>
    /// Surfaces a failed scan that has no place of its own to sit, like the one fired off
    /// right after startup, so the user isn't left with a library that never appears.
    /// </summary>
    private void ReportScanFailure(Exception ex)
    {
        // Posted to the UI thread because the scan runs in the background; a dialog that can't be
        // shown is logged rather than thrown into the dispatcher.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await _dialogService.ShowSimpleDialogAsync(
                    "Rescanning your songs failed, so the list may be out of date. Press Rescan to try again."
                    + Environment.NewLine + Environment.NewLine + ex.Message);
            }
            catch (Exception showEx)
            {
                _logger.Log(LogLevel.Error, "Couldn't show the scan failure: " + showEx.Message);
            }
        });
    }

    private void RequestRescanSoon()
    {
        _rescanRequests?.Trigger();
    }

    private async Task UpdateToolStrip()
    {
        LoadSavedSettings();
        SaveSettingsIfAnyChangesWereMade();

        // The flag is cleared before rescanning so it triggers only one follow-up scan.
        if (_needsReload)
        {
            _needsReload = false;
            PopulateSongManager();
        }

        RebuildSongList(clearSearchBox: false);

        try
        {
            if (!string.IsNullOrEmpty(_appSettings.SearchString))
            {
                SearchCdlc(_appSettings.SearchString);
                // Short pause after applying the saved search; a failure clears the saved search
                // so it isn't retried on every visit.
                await Task.Delay(200);
            }
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Save Search caused exception: " + ex.Message);
            _appSettings.SearchString = string.Empty;
        }
    }

    /// <summary>
    /// The grid's column filtering model.
    /// </summary>
    internal IFilteringModel? ColumnFilters { get; set; }

    /// <summary>
    /// Songs currently rendered by the grid: what the view is filtered to, not the whole
    /// library.
    /// </summary>
    internal List<Song> DisplayedSongs
    {
        get
        {
            // With no column filter the whole SongCollection is returned rather than walking the
            // view.
            if (ColumnFilters is { Descriptors.Count: > 0 } && SongCollectionView != null)
            {
                return SongCollectionView.Cast<object>().OfType<Song>().ToList();
            }
            return SongCollection.ToList();
        }
    }

    /// <summary>How many column filters are in force.</summary>
    private int ColumnFilterCount => ColumnFilters?.Descriptors.Count ?? 0;

    /// <summary>
    /// Resolves what a song command acts on from the songs that are checked and the rows that
    /// are highlighted, both restricted to the rows the grid currently shows.
    ///
    /// Checked is the deliberate multi-select and wins. Highlighted is what a single click
    /// selects, which is the natural way to aim a command at one song. AllDisplayed is the
    /// fallback, and means every displayed song: the filtered set, never the whole library.
    /// </summary>
    internal static (List<Song> songs, SongScope scope) ResolveScope(
        IReadOnlyList<Song> displayed, IReadOnlyList<Song> highlighted)
    {
        // Checked songs win even when rows are highlighted; only displayed songs count, so checked
        // songs hidden by filters are left out.
        List<Song> checked_ = displayed.Where(s => s.Selected).ToList();
        if (checked_.Count > 0) return (checked_, SongScope.Checked);

        HashSet<Song> displayedSet = displayed.ToHashSet();
        // Highlighted rows are deduplicated and kept only if still displayed, so a stale highlight
        // can't aim a command at a hidden song.
        List<Song> rows = highlighted.Distinct().Where(displayedSet.Contains).ToList();
        if (rows.Count > 0) return (rows, SongScope.Highlighted);

        return (displayed.ToList(), SongScope.AllDisplayed);
    }

    /// <summary>
    /// The note attached to a "this only applies to what's shown" confirm, naming the songs
    /// a checked selection is leaving out.
    /// </summary>
    internal static string HiddenCheckedSuffix(int hiddenChecked) => hiddenChecked switch
    {
        0 => "",
        1 => " - 1 checked song is hidden by filters and won't be included",
        var n => $" - {n} checked songs are hidden by filters and won't be included",
    };

    [RelayCommand]
    private void PerformSearch()
    {
        if (!string.IsNullOrEmpty(SearchText))
            SearchCdlc(SearchText);
        else
            RebuildSongList();
    }

    [RelayCommand]
    private void SelectAllSongs()
    {
        foreach (Song s in DisplayedSongs) s.Selected = true;
        UpdateStatusText();
    }

    /// <summary>
    /// Drag-to-check: sets every displayed song between the row the gesture started on and the
    /// one it ended on, in display order.
    /// </summary>
    internal void SetCheckedRange(Song anchor, Song target, bool state)
    {
        // Uses display order, so the range follows the current sort and filter. If either end is
        // not shown, nothing is checked but the status still updates.
        List<Song> rows = SongCollectionView?.Cast<Song>().ToList() ?? new List<Song>();
        int from = rows.IndexOf(anchor);
        int to = rows.IndexOf(target);
        if (from >= 0 && to >= 0)
        {
            int lo = Math.Min(from, to);
            int hi = Math.Max(from, to);
            for (int i = lo; i <= hi; i++) rows[i].Selected = state;
        }
        UpdateStatusText();
    }

    [RelayCommand]
    private void DeselectAllSongs()
    {
        ClearSongSelection();
    }

    /// <summary>
    /// Unchecks everything, walking the whole collection instead of just what's on screen,
    /// and clears the highlighted rows.
    /// </summary>
    private void ClearSongSelection()
    {
        // Goes through the shared collection's write lock so songs hidden by filters are unchecked
        // too.
        _sharedData.WriteCollection(c => { foreach (Song song in c) song.Selected = false; });
        ClickSelectedItems.Clear();
        UpdateStatusText();
    }

    /// <summary>
    /// True while the background scan owns the shared collection.
    /// </summary>
    private bool ScanOwnsCollection => _scanGate.IsRunning;

    private void SearchCdlc(string criteria, bool force = false)
    {
        // Background scan is rebuilding the collection. Keep the search box text but
        // skip the rebuild so the UI thread doesn't stomp a half-filled collection.
        if (!force && ScanOwnsCollection) return;
        _appliedSearch = criteria;
        _appSettings.SearchString = criteria;

        List<Song> filtered = _sharedData.ReadCollection(c =>
            c.Where(fi => !fi.FileName.Contains("inlay", StringComparison.OrdinalIgnoreCase)).ToList());
        filtered = ApplyAdvancedFilters(filtered);

        List<Song> resultList = filtered.Where(x => SongFilterPredicates.MatchesSearch(x, criteria, AdvancedSearch)).ToList();

        SongCollection.ReplaceAll(resultList);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        _appliedSearch = string.Empty;
        _appSettings.SearchString = string.Empty;
        RebuildSongList(clearSearchBox: false);
        _logger.Log(LogLevel.Information, "Cleared search ...");
    }

    /// <param name="force">
    /// Bypass the <see cref="ScanOwnsCollection"/> guard, for callers that must refresh the
    /// grid while a scan owns the collection.
    /// </param>
    private void RebuildSongList(bool clearSearchBox = true, bool force = false)
    {
        // Skipped while a scan owns the collection, unless forced, so a half-filled list isn't
        // shown.
        if (!force && ScanOwnsCollection) return;
        if (clearSearchBox)
        {
            SearchText = string.Empty;
            _appSettings.SearchString = string.Empty;
        }

        List<Song> filtered = _sharedData.ReadCollection(c =>
            c.Where(fi => !fi.FileName.Contains("inlay", StringComparison.OrdinalIgnoreCase)).ToList());
        // The total is counted after the inlay filter but before the user filters.
        _totalSongCount = filtered.Count;
        filtered = ApplyAdvancedFilters(filtered);

        SongCollection.ReplaceAll(filtered);
    }

    /// <summary>
    /// Applies the active filters to a song list.
    /// </summary>
    private List<Song> ApplyAdvancedFilters(List<Song> songList)
    {
        SongManagerFilterState state = BuildFilterState();
        // "Needs attention" isn't a Song property, so it is applied here after the shared
        // predicates.
        bool attention = state.SongsWithIssuesOnly;
        // The flag is cleared on the state copy so the shared predicates don't act on it; the
        // local keeps the user's choice for the step below.
        state.SongsWithIssuesOnly = false;

        IEnumerable<Song> result = OBVERA.Core.Utils.SongFilterPredicates.Apply(
            songList, state, _appSettings.CharterName, _appSettings.Rs2DlcFolder);
        if (attention)
        {
            result = result.Where(SongAttention.NeedsAttention);
        }

        return result.ToList();
    }

    /// <summary>
    /// Recompute the effective list whenever any filter input changes.
    /// </summary>
    private void ApplyFiltersAndRefresh()
    {
        if (_suppressFilterRefresh) return;
        UpdateFilterButtonText();
        NotifyChipStates();
        PersistFilterState();
        if (!string.IsNullOrEmpty(SearchText))
        {
            SearchCdlc(SearchText);
        }
        else
        {
            RebuildSongList(clearSearchBox: false);
        }
    }

    [RelayCommand]
    private void ClearAdvancedFilters()
    {
        // Refresh is suppressed while each filter is reset, so the list is rebuilt and saved once
        // instead of once per setter.
        _suppressFilterRefresh = true;
        OnlyMyCdlc = false;
        ShowOutdatedOnly = false;
        FilterHasLeadOnly = false;
        FilterHasRhythmOnly = false;
        FilterHasBassOnly = false;
        FilterHasVocalsOnly = false;
        FilterSongsWithIssuesOnly = false;
        FilterSongPacksOnly = false;
        FilterDisabledOnly = false;
        FilterHideDisabled = false;
        FilterHideSongPacks = false;
        FilterHideSongsWithoutDD = false;
        ClearChipFilters();
        // Column filters are cleared too, so the displayed set goes back to the full list.
        ColumnFilters?.Clear();
        _suppressFilterRefresh = false;
        ApplyFiltersAndRefresh();
    }

    private int CountActiveAdvancedFilters()
    {
        return BuildFilterState().ActiveFilterCount;
    }

    private void UpdateFilterButtonText()
    {
        int count = CountMoreFilters();
        FilterButtonText = count > 0 ? $"More filters ({count})" : "More filters";
    }

    private void PersistFilterState()
    {
        _appSettings.SongManagerFilter = BuildFilterState().Serialize();
    }
}

/// <summary>What a song command acts on: the checked songs, the highlighted rows, or every displayed song.</summary>
internal enum SongScope { Checked, Highlighted, AllDisplayed }
