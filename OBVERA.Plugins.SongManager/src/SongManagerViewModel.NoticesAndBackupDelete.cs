/*
 * Handles the song list's user-facing parts: the notice banner, the empty-state overlay, the
 * selection and hidden-tick text, and the Backup, Delete and Organize batch actions. A notice's
 * text and callbacks live in fields shared by ShowNotice, DismissNotice and the two
 * RunNoticeAction commands, and a counter token stops stale auto-dismiss timers from closing a
 * newer notice. Backup and Delete both go through SelectionBackupDelete. It checks the selection,
 * runs the chosen operation, and only on success sends SongsChanged, updates the tool strip and
 * clears the selection. Both operations leave song pack files alone.
 */
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.FileOperations;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.SongManager;
internal partial class SongManagerViewModel : ViewModelBase, IExportableGrid, ILeavable, IActivatable,
    IRecipient<SongsChanged>,
    IRecipient<SongsRescanRequested>,
    IRecipient<SelectSongsRequested>,
    IRecipient<SongUserDataChanged>,
    IPaletteCommandSource
{
    /// <summary>
    /// Raising HasNoticeAction2 alongside the text lets the second button's visibility follow the
    /// text, since an empty string hides it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoticeAction2))]
    public partial string NoticeAction2Text { get; set; } = string.Empty;
    public bool IsNoticeVisible => NoticeText.Length > 0;
    public bool HasNoticeAction => NoticeActionText.Length > 0;
    public bool HasNoticeAction2 => NoticeAction2Text.Length > 0;

    /// <summary>
    /// Shows a message with optional action button(s) at the top of the song list. When
    /// seconds is positive the notice dismisses itself after that many seconds; otherwise
    /// it stays until acted on or dismissed.
    /// </summary>
    internal void ShowNotice(string text, int seconds = 0, string? action = null, Func<Task>? onAction = null,
        string? action2 = null, Func<Task>? onAction2 = null, bool scanProblem = false)
    {
        // Every notice field is set inside this local function so the whole update happens on the
        // UI thread, either straight away or through a post.
        void apply()
        {
            // Each shown notice gets a fresh token. For example, ShowNotice("A", 5) takes token 3,
            // and ShowNotice("B") two seconds later takes token 4. When A's timer fires it finds 4
            // instead of 3 and leaves B on screen.
            _noticeToken++;
            var token = _noticeToken;
            // A scan problem survives selection/filter changes, which otherwise replace
            // (or dismiss) whatever notice is showing.
            _noticeIsScanProblem = scanProblem;
            NoticeText = text;
            NoticeActionText = action ?? string.Empty;
            _noticeAction = onAction;
            NoticeAction2Text = action2 ?? string.Empty;
            _noticeAction2 = onAction2;

            // Zero or negative seconds starts no timer, so the notice stays until DismissNotice
            // runs.
            if (seconds > 0)
            {
                // The delay runs as a discarded thread-pool task, so the caller never waits for
                // it. Five seconds becomes Task.Delay(5000).
                _ = Task.Run(async () =>
                {
                    await Task.Delay(seconds * 1000);
                    // The dismissal is posted back to the UI thread because it changes bound
                    // properties and the token.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_noticeToken == token)
                        {
                            DismissNotice();
                        }
                    });
                });
            }
        }

        // When the caller is already on the UI thread, the notice is applied at once and is
        // visible before ShowNotice returns. Otherwise it is queued.
        if (Dispatcher.UIThread.CheckAccess())
        {
            apply();
        }
        else
        {
            Dispatcher.UIThread.Post(apply);
        }
    }

    /// <summary>
    /// Dismisses the notice only when it reports a scan problem.
    /// </summary>
    private void ClearScanProblemNotice()
    {
        // Notices that are not scan problems are left in place.
        if (_noticeIsScanProblem)
        {
            DismissNotice();
        }
    }

    [RelayCommand]
    private void DismissNotice()
    {
        // Bumping the token makes any pending auto-dismiss timer do nothing when it fires.
        _noticeToken++;
        _noticeAction = null;
        _noticeAction2 = null;
        _noticeIsScanProblem = false;
        NoticeText = string.Empty;
        NoticeActionText = string.Empty;
        NoticeAction2Text = string.Empty;
    }

    [RelayCommand]
    private async Task RunNoticeAction()
    {
        // The callback is read into a local before DismissNotice nulls the field.
        var action = _noticeAction;
        if (action is null)
        {
            return;
        }

        // Dismissing before awaiting the action means a notice that the action itself shows is not
        // wiped out afterwards.
        DismissNotice();
        await action();
    }

    [RelayCommand]
    private async Task RunNoticeAction2()
    {
        // Same pattern as RunNoticeAction, for the second button's callback.
        var action = _noticeAction2;
        if (action is null)
        {
            return;
        }

        DismissNotice();
        await action();
    }

    [RelayCommand]
    private void RunOpenSettings()
    {
        OpenSettingsPage();
    }

    private void OpenSettingsPage()
    {
        // Navigation is requested by sending a message with the "Settings" name rather than by
        // opening a page directly.
        _messenger.Send(new NavigateToPluginRequested("Settings"));
    }

    private void ShowScanProblem(string text)
    {
        // A scan-problem notice never times out, offers Retry (rescan) and Open Settings, and is
        // flagged so ClearScanProblemNotice can remove it later.
        ShowNotice(text,
            0,
            "Retry",
            () =>
            {
                TriggerRescan();
                return Task.CompletedTask;
            },
            "Open Settings",
            () =>
            {
                OpenSettingsPage();
                return Task.CompletedTask;
            },
            true);
    }

    // Empty-state overlay over the song list (distinct message for a search/filter
    // match vs. an empty DLC folder).
    public bool IsEmptyOverlayVisible => _emptyKind != EmptyKind.None && !IsScanningVisible;
    public bool IsEmptyFiltered => _emptyKind == EmptyKind.Filtered;
    public bool IsEmptyLibrary => _emptyKind == EmptyKind.Library;
    /// <summary>
    /// The Library message names the configured DLC folder. When _appSettings is null the
    /// interpolation leaves that part blank.
    /// </summary>
    public string EmptyStateText => _emptyKind == EmptyKind.Library
        ? $"No songs found in {_appSettings?.Rs2DlcFolder}."
        : "No songs match.";

    private void SetEmptyState(int shown, int total)
    {
        // The state depends on the counts. With shown 0 and total 12 it is Filtered, with shown 0
        // and total 0 it is Library, and with any shown above 0 it is None.
        var next = shown > 0 ? EmptyKind.None : (total > 0 ? EmptyKind.Filtered : EmptyKind.Library);
        // An unchanged state raises no notifications.
        if (next == _emptyKind)
        {
            return;
        }

        _emptyKind = next;
        // All four properties are computed from _emptyKind, so each one has to be raised by hand.
        OnPropertyChanged(nameof(IsEmptyOverlayVisible));
        OnPropertyChanged(nameof(IsEmptyFiltered));
        OnPropertyChanged(nameof(IsEmptyLibrary));
        OnPropertyChanged(nameof(EmptyStateText));
    }

    // Selection action context, surfaced beside the selection-link buttons.
    [ObservableProperty]
    public partial string SelectionLabel { get; set; } = "No songs selected";

    /// <summary>
    /// Ticks take priority over highlighted rows. Ticked 1 gives "Acting on 1 ticked song", and
    /// ticked 1200 gives "Acting on 1,200 ticked songs" with the current culture's group separator.
    /// </summary>
    private static string FormatSelectionLabel(int ticked, int highlighted)
    {
        if (ticked > 0)
        {
            return $"Acting on {ticked:N0} ticked song{(ticked == 1 ? "" : "s")}";
        }
        if (highlighted > 0)
        {
            return $"Acting on {highlighted:N0} highlighted song{(highlighted == 1 ? "" : "s")}";
        }
        return "No songs selected";
    }

    /// <summary>Search-match count under the search box; empty hides the line.</summary>
    [ObservableProperty]
    public partial string SearchMatchText { get; set; } = string.Empty;

    /// <summary>
    /// How many of the current ticks are hidden by the view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHiddenChecked), nameof(ShowHiddenText))]
    public partial int HiddenCheckedCount { get; set; } = 0;

    public bool HasHiddenChecked => HiddenCheckedCount > 0;

    /// <summary>
    /// For a HiddenCheckedCount of 3 this reads "Show 3 hidden".
    /// </summary>
    public string ShowHiddenText => $"Show {HiddenCheckedCount:N0} hidden";

    [RelayCommand]
    private void ShowHiddenChecked()
    {
        ApplyAllSongsView();
    }

    /// <summary>
    /// Untick the checked songs that the current view hides, then refresh the status text.
    /// </summary>
    [RelayCommand]
    private void DeselectHidden()
    {
        // The rows currently on screen are snapshotted into a set so each membership check in the
        // loop is a hash lookup.
        var visible = DisplayedSongs.ToHashSet();

        // Ticks are cleared inside WriteCollection, so the change is made through the shared
        // data's own write path.
        _sharedData.WriteCollection(collection =>
        {
            foreach (var song in collection)
            {
                if (song.Selected && !visible.Contains(song))
                {
                    song.Selected = false;
                }
            }
        });

        // The status text is refreshed because the tick counts it shows have changed.
        UpdateStatusText();
    }

    private async Task<List<Song>?> RequireSelectionAsync(string action)
    {
        // OfType drops any selected item that is not a Song, so a selection with no songs at all
        // counts as empty.
        var selection = SelectedItems.OfType<Song>().ToList();
        if (selection.Count > 0)
        {
            return selection;
        }

        // The action verb is put into the prompt, for example "Tick the songs you want to back
        // up".
        await _dialogService.ShowSimpleDialogAsync($"Nothing selected. Tick the songs you want to {action}, or click a row.");
        return null;
    }

    private void LoadUiState()
    {
        if (_appSettings is null)
        {
            return;
        }
        // The stored value is applied only when it exists and parses as a bool; otherwise the
        // current panel visibility stays.
        if (_appSettings.UiState.TryGetValue(DetailPanelVisibleKey, out var val) && bool.TryParse(val, out var vis))
        {
            // _loadingUiState is raised only around this assignment, so code reacting to the
            // property change can tell a restore from a user toggle.
            _loadingUiState = true;
            IsDetailPanelVisible = vis;
            _loadingUiState = false;
        }
    }

    [RelayCommand]
    public async Task HandleSongBackup()
    {
        await SelectionBackupDelete();
    }

    [RelayCommand]
    public async Task HandleSongDelete()
    {
        await SelectionBackupDelete(true);
    }

    /// <summary>
    /// Distinct song pack files (rs2014pack*) among a set of selected rows. Both batch actions
    /// skip them: a pack holds every song in the collection, so acting on it as a song would
    /// touch all of them.
    /// </summary>
    private static int CountSkippedPackFiles(IEnumerable<Song> songs)
    {
        var list = songs.ToList();
        // This is the number of distinct paths (ignoring case) minus the number of paths
        // SongFilePaths returns for the same rows. For example, rows from a.psarc, a.psarc and
        // pack.psarc give 2 distinct paths. If SongFilePaths returns 1, then 1 pack is counted as
        // skipped.
        return list.Select(s => s.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).Count()
             - FileArchivingService.SongFilePaths(list).Count;
    }

    private static string SkippedPackNote(int skipped, string verb)
    {
        // Returning an empty string lets callers append the note without checking the count first.
        if (skipped == 0)
        {
            return "";
        }
        // For skipped 2 with verb "deleted", this reads "2 song pack files are in the selection
        // and won't be deleted."
        return $"{Environment.NewLine}{Environment.NewLine}{skipped} song pack file{(skipped == 1 ? " is" : "s are")} " +
               $"in the selection and won't be {verb}. Song packs are skipped.";
    }

    private async Task<bool> DeleteSelectedSongs(IProgress<FileOperationProgress> progress)
    {
        // File-level delete: deleting a file takes every song it holds with it.
        // Pack files are skipped - never deleted. SelectionBackupDelete has already required a
        // selection.
        var targets = SelectedItems.Cast<Song>().ToList();
        if (targets.Count == 0)
        {
            return false;
        }

        var skippedPacks = CountSkippedPackFiles(targets);
        // The set holds the non-pack file paths, compared case-insensitively, and it filters the
        // planned groups below.
        var deletableNames = new HashSet<string>(FileArchivingService.SongFilePaths(targets), StringComparer.OrdinalIgnoreCase);
        if (deletableNames.Count == 0)
        {
            await _dialogService.ShowSimpleDialogAsync("Nothing to delete. The selection only holds song pack files, and Delete skips song packs.");
            return false;
        }

        // Grouped by the file on disk (not the song): deleting a file removes every row it backs.
        var groups = SongFileGroups.Plan(targets, _sharedData.ReadCollection(c => c.ToList()))
            .Where(g => deletableNames.Contains(g.FilePath)).ToList();
        // Only the selected rows are counted here; rows that share a file but were not selected
        // are counted separately as siblings.
        var selectedCount = groups.Sum(g => g.SelectedRows.Count);
        // For example, a group whose file backs 4 rows, 1 of them selected, adds 3 to
        // siblingCount.
        var siblingCount = groups.Sum(g => g.Rows.Count - g.SelectedRows.Count);

        var prompt = $"You are about to delete {selectedCount} song{(selectedCount == 1 ? "" : "s")} " +
                     $"({groups.Count} file{(groups.Count == 1 ? "" : "s")})." +
                     (siblingCount > 0 ? $" {siblingCount} other song(s) share the same pack file(s) and will be deleted with them."
                                       : "") + " They go to the Recycle Bin. Continue?" +
                     SkippedPackNote(skippedPacks, "deleted");

        // At most five "Artist - Title" lines are previewed. With 8 selected songs, the list shows
        // 5 lines plus "... and 3 more".
        var preview = groups.SelectMany(g => g.SelectedRows).Take(5).Select(s => $"{s.ArtistName} - {s.Title}").ToList();
        if (selectedCount > preview.Count)
        {
            preview.Add($"... and {selectedCount - preview.Count} more");
        }

        // Declining returns false, so SelectionBackupDelete skips its refresh and keeps the
        // selection.
        if (!await _dialogService.ShowYesNoDialogAsync(
                prompt,
                string.Join(Environment.NewLine, preview),
                "Delete Songs"))
        {
            return false;
        }

        // Rows are dropped only for the paths DeleteFilesAsync reports as removed, so a file that
        // failed to delete keeps its rows.
        var removed = await _fileArchivingService.DeleteFilesAsync(targets, progress, true);
        var removedSet = new HashSet<string>(removed, StringComparer.OrdinalIgnoreCase);
        // Remove the affected rows from the collection itself rather than rescanning,
        // which is slow on a large library. Every row backed by a deleted file goes with it.
        var removedRows = groups.Where(g => removedSet.Contains(g.FilePath)).SelectMany(g => g.Rows).ToList();

        if (removedRows.Count > 0)
        {
            // The rows are removed from both SongCollection and the shared collection so the two
            // stay in step.
            SongCollection.RemoveRange(removedRows);
            var removedLookup = removedRows.ToHashSet();
            _sharedData.WriteCollection(c =>
            {
                // Walking backwards keeps RemoveAt from shifting indices that have not been
                // checked yet.
                for (int i = c.Count - 1; i >= 0; i--)
                {
                    if (removedLookup.Contains(c[i]))
                    {
                        c.RemoveAt(i);
                    }
                }
            });
        }
        // True is returned even when no file was reported removed, so SongsChanged is still sent.
        return true;
    }

    private async Task SelectionBackupDelete(bool modeDelete = false)
    {
        // With more than one highlighted row, the action goes ahead only if at least one displayed
        // song is ticked. Otherwise a stray multi-row highlight could be acted on by mistake.
        if (ClickSelectedItems.Count > 1)
        {
            if (!DisplayedSongs.Any(s => s.Selected))
            {
                await _dialogService.ShowSimpleDialogAsync(
                    $"You currently have more than 1 song selected. In order to prevent false positives, please tick the checkboxes near all the songs you wish to {(modeDelete ? "delete" : "backup")} or ensure that only a single song is selected.");
                return;
            }
        }

        // The returned list is not used; only the null check matters, because the operations read
        // SelectedItems again themselves.
        if (await RequireSelectionAsync(modeDelete ? "delete" : "back up") is null)
        {
            return;
        }

        var progress = CreateFileOperationProgress();
        // Each operation returns false for nothing-to-do, a declined prompt, or an all-skip
        // outcome. In those cases nothing is broadcast or cleared.
        var success = modeDelete
            ? await DeleteSelectedSongs(progress)
            : await BackupSelectedSongs(progress);

        if (!success)
        {
            return;
        }

        // Other listeners hear about the change first. Then the tool strip is updated, and the
        // selection is cleared last.
        _messenger.Send(new SongsChanged { Source = "SongManager" });
        await UpdateToolStrip();

        ClearSongSelection();
    }

    private async Task<bool> BackupSelectedSongs(IProgress<FileOperationProgress> progress)
    {
        // Overwrite decisions are keyed by destination backup path and passed to the archiver with
        // the files to back up.
        Dictionary<string, bool> overwriteDecisions = new();

        var selectedSongs = SelectedItems.Cast<Song>().ToList();
        if (selectedSongs.Count == 0)
        {
            return false;
        }

        // Archive each underlying file once. Pack files are skipped - backing one up
        // would copy every song inside it.
        var skippedPacks = CountSkippedPackFiles(selectedSongs);
        var backupPaths = new HashSet<string>(FileArchivingService.SongFilePaths(selectedSongs), StringComparer.OrdinalIgnoreCase);
        // DistinctBy keeps the first row for each file, so a file backing several songs is
        // archived once.
        var selectedSongsToBackup = selectedSongs.Where(s => backupPaths.Contains(s.FilePath))
            .DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase).ToList();
        if (selectedSongsToBackup.Count == 0)
        {
            // A selection that held only packs explains why nothing happened. Any other empty case
            // returns silently.
            if (skippedPacks > 0)
            {
                await _dialogService.ShowSimpleDialogAsync("Nothing to back up. The selection only holds song pack files, and Backup skips song packs.");
            }
            return false;
        }
        if (skippedPacks > 0)
        {
            await _dialogService.ShowSimpleDialogAsync($"Backing up {selectedSongsToBackup.Count} file(s).{SkippedPackNote(skippedPacks, "backed up")}");
        }

        foreach (var song in selectedSongsToBackup)
        {
            // Only destinations that already exist trigger an overwrite prompt; new files are not
            // asked about.
            var destPath = _fileArchivingService.GetDestBackupPath(Constants.BackupsFolder, song.FilePath, "");
            if (File.Exists(destPath))
            {
                var shouldOverwrite = await _dialogService.ShowOverwriteDialogAsync(destPath);
                overwriteDecisions[destPath] = shouldOverwrite;
            }
        }

        // The backup is skipped only when every file's destination existed and was declined. For
        // example, with 3 files all declined, 3 equals 3. If one destination was new, at most 2
        // can be declined, so the backup goes ahead.
        if (overwriteDecisions.Count(o => !o.Value) == selectedSongsToBackup.Count)
        {
            _logger.Log(LogLevel.Information, "- Skipping the backup process...");
            return false;
        }

        await _fileArchivingService.CreateBackupOfTypeAsync(selectedSongsToBackup, true, Constants.BackupsFolder, "", overwriteDecisions, progress);
        return true;
    }

    // Organize Songs into Sub-Folders - a selection is required.
    [RelayCommand]
    public async Task OrganizeSongsIntoSubfolders()
    {
        // Files whose names contain "rs1compatibility" and song pack files are left out of the
        // organize selection before any check.
        var selection = SelectedItems.Cast<Song>()
            .Where(fi => !fi.FileName.Contains("rs1compatibility", StringComparison.OrdinalIgnoreCase) && !Constants.IsSongPackPath(fi.FileName)).ToList();

        if (selection.Count == 0)
        {
            await _dialogService.ShowSimpleDialogAsync(
                $"First select some songs using the 'Select' checkbox then try using the organize feature again.");
            return;
        }

        IProgress<FileOperationProgress>? progress;
        // Songs are grouped by title, artist value and version. Any group with more than one song
        // blocks the whole operation.
        var groupedSongs = selection.GroupBy(x => new { x.Title, x.ArtistName.Value, x.Version }).ToList();
        var dupeSongs = groupedSongs.Where(group => group.Count() > 1).SelectMany(group => group).ToList();

        if (dupeSongs.Count > 0)
        {
            var warning = $"Can not organize the song collection yet - some selected songs share the same Artist, Title, and Version, which would collide when moved into artist subfolders.{Environment.NewLine}{Environment.NewLine}" +
                          $"Give each conflicting song a unique Version, then try again. (Right-click -> Edit Song Information){Environment.NewLine}{Environment.NewLine}" +
                          $"NOTE: if the game runs fine with your current song set, you likely have duplicate-versioned copies of the same song - change their Version values so they no longer match.";
            await _dialogService.ShowSimpleDialogAsync(warning);
            return;
        }

        // A null root means the folder pick was cancelled, so nothing is moved.
        var targetRoot = await PickOrganizeRootAsync();
        if (targetRoot is null)
        {
            return;
        }

        if (!await _dialogService.ShowYesNoDialogAsync(
                $"{selection.Count} song file(s) will be moved into per-artist subfolders of{Environment.NewLine}{targetRoot}{Environment.NewLine}" +
                $"and renamed to Artist_Title_vVersion.{Environment.NewLine}{Environment.NewLine}" +
                $"The rename can not be undone. \"Restore CDLC to the 'dlc' Folder\" moves the files back, but they keep their new names.{Environment.NewLine}{Environment.NewLine}" +
                $"Are you sure you want to continue?"))
        {
            return;
        }

        progress = CreateFileOperationProgress();
        // The file operation runs only after the confirmation prompt and reports to a progress
        // sink created for this run.
        await _fileTools.OrganizeArtistFolders(targetRoot, selection, false, progress);

        ClearSongSelection();
        _messenger.Send(new SongsChanged { Source = "SongManager" });
        // After the move, the list is rebuilt from disk rather than edited in place like the
        // delete path does.
        PopulateSongManager(true);
    }
}
