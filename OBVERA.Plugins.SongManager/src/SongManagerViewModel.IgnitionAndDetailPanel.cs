/*
 * Drives the song grid's dialogs and side pane. Each command builds a dialog view model from the
 * service provider, wires its callbacks back here, then sets DialogContent and IsDialogOpen so the
 * host shows it; callbacks close it by clearing IsDialogOpen. Scroll-speed changes run file work
 * on a background thread, report progress into the shared progress service, then reload the
 * affected songs. Ignition lookups find a song's id or search by creator or artist, and a
 * collection comparison tags each loaded song with its collection state. Row selection updates
 * SelectedSong and, once a detail pane exists, its action list and shown song.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Collections;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.Ignition;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using OBVERA.UserInterface.ViewModels;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.SongManager;

internal partial class SongManagerViewModel : ViewModelBase, IRecipient<SongsChanged>, IRecipient<SongsRescanRequested>, IRecipient<SelectSongsRequested>, IRecipient<SongUserDataChanged>, IExportableGrid, ILeavable, IActivatable, OBVERA.UserInterface.Palette.IPaletteCommandSource
{
    [RelayCommand]
    public void OpenTableOptions()
    {
        // GetValueOrDefault yields null when no column configs are stored for GridKey.
        var configs = _appSettings.DataGridColumnConfigs.GetValueOrDefault(GridKey);

        // A missing or empty config list leaves nothing to edit, so no dialog opens.
        if (configs is null || configs.Count == 0)
        {
            return;
        }

        var dialog = _serviceProvider.GetRequiredService<TableOptionsDialogViewModel>();
        dialog.LoadColumns(configs, GridKey);
        // Lets the dialog ask whether a header belongs to the default-visible column set.
        dialog.IsVisibleByDefault = header => SongGridLayout.VisibleByDefault.Contains(header);
        // The default order comes from running the current columns through SongGridLayout.Defaults
        // and keeping only their headers.
        dialog.DefaultOrder = SongGridLayout.Defaults(configs.Select(c => new ColumnSpec(c.Header, c.PropertyName, 0)).ToList())
            .Select(c => c.Header)
            .ToList();

        dialog.OnApply = (vm) =>
        {
            // Edits are applied in display order and matched to the live configs by exact,
            // case-sensitive header. An edited column whose header has no live config is skipped.
            foreach (var editedCol in vm.Columns.OrderBy(c => c.DisplayIndex))
            {
                var realCol = configs.FirstOrDefault(c => c.Header == editedCol.Header);

                if (realCol is not null)
                {
                    editedCol.ApplyTo(realCol);
                }
            }

            // Settings are saved once, after every edit is copied, and only then does the dialog
            // close.
            _appSettings.SaveSettingsToFile(GridKey);
            IsDialogOpen = false;
        };

        dialog.OnCancel = () =>
        {
            IsDialogOpen = false;
        };

        DialogContent = dialog;
        IsDialogOpen = true;
    }

    [RelayCommand]
    public void OpenScrollSpeed()
    {
        var backupService = _serviceProvider.GetRequiredService<ScrollSpeedBackupService>();
        var dialog = _serviceProvider.GetRequiredService<ScrollSpeedDialogViewModel>();
        (List<Song> targets, SongScope _) = ResolveScope(DisplayedSongs, Array.Empty<Song>());

        // Official DLC is left out of the eligible count, matching the songs that apply and
        // refresh act on.
        dialog.EligibleCount = targets.Count(s => !s.IsOfficialDlc);
        dialog.CanRevert = backupService.BackupExists;
        // The label reads "Currently set to: 2.0" for a stored speed of 2, and is null when no
        // speed has been applied.
        dialog.CurrentSpeedLabel = backupService.LastAppliedSpeed is { } applied
            ? $"Currently set to: {applied:F1}"
            : null;

        dialog.OnApply = speed => ApplyScrollSpeedAsync(speed, targets);
        dialog.OnRevert = () => RevertScrollSpeedAsync();
        dialog.OnCancel = () =>
        {
            IsDialogOpen = false;
        };

        DialogContent = dialog;
        IsDialogOpen = true;
    }

    private async Task ApplyScrollSpeedAsync(decimal speed, List<Song> targets)
    {
        // The dialog closes before the long file work begins.
        IsDialogOpen = false;

        var service = _serviceProvider.GetRequiredService<ScrollSpeedBackupService>();
        // Progress<T> captures the current synchronization context when it is created. Reports
        // raised on the worker thread are therefore posted back to the calling context.
        var progress = CreateFileOperationProgress();

        _logger.Log(LogLevel.Information, $"Applying scroll speed {speed} to {targets.Count(s => !s.IsOfficialDlc)} CDLC songs...");

        try
        {
            // Task.Run moves the backup-and-rewrite off the calling thread. An exception thrown
            // there surfaces at this await.
            await Task.Run(() => service.BackupAndApplyAsync(targets, speed, progress));
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Error, "Scroll speed change failed: " + e.Message);
            await _dialogService.ShowSimpleDialogAsync("The scroll speed change failed:\n\n" + e.Message);
        }

        // The refresh runs whether or not the apply threw. It reloads only the non-official songs'
        // file paths.
        await RefreshSongsAsync(targets.Where(s => !s.IsOfficialDlc).Select(s => s.FilePath));
    }

    private async Task RevertScrollSpeedAsync()
    {
        IsDialogOpen = false;

        var service = _serviceProvider.GetRequiredService<ScrollSpeedBackupService>();
        var progress = CreateFileOperationProgress();

        _logger.Log(LogLevel.Information, "Reverting scroll speeds to original...");

        try
        {
            // RestoreAsync returns how many songs failed to revert.
            int failures = await Task.Run(() => service.RestoreAsync(progress));

            if (failures == 0)
            {
                // The backup is deleted only when every song reverted. After any failure it is
                // kept, so the revert can be tried again.
                service.DeleteBackup();
            }
            else
            {
                _logger.Log(LogLevel.Warning, $"{failures} song(s) failed to revert. Keeping the scroll speed backup.");
            }
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Error, "Scroll speed revert failed: " + e.Message);
            await _dialogService.ShowSimpleDialogAsync("Reverting the scroll speeds failed:\n\n" + e.Message);
        }

        // A full repopulate follows, because the restore has no target list to refresh
        // selectively.
        PopulateSongManager(true);
    }

    private IProgress<FileOperationProgress> CreateFileOperationProgress()
    {
        return new Progress<FileOperationProgress>(report =>
        {
            // Each field of the report is copied to the progress service as it arrives.
            _progressService.Processed = report.Processed;
            _progressService.Total = report.Total;
            _progressService.Skipped = report.Skipped;
            _progressService.Failed = report.Failed;
            _progressService.CurrentFile = report.CurrentFile;
        });
    }

    [RelayCommand]
    public async Task ViewOnIgnition()
    {
        var song = FocusedSong;

        if (song is null)
        {
            _logger.Log(LogLevel.Warning, "No song selected for View on Ignition.");
            return;
        }

        // A null or non-positive id counts as unknown, so an exact match is looked up by artist,
        // title, album and author. A lookup failure is only logged, and the search URL below is
        // used instead.
        if (song.IgnitionId is null || song.IgnitionId.Value <= 0)
        {
            try
            {
                var client = _serviceProvider.GetRequiredService<IgnitionApiClient>();
                var match = await client.FindExactCdlcAsync(song.ArtistName.Value, song.Title.Value, song.AlbumName.Value, song.PackageAuthor);

                if (match is not null)
                {
                    // Storing the id on the song lets later calls skip the lookup.
                    song.IgnitionId = match.Id;
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Warning, "Ignition lookup failed: " + e.Message);
            }
        }

        // A valid id opens that song's page. Otherwise artist and title are joined by a space and
        // escaped into a search query, so "A B" becomes "A%20B".
        string url = song.IgnitionId is not null && song.IgnitionId.Value > 0
            ? IgnitionSite.At($"https://cdlc-archive.example/cdlc/{song.IgnitionId}")
            : IgnitionSite.At("https://cdlc-archive.example/?search=") + Uri.EscapeDataString(song.ArtistName.Value + " " + song.Title.Value);

        try
        {
            // Failing to open the URL is only logged.
            ProcessHelper.OpenUrl(url);
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Error, "Failed to open Ignition URL: " + e.Message);
        }
    }

    [RelayCommand]
    public async Task BrowseCreatorCdlcs()
    {
        var song = FocusedSong;

        if (song is null)
        {
            return;
        }

        string creator = song.PackageAuthor;

        // An author that is empty or only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(creator))
        {
            await _dialogService.ShowSimpleDialogAsync("No creator/author information available for this song.");
            return;
        }

        var dialogVm = _serviceProvider.GetRequiredService<BrowseCdlcDialogViewModel>();
        dialogVm.SetTitle("CDLCs by Creator: " + creator);
        // The dialog is shown in a loading state before the search, so it is visible while the
        // request is awaited.
        dialogVm.SetLoading("CDLCs by " + creator);
        dialogVm.OnClose = () =>
        {
            IsDialogOpen = false;
        };

        DialogContent = dialogVm;
        IsDialogOpen = true;

        try
        {
            var results = await _serviceProvider.GetRequiredService<IgnitionApiClient>().SearchCdlcByAuthorAsync(creator);

            // The results replace the loading state. A failure is shown inside the same dialog
            // rather than in a separate one.
            dialogVm.SetResults(results);
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Error, "Browse creator CDLCs failed: " + e.Message);
            dialogVm.SetError("Search failed: " + e.Message);
        }
    }

    [RelayCommand]
    public async Task BrowseArtistCdlcs()
    {
        var song = FocusedSong;

        if (song is null)
        {
            return;
        }

        string artist = song.ArtistName.Value;

        // Mirrors the creator browse, but uses the artist name for the title, the loading text and
        // the search.
        if (string.IsNullOrWhiteSpace(artist))
        {
            await _dialogService.ShowSimpleDialogAsync("No artist information available for this song.");
            return;
        }

        var dialogVm = _serviceProvider.GetRequiredService<BrowseCdlcDialogViewModel>();
        dialogVm.SetTitle("CDLCs for Artist: " + artist);
        dialogVm.SetLoading("CDLCs for " + artist);
        dialogVm.OnClose = () =>
        {
            IsDialogOpen = false;
        };

        DialogContent = dialogVm;
        IsDialogOpen = true;

        try
        {
            var results = await _serviceProvider.GetRequiredService<IgnitionApiClient>().SearchCdlcByArtistAsync(artist);

            dialogVm.SetResults(results);
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Error, "Browse artist CDLCs failed: " + e.Message);
            dialogVm.SetError("Search failed: " + e.Message);
        }
    }

    private static void ApplyCollectionTags(IEnumerable<Song> songs, CollectionComparisonResult result)
    {
        // Matches are grouped by local path, ignoring case, and the first entry is kept for each
        // path. Duplicate paths therefore never make ToDictionary throw.
        var matchedByPath = result.Matched
            .GroupBy(m => m.Local, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var song in songs)
        {
            // An up-to-date match gives "Yes", any other match "Outdated", and no match null. A
            // song missing from the new result loses the tag from an earlier comparison.
            song.InIgnitionCollection = matchedByPath.TryGetValue(song.FilePath, out var match)
                ? match.IsUpToDate ? "Yes" : "Outdated"
                : null;
        }
    }

    [RelayCommand]
    public async Task CompareCollection()
    {
        // With nothing loaded there is nothing to compare, so the user is told to scan first.
        if (SongCollection.Count == 0)
        {
            await _dialogService.ShowSimpleDialogAsync("No songs loaded. Please scan your song collection first.");
            return;
        }

        try
        {
            _logger.Log(LogLevel.Information, "Comparing local collection with Ignition...");

            // A list snapshot of the collection is handed to the comparer.
            var result = await _ignitionCollectionComparer.CompareAsync(SongCollection.ToList());

            // Only a complete comparison may tag the grid.
            if (result.Truncated)
            {
                _logger.Log(LogLevel.Warning, "Ignition returned a partial collection; skipping In Collection tagging.");
            }
            else
            {
                ApplyCollectionTags(SongCollection, result);
                // The view is refreshed so that sorting and filtering see the new tag values.
                SongCollectionView.Refresh();
                AfterRowDataChanged();
            }

            string message =
                $"Collection Comparison Results{Environment.NewLine}" +
                $"-----------------------------{Environment.NewLine}" +
                $"Local songs: {result.LocalSongs}{Environment.NewLine}" +
                $"Ignition songs: {result.IgnitionSongs}{Environment.NewLine}" +
                $"Matched: {result.Matched.Count}{Environment.NewLine}" +
                $"Outdated (local is older): {result.Outdated.Count}{Environment.NewLine}" +
                $"Missing locally (in Ignition but not on disk): {result.MissingInLocal.Count}{Environment.NewLine}" +
                $"Missing in Ignition (on disk but not in Ignition): {result.MissingInIgnition.Count}";

            if (result.Truncated)
            {
                // On a truncated result the counts are still shown, prefixed by a warning.
                message = "WARNING: Ignition returned only part of your collection. Counts below are incomplete and the In Collection column was not updated." + Environment.NewLine + Environment.NewLine + message;
            }

            await _dialogService.ShowSimpleDialogAsync(message);
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Error, "Collection comparison failed: " + e.Message);
            await _dialogService.ShowSimpleDialogAsync("Collection comparison failed: " + e.Message);
        }
    }

    /// <summary>
    /// Null until a pane is assigned; selection and lyrics handling check it before using it.
    /// </summary>
    [ObservableProperty]
    private SongDetailPanelViewModel? _detailPanel;

    /// <summary>
    /// Flipped by ToggleDetailPanel.
    /// </summary>
    [ObservableProperty]
    private bool _isDetailPanelVisible;

    // Row selection funnels here, so the open pane follows the focused row.
    public async Task OnDataGridSelectionChanged(Song? selectedSong)
    {
        // Mirror the DataGrid's SelectedItem; focus-derived commands read this instead.
        SelectedSong = selectedSong;

        // Before a pane exists, selection only updates SelectedSong.
        if (DetailPanel is null)
        {
            return;
        }

        // The actions are rebuilt before the pane loads the song, so the lyrics entry matches the
        // new row.
        DetailPanel.MoreActions = BuildDetailPanelActions(selectedSong);
        await DetailPanel.UpdateSelectedSong(selectedSong);
    }

    internal void LogSelectionError(Exception ex)
    {
        // Only the exception's message is logged.
        _logger.Log(LogLevel.Warning, "Couldn't show the selected song's details: " + ex.Message);
    }

    // Shows or collapses the detail pane.
    [RelayCommand]
    public void ToggleDetailPanel()
    {
        IsDetailPanelVisible = !IsDetailPanelVisible;
    }

    // Focus-derived detail-pane actions for a song's row.
    internal IReadOnlyList<DetailPanelAction> BuildDetailPanelActions(Song? song)
    {
        var actions = new List<DetailPanelAction>();

        // Opens the song's arrangements for editing — shown for every song.
        actions.Add(new DetailPanelAction("Edit arrangements…", EditArrangementsCommand));

        // Opens the song's lyrics — only meaningful when the song has a vocal track.
        if (song?.HasVocals == true)
        {
            actions.Add(new DetailPanelAction("View lyrics…", ViewLyricsCommand));
        }

        // The rest are fixed and always offered.
        actions.AddRange(new[]
        {
            new DetailPanelAction("Check for update", CheckSongUpdateCommand),
            new DetailPanelAction("Show in File Explorer", RevealInExplorerCommand),
            new DetailPanelAction("Open in EOF", OpenInEofCommand),
            new DetailPanelAction("Open in DLC Builder", OpenInDlcBuilderCommand),
            new DetailPanelAction("More from this charter", BrowseCreatorCdlcsCommand),
            new DetailPanelAction("More by this artist", BrowseArtistCdlcsCommand)
        });

        // A song without vocals, or no song at all, gets seven actions; a song with vocals gets
        // eight.
        return actions;
    }

    [RelayCommand]
    public async Task ViewLyrics()
    {
        // The detail pane's song when a pane is bound, else the focused row.
        var song = DetailPanel?.SelectedSong ?? FocusedSong;

        if (song is null)
        {
            return;
        }

        var dialogVm = _serviceProvider.GetRequiredService<LyricsViewerDialogViewModel>();

        // Play/pause goes through the pane only when it shows the same song.
        if (DetailPanel is not null && DetailPanel.SelectedSong == song)
        {
            // Play/pause is delegated to the pane's command. When the pane shows another song, or
            // no pane exists, PlayPauseRequested is left unset.
            dialogVm.PlayPauseRequested = () => DetailPanel.PlayPauseCommand.ExecuteAsync(null);
        }

        dialogVm.OnClose = () =>
        {
            IsDialogOpen = false;
        };

        DialogContent = dialogVm;
        IsDialogOpen = true;
        // The dialog is already visible while the song's lyrics load.
        await dialogVm.LoadSongAsync(song);
    }

    private async Task RepairDetailSongAsync(Song song)
    {
        // Snapshot the checked songs, repair only this one, then re-check the snapshot.
        var previouslyChecked = _sharedData.ReadCollection(c => c.Where(s => s.Selected).ToList());

        // Clearing the other check marks leaves this song as the only selected one when the repair
        // runs.
        foreach (var selected in previouslyChecked)
        {
            selected.Selected = false;
        }

        song.Selected = true;

        try
        {
            await RunSelectedRepairs();
        }
        finally
        {
            // The finally block restores the selection even if the repair throws.
            song.Selected = false;

            // The focused song is looked up again by path, as the collection may hold a new instance.
            var focusedRebuilt = _sharedData.ReadCollection(c => c.FirstOrDefault(s => string.Equals(s.FilePath, song.FilePath, StringComparison.OrdinalIgnoreCase)));

            if (focusedRebuilt is not null)
            {
                // The instance now in the collection is unchecked too, in case it differs from the
                // one passed in.
                focusedRebuilt.Selected = false;
            }

            foreach (var previous in previouslyChecked)
            {
                // The snapshot instances are re-checked. If the repaired song was checked
                // beforehand, it ends up checked again.
                previous.Selected = true;
            }
        }
    }

    // Inline notice text. Empty text hides it.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNoticeVisible))]
    private string _noticeText = string.Empty;

    // Empty leaves the notice action-less; otherwise it names the link button.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoticeAction))]
    private string _noticeActionText = string.Empty;
}
