/*
 * Drives the song manager's filter chips and a background audio sync check. Chip labels and active
 * flags are computed from the filter fields, and NotifyChipStates re-raises them. Clear commands
 * reset those fields and then make one ApplyFiltersAndRefresh call. The tag and folder option
 * lists are rebuilt from the library and kept in step with the filter fields; the
 * _syncingTagChecks and _syncingFolderChecks flags stop option callbacks from writing back while
 * the checks are being set. CheckAudioSync measures songs one by one, then resets progress,
 * recounts the chips and saves the collection.
 */
using System.Globalization;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.Tags;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// ViewModel for the Song Manager UI
/// </summary>
internal partial class SongManagerViewModel : ViewModelBase, IExportableGrid, ILeavable, IActivatable, CommunityToolkit.Mvvm.Messaging.IRecipient<SongsChanged>, CommunityToolkit.Mvvm.Messaging.IRecipient<SongsRescanRequested>, CommunityToolkit.Mvvm.Messaging.IRecipient<SelectSongsRequested>, CommunityToolkit.Mvvm.Messaging.IRecipient<SongUserDataChanged>, IPaletteCommandSource
{
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task CheckAudioSync(CancellationToken ct)
    {
        // Nothing runs without an audio sync checker or while the menu strip is disabled.
        if (_audioSyncCheck is null || !MenuStripEnabled)
            return;

        var displayed = DisplayedSongs;
        var selected = displayed.Where(s => s.Selected).ToList();
        // Ticked rows win, even ones already measured; otherwise only unmeasured rows are checked.
        // For example, with 10 rows shown and 2 ticked, those 2 are checked; with none ticked and
        // 3 having a null LeadingSilence, those 3 are checked.
        var targets = selected.Count > 0
            ? selected
            : displayed.Where(s => s.LeadingSilence is null).ToList();
        if (targets.Count == 0)
        {
            // Returns before any progress state is touched, so the progress service is left as it
            // was.
            await _dialogService.ShowSimpleDialogAsync("Every song shown has been checked. Tick songs to check them again.");
            return;
        }

        IsCheckingAudioSync = true;
        var done = 0;
        var failed = 0;
        var outOfSync = 0;
        _progressService.Total = targets.Count;
        _progressService.Processed = 0;
        _logger.Log(LogLevel.Information, $"Audio sync check: {targets.Count} song(s)");

        try
        {
            foreach (var song in targets)
            {
                // Cancellation is checked before each song, so a song already being measured
                // finishes or is cancelled through the token passed to MeasureAsync.
                ct.ThrowIfCancellationRequested();
                _progressService.CurrentFile = song.FileName;
                // Measuring runs on the thread pool; a null result counts as a song that couldn't
                // be read.
                var result = await Task.Run(() => _audioSyncCheck.MeasureAsync(song, ct), ct);
                if (result is { } r)
                {
                    _audioSyncCheck.Apply(song, r);
                    // The out-of-sync tally is read from the song's QualityIssues after Apply has
                    // run.
                    if (song.QualityIssues.Contains(SongIssueType.AudioOutOfSync))
                        outOfSync++;
                }
                else
                {
                    failed++;
                }
                // Failed songs also count as done, so Processed reaches Total when the loop
                // completes.
                done++;
                _progressService.Processed = done;
                RowVersion++;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is swallowed here, so the summary below still reports the partial
            // counts.
            _logger.Log(LogLevel.Information, $"Audio sync check stopped after {done} song(s)");
        }
        finally
        {
            // Runs after success, cancellation or any other exception, so progress is always
            // zeroed and chip counts are refreshed. Saving is skipped while a scan is running.
            IsCheckingAudioSync = false;
            _progressService.Processed = 0;
            _progressService.Total = 0;
            _progressService.CurrentFile = string.Empty;
            UpdateChipCounts();
            if (!_sharedData.IsScanInProgress)
                await SaveSongCollectionToFile();
        }

        // With 5 songs done, 1 out of sync and 0 failed, this gives "Audio sync check: 5 checked,
        // 1 out of sync".
        var summary = $"Audio sync check: {done} checked, {outOfSync} out of sync"
                      + (failed > 0 ? $", {failed} couldn't be read" : "");
        _logger.Log(LogLevel.Information, summary);
        // The status text update is posted to the UI thread rather than run inline.
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateStatusText);
    }

    /// <summary>
    /// Exposes the tuning options to the view.
    /// </summary>
    public IReadOnlyList<TuningOption> TuningOptions => PlayableTuningOptions;

    // Persisted UpdateCount at the time the user last hid the banner. When UpdateCount
    // grows beyond this the banner returns.
    private int DismissedUpdateCount
    {
        get
        {
            // The value is read from settings once and then cached. A missing or unparsable entry
            // becomes -1, so any positive UpdateCount shows the banner.
            if (_dismissedUpdateCountCache is { } cached) return cached;
            var stored = _appSettings.UiState.TryGetValue(DismissedUpdateCountKey, out var raw)
                         && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n
                : -1;
            _dismissedUpdateCountCache = stored;
            return stored;
        }
        set
        {
            // Writing the same value again leaves the settings file alone.
            if (DismissedUpdateCount == value) return;
            _dismissedUpdateCountCache = value;
            _appSettings.UiState[DismissedUpdateCountKey] = value.ToString(CultureInfo.InvariantCulture);
            _appSettings.SaveSettingsToFile();
        }
    }

    /// <summary>
    /// Helper property for XAML to enable RelativeSource binding for visibility
    /// </summary>
    public bool HasIssueCount => IssueCount > 0;

    /// <summary>
    /// Helper property for XAML to enable RelativeSource binding for visibility
    /// </summary>
    public bool HasUpdateCount => UpdateCount > 0;

    /// <summary>Tuning filter is active when any family is checked or a playable-from tuning is set.</summary>
    public bool IsTuningFilterActive => SelectedTuningFamilies().Count > 0 || PlayableFrom?.Offsets != null;

    /// <summary>
    /// Checked tuning families in a fixed order.
    /// </summary>
    private List<TuningFamily> SelectedTuningFamilies()
    {
        // The order Standard, Drop, Alternate, Custom also sets the order of the tuning chip
        // label.
        var families = new List<TuningFamily>();
        if (FilterTuningStandard) families.Add(TuningFamily.Standard);
        if (FilterTuningDrop) families.Add(TuningFamily.Drop);
        if (FilterTuningAlternate) families.Add(TuningFamily.Alternate);
        if (FilterTuningCustom) families.Add(TuningFamily.Custom);
        return families;
    }

    /// <summary>
    /// The filter counts as active when any one of the three arrangement flags is set.
    /// </summary>
    public bool IsArrangementFilterActive => FilterHasLeadOnly || FilterHasRhythmOnly || FilterHasBassOnly;

    public string ArrangementChipText
    {
        get
        {
            var parts = new List<string>();
            if (FilterHasLeadOnly) parts.Add("Lead");
            if (FilterHasRhythmOnly) parts.Add("Rhythm");
            if (FilterHasBassOnly) parts.Add("Bass");
            // With Lead and Bass set, this gives "Arrangement: Lead or Bass".
            return parts.Count > 0 ? "Arrangement: " + string.Join(" or ", parts) : "Arrangement";
        }
    }

    [RelayCommand]
    private void ClearArrangementFilter()
    {
        // The flag is raised around the three writes, so the single ApplyFiltersAndRefresh call
        // below does the refresh.
        _suppressFilterRefresh = true;
        FilterHasLeadOnly = FilterHasRhythmOnly = FilterHasBassOnly = false;
        _suppressFilterRefresh = false;
        ApplyFiltersAndRefresh();
    }

    public bool IsTagFilterActive => _tagFilterNames.Count > 0;

    public bool IsRatingFilterActive => MinRatingFilter > 0;

    public bool IsFolderFilterActive => FolderFilter is not null;

    /// <summary>
    /// Null means no folder filter. An empty string stands for songs directly in the DLC folder,
    /// the same key RefreshFolderFilterOptions uses.
    /// </summary>
    public string FolderChipText => FolderFilter switch
    {
        null => "Folder",
        "" => "Folder: dlc",
        _ => "Folder: " + FolderFilter
    };

    public string TuningChipText
    {
        get
        {
            var parts = SelectedTuningFamilies().Select(TuningCategory.FamilyDisplayName).ToList();
            if (PlayableFrom?.Offsets is not null) parts.Add("from " + PlayableFrom.Name);
            // Family display names come first and the playable-from entry last, all joined by
            // commas after "Tuning: ".
            return parts.Count > 0 ? "Tuning: " + string.Join(", ", parts) : "Tuning family";
        }
    }

    /// <summary>
    /// Three selected tags give "Tags: 3"; a single tag shows its name.
    /// </summary>
    public string TagChipText => _tagFilterNames.Count switch
    {
        0 => "Tags",
        1 => "Tag: " + _tagFilterNames[0],
        var count => $"Tags: {count}"
    };

    /// <summary>
    /// A minimum of 3 gives "Rating: 3+ stars"; 5 drops the plus because nothing rates higher.
    /// </summary>
    public string RatingChipText => MinRatingFilter switch
    {
        0 => "Rating",
        5 => "Rating: 5 stars",
        var minimum => $"Rating: {minimum}+ stars"
    };

    /// <summary>
    /// If UpdateCount is 4 and 4 was dismissed, the banner stays hidden; it returns when
    /// UpdateCount reaches 5.
    /// </summary>
    public bool IsUpdateBannerVisible => UpdateCount > 0 && UpdateCount > DismissedUpdateCount;

    /// <summary>
    /// N0 adds the current culture's group separator, so 1200 reads as "1,200 songs" under en-US.
    /// </summary>
    public string UpdateBannerCountText => UpdateCount == 1 ? "1 song" : $"{UpdateCount:N0} songs";

    public string UpdateBannerTail => UpdateCount == 1
        ? " in your library has a newer version on Ignition."
        : " in your library have a newer version on Ignition."; 

    /// <summary>
    /// How many of the remaining filters are active, leaving out the toggles and the
    /// filters that have their own chips.
    /// </summary>
    private int CountMoreFilters()
    {
        // Starts from the full filter state and blanks every field that a toggle or its own chip
        // already shows, so ActiveFilterCount counts only the rest.
        var state = BuildFilterState();
        state.HideDisabled = false;
        state.HideSongsWithoutDD = false;
        state.SongsWithIssuesOnly = false;
        state.ShowOutdatedOnly = false;
        state.HasLeadOnly = state.HasRhythmOnly = state.HasBassOnly = false;
        state.TuningFamilies = [];
        state.PlayableFromTuning = null;
        state.TagNames = [];
        state.MinRating = 0;
        state.Folder = null;
        return state.ActiveFilterCount;
    }

    /// <summary>
    /// Refresh every chip whose label or active-state binding depends on the filter fields.
    /// </summary>
    private void NotifyChipStates()
    {
        OnPropertyChanged(nameof(IsTuningFilterActive));
        OnPropertyChanged(nameof(IsArrangementFilterActive));
        OnPropertyChanged(nameof(ArrangementChipText));
        OnPropertyChanged(nameof(IsTagFilterActive));
        OnPropertyChanged(nameof(IsRatingFilterActive));
        OnPropertyChanged(nameof(IsFolderFilterActive));
        OnPropertyChanged(nameof(FolderChipText));
        OnPropertyChanged(nameof(TuningChipText));
        OnPropertyChanged(nameof(TagChipText));
        OnPropertyChanged(nameof(RatingChipText));
    }

    /// <summary>
    /// Push a persisted filter state onto the chip filter properties.
    /// </summary>
    private void LoadChipFilters(SongManagerFilterState state)
    {
        // A null family list from older or partial state is treated as empty.
        var families = state.TuningFamilies ?? [];
        FilterTuningStandard = families.Contains(TuningFamily.Standard);
        FilterTuningDrop = families.Contains(TuningFamily.Drop);
        FilterTuningAlternate = families.Contains(TuningFamily.Alternate);
        FilterTuningCustom = families.Contains(TuningFamily.Custom);
        PlayableFrom = MatchTuningOption(state.PlayableFromTuning);
        // Keeps the stored rating inside the 0–5 range the rating chip expects.
        MinRatingFilter = Math.Clamp(state.MinRating, 0, 5);
        FolderFilter = state.Folder;
        // Duplicates are dropped case-insensitively, keeping the first spelling.
        _tagFilterNames = (state.TagNames ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The tag checkboxes in the list panel are re-synced to the loaded names.
        SyncTagFilterChecks();
    }

    /// <summary>
    /// Reset the chip filters to their defaults.
    /// </summary>
    private void ClearChipFilters() => LoadChipFilters(new SongManagerFilterState());

    /// <summary>
    /// Pick the "playable from" predefined-tuning row whose offsets match a persisted
    /// tuning, or a one-off entry for a tuning that isn't one of the predefined rows.
    /// </summary>
    private static TuningOption MatchTuningOption(short[]? offsets)
    {
        // A null or empty tuning maps to the first option, the same row ClearTuningFilter uses as
        // its reset value.
        if (offsets is null || offsets.Length <= 0)
        {
            return PlayableTuningOptions[0];
        }

        // A predefined row must match element by element; otherwise a one-off option named by
        // TuningCategory.ShortName is created.
        var match = PlayableTuningOptions.FirstOrDefault(o => o.Offsets is not null && o.Offsets.AsSpan().SequenceEqual(offsets));
        return match ?? new TuningOption(TuningCategory.ShortName(offsets), offsets);
    }

    /// <summary>
    /// Null or non-numeric input gives 0. "7" becomes 5 and "-1" becomes 0.
    /// </summary>
    [RelayCommand]
    private void SetMinRating(string? value) => MinRatingFilter = int.TryParse(value, out var n) ? Math.Clamp(n, 0, 5) : 0;

    [RelayCommand]
    private void ClearTuningFilter()
    {
        // The flag wraps the five field resets so that one ApplyFiltersAndRefresh call follows
        // them.
        _suppressFilterRefresh = true;
        FilterTuningStandard = FilterTuningDrop = FilterTuningAlternate = FilterTuningCustom = false;
        PlayableFrom = PlayableTuningOptions[0];
        _suppressFilterRefresh = false;
        ApplyFiltersAndRefresh();
    }

    [RelayCommand]
    private void ClearTagFilter()
    {
        // _tagFilterNames is a plain field, so no suppress flag is needed; the checkboxes are
        // synced and the filters reapplied explicitly.
        _tagFilterNames = [];
        SyncTagFilterChecks();
        ApplyFiltersAndRefresh();
    }

    /// <summary>
    /// Rebuild the tag filter options from the user's tags and their song counts.
    /// </summary>
    private void RefreshTagFilterOptions()
    {
        var usages = _tagService.GetUserTagsWithCounts();
        // A tag could have been deleted since, so keep only the selections that still exist.
        var liveNames = usages.Select(u => u.Tag.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matching is case-insensitive. The filters are reapplied below only if a selected tag
        // actually disappeared.
        var dropped = _tagFilterNames.RemoveAll(n => !liveNames.Contains(n)) > 0;

        TagFilterOptions.Clear();
        foreach (var usage in usages)
        {
            var name = usage.Tag.Name;
            // Each option starts checked if its name is selected, and reports changes through
            // OnTagFilterOptionChanged.
            TagFilterOptions.Add(new TagFilterOption(name, usage.SongCount,
                _tagFilterNames.Contains(name, StringComparer.OrdinalIgnoreCase),
                () => OnTagFilterOptionChanged()));
        }

        OnPropertyChanged(nameof(HasTagFilterOptions));
        if (dropped) ApplyFiltersAndRefresh();
    }

    public bool HasTagFilterOptions => TagFilterOptions.Count > 0;

    private void SyncTagFilterChecks()
    {
        // While this flag is set, OnTagFilterOptionChanged returns early, so setting IsChecked
        // here does not rebuild _tagFilterNames partway through the loop.
        _syncingTagChecks = true;
        foreach (var option in TagFilterOptions)
            option.IsChecked = _tagFilterNames.Contains(option.Name, StringComparer.OrdinalIgnoreCase);
        _syncingTagChecks = false;
    }

    // A checkbox changed directly in the list panel (not the dialog). The dialog's
    // own save path goes through LoadChipFilters, which re-syncs these checkboxes.
    private void OnTagFilterOptionChanged()
    {
        if (_syncingTagChecks) return;
        // The selection is rebuilt from every checked option, in list order.
        _tagFilterNames = TagFilterOptions.Where(o => o.IsChecked).Select(o => o.Name).ToList();
        ApplyFiltersAndRefresh();
    }

    internal void RefreshFolderFilterOptions()
    {
        // Counts songs per top-level folder under the DLC folder, ignoring case; songs whose
        // TopFolder is null are left out.
        var dlcFolder = _appSettings.Rs2DlcFolder;
        var counts = _sharedData.ReadCollection(collection => collection
            .Select(s => SongFilterPredicates.TopFolder(s.FilePath, dlcFolder))
            .OfType<string>().GroupBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase));

        // An applied filter stays selectable in the dialog even if it currently matches nothing.
        if (FolderFilter is not null && !counts.ContainsKey(FolderFilter))
            counts[FolderFilter] = 0;

        FolderFilterOptions.Clear();
        // The "Any folder" row carries a null value and a count of 0, and is checked when no
        // folder filter is set.
        FolderFilterOptions.Add(new FolderFilterOption(null, "Any folder", 0, FolderFilter is null, OnFolderPicked));
        // Content directly at the DLC folder root ranks above the named subfolders.
        foreach (var (folder, count) in counts.OrderBy(kv => kv.Key != "").ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The empty key is the DLC root and gets a readable label.
            var label = folder == "" ? "dlc (not in a subfolder)" : folder;
            FolderFilterOptions.Add(new FolderFilterOption(folder, label, count,
                string.Equals(FolderFilter, folder, StringComparison.OrdinalIgnoreCase), OnFolderPicked));
        }
    }

    // A radio picked in the list panel (not the dialog).
    private void OnFolderPicked(FolderFilterOption option)
    {
        // Picks that arrive while SyncFolderFilterChecks is setting radios are ignored.
        if (_syncingFolderChecks) return;
        FolderFilter = option.Value;
    }

    private void SyncFolderFilterChecks()
    {
        // The null-valued row is checked only when no filter is set; the others compare to
        // FolderFilter ignoring case.
        _syncingFolderChecks = true;
        foreach (var option in FolderFilterOptions)
            option.IsChecked = option.Value is null
                ? FolderFilter is null
                : string.Equals(option.Value, FolderFilter, StringComparison.OrdinalIgnoreCase);
        _syncingFolderChecks = false;
    }

    /// <summary>
    /// Clearing the folder filter is just setting FolderFilter to null.
    /// </summary>
    [RelayCommand]
    private void ClearFolderFilter() => FolderFilter = null;

    /// <summary>
    /// Refresh cached UpdateCount/IssueCount so the chips show up to date totals.
    /// The counts span the whole song library, not just what the active filters show.
    /// </summary>
    private void UpdateChipCounts()
    {
        // The folder counts are rebuilt here too, so they stay current whenever the chip totals
        // change.
        RefreshFolderFilterOptions();

        // A single pass over the whole library counts both issues and updates, regardless of the
        // active filters.
        var counts = _sharedData.ReadCollection(collection =>
        {
            var issues = 0;
            var updates = 0;
            foreach (var song in collection)
            {
                if (SongAttention.NeedsAttention(song)) issues++;
                if (SongFilterPredicates.IsUpdateAvailable(song)) updates++;
            }
            return (issues, updates);
        });
        IssueCount = counts.issues;
        UpdateCount = counts.updates;
    }

    [RelayCommand]
    private void ReviewUpdates()
    {
        // Asks, through the messenger, for navigation to the Ignition plugin, where the updates
        // are reviewed.
        _messenger.Send(new NavigateToPluginRequested("Ignition"));
    }
}
