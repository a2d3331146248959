/*
 * Runs library upkeep for the song manager. After a scan, it checks the song list against the
 * synced Ignition catalog and, if enabled, against the user's Ignition collection, then applies
 * the results on the UI thread and saves. There are commands to back up the song folder and to
 * clear leftover files out of 'dlc'. Small option types back the tuning, tag and folder filters,
 * and each filter box calls back to its owner when it is ticked.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.Tags;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.SongManager;

internal partial class SongManagerViewModel : ViewModelBase,
    IExportableGrid,
    ILeavable,
    IActivatable,
    IRecipient<SongsChanged>,
    IRecipient<SongsRescanRequested>,
    IRecipient<SelectSongsRequested>,
    IRecipient<SongUserDataChanged>,
    IPaletteCommandSource
{
    /// <summary>
    /// After a scan: marks the songs the synced Ignition catalog has newer, and, when asked to and
    /// signed in, tags each song with its place in the user's Ignition collection.
    /// </summary>
    private async Task CheckForUpdatesAfterScanAsync()
    {
        // The check runs only if a catalog mirror exists or the collection check is enabled and
        // the user is signed in; otherwise it returns before doing any work.
        var library = _serviceProvider.GetRequiredService<IgnitionLibraryService>();
        bool useCatalog = library.Catalog.HasMirror;
        bool checkCollection = _appSettings.CheckForUpdateOnScan && _serviceProvider.GetRequiredService<IgnitionUserService>().IsLoggedIn;
        if (!useCatalog && !checkCollection) return;
        // One list is passed to both checks and later to ApplyCollectionTags, so tags land on
        // exactly the songs that were compared.
        List<Song> snapshot = _sharedData.ReadCollection(c => c.ToList());

        try
        {
            var matches = useCatalog
                ? await library.MatchLibraryAsync(snapshot)
                : null;
            CollectionComparisonResult? result = null;
            if (checkCollection)
            {
                _logger.Log(LogLevel.Information, "Checking for song updates after scan...");
                result = await _ignitionCollectionComparer.CompareAsync(snapshot);
                _logger.Log(LogLevel.Information,
                    result.Outdated.Count > 0 ? $"Found {result.Outdated.Count} outdated song(s) in your collection." : "All songs are up to date.");
            }

            // ApplyResults changes songs and refreshes the view, so it is marshalled to the UI
            // thread; it is a local function that captures result and matches.
            await Dispatcher.UIThread.InvokeAsync(ApplyResults);

            // The scan saved before this check; a scan running now saves the file itself.
            if (!_scanGate.IsRunning) await SaveSongCollectionToFile();

            void ApplyResults()
            {
                // A truncated comparison is left unapplied, so a partial answer never tags songs.
                if (result != null && !result.Truncated)
                {
                    ApplyCollectionTags(snapshot, result);
                }

                if (matches != null)
                {
                    var count = library.ApplyToSongs(matches);
                    _logger.Log(LogLevel.Information, $"Ignition catalog: {count} song(s) have a newer version.");
                }

                SongCollectionView.Refresh();
                AfterRowDataChanged(false);
            }
        }
        catch (Exception ex)
        {
            // Any failure in matching, comparing, applying or saving is logged as a warning and
            // swallowed, so the scan is not interrupted.
            _logger.Log(LogLevel.Warning, "Post-scan update check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Picks the songs whose user-data key is in keys; keys must be set before SelectMatching is
    /// called, and an empty set yields an empty list.
    /// </summary>
    private sealed class SongKeyMatcher
    {
        public HashSet<string> keys = null!;
        /// <summary>
        /// The HasKey delegate is created on the first call and cached in _hasKey for later calls.
        /// </summary>
        public List<Song> SelectMatching(ObservableCollection<Song> c) => c.Where(_hasKey ??= HasKey).ToList();
        public Func<Song, bool>? _hasKey;
        public bool HasKey(Song s) => keys.Contains(SongUserDataStore.KeyFor(s));
    }

    private enum EmptyKind
    {
        None,
        Filtered,
        Library
    }

    [RelayCommand]
    private async Task BackupSongLibraryAsync()
    {
        // The survey runs on the thread pool; an empty result ends the command with a message
        // naming the DLC folder.
        var (files, size) = await Task.Run(_fileTools.SurveySongLibrary);
        if (files.Count == 0)
        {
            await _dialogService.ShowSimpleDialogAsync("There's nothing to back up - no files found in:" + Environment.NewLine + _appSettings.Rs2DlcFolder);
            return;
        }

        // The last backup folder is offered only while it still exists.
        var suggested = Directory.Exists(_appSettings.LibraryBackupFolder) ? _appSettings.LibraryBackupFolder : "";
        var destination = await _dialogService.ShowOpenFolderDialogAsync("Choose where to save the backup", suggested);
        if (string.IsNullOrEmpty(destination))
        {
            return;
        }

        var libraryRoot = Path.GetFullPath(_appSettings.Rs2DlcFolder);
        var destinationFull = Path.GetFullPath(destination);
        var libraryPrefix = Path.TrimEndingDirectorySeparator(libraryRoot) + Path.DirectorySeparatorChar;
        // The destination is refused if it is the library root or lies inside it, compared
        // case-insensitively. With library C:\Games\dlc, C:\Games\dlc\bak is rejected, while
        // C:\Games\dlc2 passes because the prefix ends in a separator.
        if (Path.TrimEndingDirectorySeparator(destinationFull).Equals(Path.TrimEndingDirectorySeparator(libraryRoot), StringComparison.OrdinalIgnoreCase)
            || destinationFull.StartsWith(libraryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            await _dialogService.ShowSimpleDialogAsync("Pick a folder outside your song library - backing it up into itself would copy the copy.");
            return;
        }

        // The subfolder is stamped to the minute in local time, so two runs in the same minute
        // share one target.
        var target = Path.Combine(destination, $"OBVERA Library Backup {DateTime.Now:yyyy-MM-dd HHmm}");

        var summary = $"From: {libraryRoot}{Environment.NewLine}To:   {target}{Environment.NewLine}Size: {FormatSize(size)}";
        var space = FreeSpaceWarning(destination, size);
        if (!await _dialogService.ShowYesNoDialogAsync($"Copy all {files.Count} files from your song library to this folder?" +
                Environment.NewLine + Environment.NewLine +
                "Nothing in the game folder is moved or changed. Subfolders are kept as they are, so restoring is a plain copy back. A file that's already in the backup with the same size is left alone, so running this again only copies what changed." +
                space,
                summary, "Backup Song Library"))
        {
            return;
        }

        // The chosen folder is remembered only after the user confirms.
        _appSettings.LibraryBackupFolder = destination;
        _appSettings.SaveSettingsToFile();

        var progress = CreateFileOperationProgress();
        var result = await _fileTools.BackupSongLibrary(files, target, progress);

        if (await _dialogService.ShowYesNoDialogAsync(
                $"Backup finished: {result.Processed} copied, {result.Skipped} already there, {result.Failed} failed." +
                Environment.NewLine + Environment.NewLine +
                "Open the backup folder?", target, "Backup Song Library"))
        {
            await _dialogService.OpenFolderAsync(target);
        }
    }

    [RelayCommand]
    private async Task CleanDlcFolderAsync()
    {
        // This list is used only for the count and the summary; CleanDlcFolder gets no list and
        // finds the files on its own.
        var junk = await Task.Run(_fileTools.FindCleanableDlcFiles);
        if (junk.Count == 0)
        {
            await _dialogService.ShowSimpleDialogAsync("Nothing to clean. The 'dlc' folder holds no leftover .bak, .cor, .dup, .max or .org files.");
            return;
        }

        if (!await _dialogService.ShowYesNoDialogAsync(
            $"Move {junk.Count} leftover file{(junk.Count == 1 ? "" : "s")} out of your 'dlc' folder?" +
            Environment.NewLine + Environment.NewLine +
            "Repairs and backups leave these behind. Rocksmith ignores them, so they only take up space in the game folder - each one moves to its OBVERA folder below. A file already there wins and the copy in 'dlc' is deleted. Your .psarc songs are left alone.",
            BuildCleanSummary(junk), "Clean 'dlc' Folder"))
        {
            return;
        }

        var progress = CreateFileOperationProgress();
        await _fileTools.CleanDlcFolder(progress);
    }
}

/// <summary>
/// ToString returns Name, so a control that shows the option as text displays its name.
/// </summary>
internal sealed record TuningOption(string Name, short[]? Offsets)
{
    public override string ToString() => Name;
}

internal sealed partial class TagFilterOption : ObservableObject
{
    /// <summary>
    /// The backing field is set directly, so the starting checked state does not fire the changed
    /// callback.
    /// </summary>
    public TagFilterOption(string name, int count, bool isChecked, Action changed)
    {
        _changed = changed;
        Name = name;
        Count = count;
        _isChecked = isChecked;
    }

    public string Name { get; }
    public int Count { get; }

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// Each later toggle, on or off, calls the owner's callback.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _changed();

    private readonly Action _changed;
}

internal sealed partial class FolderFilterOption : ObservableObject
{
    /// <summary>
    /// As with tags, _isChecked is set directly here, so the initial state does not report a pick.
    /// </summary>
    public FolderFilterOption(string value, string label, int count, bool isChecked, Action<FolderFilterOption> picked)
    {
        _picked = picked;
        Value = value;
        Label = label;
        Count = count;
        _isChecked = isChecked;
    }

    public string Value { get; }
    public string Label { get; }
    public int Count { get; }

    /// <summary>
    /// The value is declared as a non-nullable string but can still arrive as null; such an entry
    /// reports no count.
    /// </summary>
    public bool HasCount => Value != null;

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// Only checking a box reports a pick; unchecking it calls nothing.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        if (value)
        {
            _picked(this);
        }
    }

    private readonly Action<FolderFilterOption> _picked;
}
