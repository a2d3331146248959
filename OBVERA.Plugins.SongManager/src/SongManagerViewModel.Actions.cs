namespace OBVERA.Plugins.SongManager;

using System.Collections.Generic;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using OBVERA.Core.Entities;
using OBVERA.Core.Exceptions;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.DlcImageOperations;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.PsarcTools;
using OBVERA.UserInterface.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Manage panel: Toggle Enable/Disable, Normalize Audio Volume, Repair Selected,
/// Fix AppID, Check for Song Update, plus tab activation and song-change messages.
/// </summary>
internal partial class SongManagerViewModel
{
    [RelayCommand]
    public async Task ToggleEnableDisableSongs()
    {
        var songs = await RequireSelectionAsync("enable or disable");
        if (songs == null) return;

        // Plan each distinct file once. Package DLC lists the same file in
        // several arrangement rows - renaming per row would rename it twice,
        // and the second attempt hits the file its own first rename left
        // behind. Every row of a package shares one toggle state, so one rename
        // covers them all.
        var groups = SongFileGroups.Plan(songs, _sharedData.ReadCollection(songsCollection =>
            songsCollection.ToList()));

        // Plain locals captured by the Task.Run lambda; they are written only inside it and read
        // only after it is awaited, so no locking is needed.
        int enabledCount = 0, disabledCount = 0, skippedCount = 0, failedCount = 0;

        // File I/O off the UI thread; the counters and the grid refresh stay on it.
        await Task.Run(() =>
        {
            // Read once before the loop so every file in this run is judged against the same pair
            // of extensions.
            string enabledExt = _appSettings.EnabledExtension;
            string disabledExt = _appSettings.DisabledExtension;

            foreach (var group in groups)
            {
                try
                {
                    string filePath = group.FilePath;

                    // RS1 Compatibility package contains disc-era songs; enabling/
                    // disabling them individually is not supported.
                    if (filePath.Contains("rs1compatibility", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Log(LogLevel.Warning, $"Skipped {group.FileName}: RS1 Compatibility DLC can't be enabled/disabled individually.");
                        skippedCount++;
                        continue;
                    }

                    string newFilePath;
                    string action;
                    // The disabled extension is tested first. If one extension ends with the
                    // other, testing the enabled one first would send disabled files the wrong
                    // way.
                    if (filePath.EndsWith(disabledExt, StringComparison.OrdinalIgnoreCase))
                    {
                        // Swaps only the suffix: with ".psarc" enabled and ".disabled.psarc"
                        // disabled, "song.disabled.psarc" becomes "song.psarc".
                        newFilePath = filePath[..^disabledExt.Length] + enabledExt;
                        action = "Enabled";
                    }
                    else if (filePath.EndsWith(enabledExt, StringComparison.OrdinalIgnoreCase))
                    {
                        newFilePath = filePath[..^enabledExt.Length] + disabledExt;
                        action = "Disabled";
                    }
                    else
                    {
                        // A file ending in neither extension is counted as skipped and never
                        // renamed.
                        skippedCount++;
                        continue;
                    }

                    // If the move throws, the rows still hold the old path and the catch counts
                    // the file as failed; later groups still run.
                    File.Move(filePath, newFilePath);

                    // Every row of the file points at the renamed path.
                    foreach (var row in group.Rows)
                    {
                        // Updated only after a successful move, so a row never points at a path
                        // that does not exist.
                        row.FilePath = newFilePath;
                        row.FileName = Path.GetFileName(newFilePath);
                        row.Enabled = action == "Enabled" ? "Yes" : "No";
                    }

                    // The action string is only ever "Enabled" or "Disabled" here, since every
                    // other case continued above.
                    if (action == "Enabled") enabledCount++; else disabledCount++;

                    // One line per file, not per arrangement row: a package's name is
                    // an artist + album blob and its first title is just one lesson
                    // among its arrangements.
                    _logger.Log(LogLevel.Information, group.Rows.Count > 1
                        ? $"{action}: {group.FileName} ({group.Rows.Count} songs)"
                        : $"{action}: {group.Rows[0].Title}");
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, $"Enable/Disable failed for {group.FileName}: {ex.Message}");
                    failedCount++;
                }
            }
        });

        string enableMessage = SummarizeToggle(enabledCount, disabledCount, skippedCount, failedCount);
        ShowNotice(enableMessage);

        // Refresh grid — preserve active search/filter if one was applied.
        if (!string.IsNullOrEmpty(SearchText))
        {
            // Rerunning the search rebuilds the list with the current filter instead of dropping
            // back to every song.
            SearchCdlc(SearchText);
        }
        else
        {
            RebuildSongList();
        }
        // The selection bar's Enable/Disable text follows the ticked rows' new state.
        UpdateStatusText();

        // Tell the other tabs the song files changed.
        _messenger.Send(new SongsChanged { Source = "SongManager" });
    }

    [RelayCommand(IncludeCancelCommand = true)]
    public async Task NormalizeAudioVolume(CancellationToken ct)
    {
        var songs = await RequireSelectionAsync("normalize");
        if (songs == null) return;

        var normalizer = _serviceProvider.GetService(typeof(AudioNormalizerService)) as AudioNormalizerService;
        if (normalizer == null)
        {
            await _dialogService.ShowSimpleDialogAsync("Audio normalization service not available.");
            return;
        }

        var options = new AudioNormalizationOptions();
        var progress = CreateFileOperationProgress();

        _logger.Log(LogLevel.Information, $"Normalizing audio for {songs.Count} song(s)...");

        List<NormalizationResult> results;
        int noBackup;
        try
        {
            // Back up the original PSARCs before normalizing.
            var backedUp = await Task.Run(() =>
                PsarcBackupService.BackupSongs(songs, _appSettings.EnableBackups, _logger));
            // Songs whose backup failed are counted so the summary can show them, and are left
            // unchanged: only the backed-up songs go to the normalizer.
            noBackup = songs.Count - backedUp.Count;

            // Cancelling through ct stops normalization early. The results then cover only the
            // songs reached, and the summary adds "(stopped)".
            results = await Task.Run(() =>
                normalizer.NormalizeSongsAsync(backedUp, options, progress, ct));
        }
        catch (RocksmithRunningException rre)
        {
            // Only this exception is caught here; any other failure leaves the command and is not
            // turned into a dialog.
            await _dialogService.ShowSimpleDialogAsync(rre.Message);
            return;
        }

        // Refresh normalized rows in the grid.
        await RefreshSongsAsync(results.Where(r => r.Success).Select(r => r.Song.FilePath));

        int succeeded = results.Count(r => r.Success);
        int failed = results.Count(r => r.Failed);
        int skipped = results.Count(r => r.Skipped);

        string resultMessage = $"Audio Normalization Results{(ct.IsCancellationRequested ? " (stopped)" : "")}{Environment.NewLine}" +
                               $"--------------------------{Environment.NewLine}" +
                               $"Processed: {results.Count}{Environment.NewLine}" +
                               $"Succeeded: {succeeded}{Environment.NewLine}" +
                               $"Failed: {failed}{Environment.NewLine}" +
                               $"Skipped: {skipped}" +
                               (noBackup > 0
                                   ? $"{Environment.NewLine}Not changed (backup failed): {noBackup}"
                                   : "");

        await _dialogService.ShowSimpleDialogAsync(resultMessage);
    }

    [RelayCommand]
    public async Task FixAppId()
    {
        var songs = await RequireSelectionAsync("fix the AppID of");
        if (songs == null) return;

        var appIdService = _serviceProvider.GetService(typeof(AppIdFixService)) as AppIdFixService;
        if (appIdService == null)
        {
            await _dialogService.ShowSimpleDialogAsync("AppID Fix service not available.");
            return;
        }

        var progress = CreateFileOperationProgress();

        _logger.Log(LogLevel.Information, $"Fixing AppID for {songs.Count} song(s)...");

        var results = await Task.Run(() => appIdService.FixAppIdForSongsAsync(songs, progress));

        int succeeded = results.Count(r => r.Success);
        int failed = results.Count(r => r.Failed);
        int skipped = results.Count(r => r.Skipped);

        // Refresh fixed rows in the grid to reflect new file path / game/platform state.
        if (succeeded > 0)
        {
            await RefreshSongsAsync(results.Where(r => r.Success).Select(r => r.Song.FilePath));
        }

        string resultMessage = $"AppID Fix Results{Environment.NewLine}" +
                               $"-----------------{Environment.NewLine}" +
                               $"Processed: {results.Count}{Environment.NewLine}" +
                               $"Fixed: {succeeded}{Environment.NewLine}" +
                               $"Skipped: {skipped}{Environment.NewLine}" +
                               $"Failed: {failed}";

        await _dialogService.ShowSimpleDialogAsync(resultMessage);
    }

    /// <summary>Draws the named tag theme onto the album art of each ticked song's package.</summary>
    [RelayCommand]
    public async Task TagAlbumArt(string theme)
    {
        var songs = await RequireSelectionAsync("tag");
        if (songs == null) return;

        var tagger = _serviceProvider.GetRequiredService<SongTagger>();
        foreach (var song in songs)
        {
            try
            {
                await Task.Run(() => tagger.TagAsync(song, theme));
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, $"Tagging {Path.GetFileName(song.FilePath)} failed: {ex.Message}");
            }
        }
        SongCollectionView?.Refresh();
    }

    [RelayCommand]
    public async Task CheckSongUpdate()
    {
        // Checks only the focused row, not the whole checked selection.
        var song = FocusedSong;
        if (song == null)
        {
            _logger.Log(LogLevel.Warning, "No song selected for update check.");
            return;
        }

        string name = $"{song.ArtistName} - {song.Title}";
        string? local = SongUpdateCheck.LocalVersion(song);

        // A Compare Collection already answered this, so use its answer rather
        // than asking Ignition again.
        if (song.InIgnitionCollection == "Outdated")
        {
            await OfferIgnitionPageAsync(song,
                name + ": Compare Collection found a newer version on Ignition than yours (v" + (local ?? "?") + ").");
            return;
        }
        if (song.InIgnitionCollection == "Yes")
        {
            await _dialogService.ShowSimpleDialogAsync(
                name + " is up to date (v" + (local ?? "?") + "), going by the last Compare Collection.");
            return;
        }

        try
        {
            _logger.Log(LogLevel.Information, "Checking for updates: " + name);
            var client = _serviceProvider.GetRequiredService<IgnitionApiClient>();

            // Exact match only, by artist, title, album and package author.
            var ignitionSong = await client.FindExactCdlcAsync(
                song.ArtistName.Value, song.Title.Value, song.AlbumName.Value,
                song.PackageAuthor);
            if (ignitionSong == null)
            {
                await _dialogService.ShowSimpleDialogAsync(
                    $"Couldn't find {name} by {song.PackageAuthor} on Ignition, so there's nothing to compare against.");
                return;
            }

            // The id is stored even when no update exists, so OfferIgnitionPageAsync can link the
            // song's page instead of a search.
            song.IgnitionId = ignitionSong.Id;

            switch (SongUpdateCheck.Compare(local, ignitionSong.Version))
            {
                case UpdateVerdict.UpToDate:
                    await _dialogService.ShowSimpleDialogAsync(
                        $"{name} is up to date. You have v{local}, Ignition has v{ignitionSong.Version}.");
                    break;

                case UpdateVerdict.NewerOnIgnition:
                    await OfferIgnitionPageAsync(song,
                        $"{name}: Ignition has v{ignitionSong.Version}, you have v{local}.");
                    break;

                // Covers any verdict other than the two above, including a version missing on
                // either side.
                default:
                    await OfferIgnitionPageAsync(song,
                        $"{name} is on Ignition, but a version is missing " +
                        $"(yours: {local ?? "none"}, Ignition: {ignitionSong.Version ?? "none"}), " +
                        "so they can't be compared.");
                    break;
            }
        }
        catch (System.Exception ex)
        {
            _logger.Log(LogLevel.Error, "Update check failed: " + ex.Message);
            await _dialogService.ShowSimpleDialogAsync("The update check failed:\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Asks before opening the song's Ignition page: by its id when known,
    /// otherwise as a search for artist and title.
    /// </summary>
    private async Task OfferIgnitionPageAsync(Song song, string message)
    {
        if (!await _dialogService.ShowYesNoDialogAsync(
                message + Environment.NewLine + Environment.NewLine + "Open its page on Ignition?",
                null, "Check for Song Update"))
        {
            return;
        }

        // An id of null or zero or below falls back to an artist and title search. The terms are
        // escaped so spaces and symbols survive in the query.
        var url = song.IgnitionId is > 0
            ? IgnitionSite.At($"https://ignition.example/cdlc/{song.IgnitionId}")
            : IgnitionSite.At("https://ignition.example/?search=") +
              System.Uri.EscapeDataString(song.ArtistName.Value + " " + song.Title.Value);

        try
        {
            // A failure to open the browser is only logged; the user sees no dialog.
            ProcessHelper.OpenUrl(url);
        }
        catch (System.Exception ex)
        {
            _logger.Log(LogLevel.Error, "Failed to open Ignition URL: " + ex.Message);
        }
    }

    public void Receive(SongsChanged message)
    {
        // Changes from another tab mean the grid reloads on the next visit.
        if (message.Source != "SongManager")
        {
            _needsReload = true;
        }
    }

    public void Receive(SongsRescanRequested message)
    {
        // Setup state is checked first; without a Rocksmith folder there is nothing to rescan.
        void Handle()
        {
            RecheckFirstRunPanel();
            if (NeedsRocksmithFolder)
            {
                return;
            }
            RequestRescanSoon();
        }

        // The message may arrive off the UI thread; Handle touches view state, so it is posted to
        // the UI thread when needed.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Handle();
            return;
        }
        Dispatcher.UIThread.Post(Handle);
    }

    public async Task ActivateAsync()
    {
        await UpdateToolStrip();
        // Not awaited: play stats refresh in the background while the tab is already active.
        RefreshPlayStatsIfChangedAsync();
    }

    public Task LeaveTab()
    {
        _logger.Log(LogLevel.Information, "Saving song collection on tab leave...");
        // Settings are written before user data is flushed; only the flush is returned to the
        // caller to await.
        _appSettings.SaveSettingsToFile("", false);
        return FlushUserDataAsync();
    }

    // ---- Repairs --------------------------------------------------------

    /// <summary>
    /// True when at least one repair action is ticked. The leftover Remove Bass /
    /// Remove Guitar / Remove Bonus / Remove No Dynamic Difficulty options are
    /// deliberately NOT counted: they only act together with Filter Excess
    /// Arrangements (see <see cref="OBVERA.LocalTools.RepairTools"/>), so on their
    /// own they do nothing.
    /// </summary>
    internal static bool HasAnyRepairAction(OBVERA.Core.Entities.RepairOptions o) =>
        o.FixBassTuning || o.FixErBassFlags || o.AddDynamicDifficulty ||
        o.RepairMaxFive || o.AdjustScrollSpeed ||
        o.FixVolume || o.FixArrangements || o.FixAppId;

    /// <summary>
    /// Runs the ticked repairs over the checked rows, else the highlighted rows, else
    /// every displayed song. The bass tuning and ER notation repairs have their own
    /// scan-and-confirm dialog; the rest go through <see cref="RepairTools"/>.
    /// </summary>
    private async Task StartRepairsAsync(OBVERA.Core.Entities.RepairOptions options)
    {
        // The panel is this window's; the confirm dialogs below stack over it.
        IsDialogOpen = false;

        // Refuse while Rocksmith runs: every repair below rewrites a PSARC, and
        // a file the game holds open can't be repaired reliably.
        if (ProcessHelper.IsRocksmithRunning())
        {
            // Every repair below rewrites a PSARC, so the check happens before any scan,
            // confirmation or file work, and a refusal leaves all files untouched.
            await _dialogService.ShowSimpleDialogAsync(
                "Rocksmith is running. Close it, then run the repairs again.");
            return;
        }

        // With nothing ticked there is nothing to run; tell the user instead.
        if (!HasAnyRepairAction(options))
        {
            // These Remove options are only read here, to explain why ticking them alone ran
            // nothing; HasAnyRepairAction ignores them on purpose.
            bool hasRemovalOptions = options.RemoveBass || options.RemoveGuitar ||
                                     options.RemoveBonus || options.RemoveNoDynamicDifficultyArrangements;
            await _dialogService.ShowSimpleDialogAsync(
                "No repairs are ticked, so there's nothing to run. Tick at least one under Repairs, then run again." +
                (hasRemovalOptions
                    ? Environment.NewLine + Environment.NewLine +
                      "The Remove options only apply together with \"Filter Excess Arrangements (Max 5)\"."
                    : ""));
            return;
        }

        // Checked rows, else highlighted rows, else every displayed song.
        var (songs, scope) = ResolveScope(
            DisplayedSongs,
            ClickSelectedItems.OfType<Song>().ToList());

        if (songs.Count == 0)
        {
            _logger.Log(LogLevel.Warning, "No songs loaded. Please scan first.");
            return;
        }

        // Every repair pass skips Ubisoft-original DLC (IsOfficialDlc), so a
        // selection of Ubisoft songs would come back "0 processed" with nothing
        // changed. Say so up front.
        int customs = songs.Count(s => !s.IsOfficialDlc);
        // Official songs are counted here and only mentioned in the note; the list passed to the
        // repair passes below still contains them.
        int officialSkipped = songs.Count - customs;
        if (customs == 0)
        {
            await _dialogService.ShowSimpleDialogAsync(
                "Every selected song is official Ubisoft DLC, which repairs skip. Nothing to do.");
            return;
        }
        string officialNote = officialSkipped > 0
            ? $" {officialSkipped} official Ubisoft song(s) are skipped."
            : string.Empty;

        // Name the scope in the confirmation.
        string scopeLabel = scope switch
        {
            SongScope.Checked => $"the {customs} checked song(s)",
            SongScope.Highlighted => $"the {customs} highlighted song(s) - nothing is checked",
            _ => $"all {customs} displayed CDLC song(s) - check or highlight rows first to repair only those",
        };

        // Every repaired song is repacked, so confirm first.
        bool confirmed = await _dialogService.ShowYesNoDialogAsync(
            $"The selected repairs will run on {scopeLabel}.{officialNote}{Environment.NewLine}{Environment.NewLine}" +
            "Every repaired song is repacked. Are you sure you want to continue?");
        if (!confirmed)
        {
            return;
        }

        // Standard repairs run after the tuning fix.
        bool hasStandardRepairs = options.AddDynamicDifficulty || options.RepairMaxFive ||
                                  options.AdjustScrollSpeed || options.FixVolume ||
                                  options.FixArrangements || options.FixAppId;

        // Bass-tuning scan runs only when its options or ER-notation options are set.
        if (options.FixBassTuning || options.FixErBassFlags)
        {
            var tuningFixService = _serviceProvider.GetService(typeof(TuningFixService)) as TuningFixService;
            if (tuningFixService != null)
            {
                _logger.Log(LogLevel.Information, "Scanning for bass tuning issues...");

                var issues = await Task.Run(() => tuningFixService.ScanForTuningIssues(songs));

                // Filter by selected options so the picker only shows the enabled categories.
                if (!options.FixBassTuning)
                {
                    // With only ER notation ticked, keep just ErBassNotBonusRhythm issues; the next filter
                    // does the opposite, so with both ticked every scanned issue stays.
                    issues.RemoveAll(i => i.IssueType != TuningIssueType.ErBassNotBonusRhythm);
                }

                if (!options.FixErBassFlags)
                {
                    issues.RemoveAll(i => i.IssueType == TuningIssueType.ErBassNotBonusRhythm);
                }

                if (issues.Count > 0)
                {
                    // Show the preview for the user to confirm / un-tick anything they don't
                    // want auto-fixed before any rebuild runs.
                    var previewVm = _serviceProvider.GetRequiredService<TuningIssuePreviewDialogViewModel>();
                    previewVm.Initialize(issues);

                    // The preview closes through callbacks, so this source turns the Confirm or
                    // Cancel click into something the method can await. TrySetResult means a
                    // second click after the first is ignored.
                    var tcs = new TaskCompletionSource<List<TuningIssue>?>();
                    // Close the preview on either path.
                    previewVm.OnConfirm = confirmed =>
                    {
                        // Confirm passes back the issues the user left ticked; an empty list is
                        // handled the same as Cancel below.
                        IsDialogOpen = false;
                        tcs.TrySetResult(confirmed);
                    };
                    previewVm.OnCancel = () =>
                    {
                        IsDialogOpen = false;
                        tcs.TrySetResult(null);
                    };

                    DialogContent = previewVm;
                    IsDialogOpen = true;

                    // Waits here until the user closes the preview; no file is rebuilt before this
                    // returns.
                    var confirmedIssues = await tcs.Task;
                    if (confirmedIssues != null && confirmedIssues.Count > 0)
                    {
                        _logger.Log(LogLevel.Information, $"Applying {confirmedIssues.Count} tuning fix(es)...");

                        var progress = CreateFileOperationProgress();
                        var results = await Task.Run(() =>
                            tuningFixService.FixTuningIssuesAsync(confirmedIssues, progress));

                        int tuningFixed = results.Count(r => r.Success);
                        int tuningFailed = results.Count(r => r.Failed);
                        string tuningResult = $"Tuning fixes complete: {tuningFixed} succeeded, {tuningFailed} failed";
                        _logger.Log(LogLevel.Information, tuningResult);

                        // Refresh fixed songs so grid SignatureHash reflects new files.
                        await RefreshSongsAsync(results.Where(r => r.Success).Select(r => r.Song.FilePath));

                        // When no standard repairs follow, show the result dialog now.
                        // Otherwise the repair results dialog follows.
                        if (!hasStandardRepairs)
                        {
                            await _dialogService.ShowSimpleDialogAsync(tuningResult + ".");
                        }
                    }
                    else
                    {
                        _logger.Log(LogLevel.Information, "Tuning fix skipped by user.");
                    }
                }
                else
                {
                    _logger.Log(LogLevel.Information, "No bass tuning issues found.");
                }
            }
        }

        // Run standard repairs if any are selected.
        if (hasStandardRepairs)
        {
            _logger.Log(LogLevel.Information, "Starting CDLC repairs...");

            var repairTools = _serviceProvider.GetRequiredService<RepairTools>();
            var progress = CreateFileOperationProgress();

            // No cancellation token is passed, so once started the standard repairs run over every
            // song in scope.
            var repairResults = await Task.Run(() =>
                repairTools.RepairSongs(songs, options, progress, CancellationToken.None));

            // Rows are refreshed before the results dialog opens, so the grid already shows the
            // repacked files behind it.
            await RefreshRepairedSongsAsync(repairResults);

            var dialogVm = _serviceProvider.GetRequiredService<RepairResultsDialogViewModel>();
            dialogVm.Initialize(repairResults);
            dialogVm.OnClose = () => IsDialogOpen = false;

            DialogContent = dialogVm;
            // The results dialog is only opened, not awaited; the method returns while it is still
            // showing.
            IsDialogOpen = true;
        }
    }

    public OBVERA.Core.Entities.RepairOptions RepairOptions => _appSettings.RepairOptions;

    /// <summary>
    /// Scroll-speed value bound to the "adjust scroll speed to" NumericUpDown.
    /// Setting it also ticks AdjustScrollSpeed so the spinner value is actually
    /// applied on the next repair (otherwise typing a number is silently ignored).
    /// </summary>
    public decimal? RepairScrollSpeed
    {
        get => RepairOptions.ScrollSpeed;
        set
        {
            // Null from an empty spinner or an unchanged value returns early. This keeps
            // AdjustScrollSpeed unticked until the number actually changes.
            if (value == null || value == RepairOptions.ScrollSpeed) return;
            RepairOptions.ScrollSpeed = value.Value;
            // Any new value ticks the option as well, so the next repair run applies it.
            RepairOptions.AdjustScrollSpeed = true;
            OnPropertyChanged(nameof(RepairScrollSpeed));
        }
    }

    [RelayCommand]
    public async Task RunSelectedRepairs()
    {
        // Any of this can throw - a scan, a repack, a dialog - so report it
        // instead of letting it escape.
        try { await StartRepairsAsync(_appSettings.RepairOptions); }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Repair run failed: " + ex.Message);
            await _dialogService.ShowSimpleDialogAsync("The repair run failed:\n\n" + ex.Message);
        }
    }

}
