/*
 * Handles what the grid's selection drives, and loads per-song user data and game play stats onto
 * songs. A change to SelectedSong relabels and enables the "filter by" entries, and
 * FilterBySelectedField narrows the shared collection to exact matches on one field. Ticked and
 * highlighted counts decide whether the selection bar shows, with its enable/disable label and an
 * add-to-setlist action. Tags, ratings and profile stats are loaded on the thread pool, applied to
 * the collection's songs, and announced by bumping RowVersion. Filter toggles are saved to and
 * restored from a SongManagerFilterState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Tags;
using OBVERA.Core.Entities;
using OBVERA.Core.Plugins;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Collections;
using System.Linq;
using System.Threading.Tasks;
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
    /// Each change re-raises the headers and CanFilterBy flags below, so the filter menu entries
    /// relabel and enable or disable with the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSong))]
    [NotifyPropertyChangedFor(nameof(FilterByArtistHeader))]
    [NotifyPropertyChangedFor(nameof(FilterByAlbumHeader))]
    [NotifyPropertyChangedFor(nameof(FilterByAuthorHeader))]
    [NotifyPropertyChangedFor(nameof(CanFilterByArtist))]
    [NotifyPropertyChangedFor(nameof(CanFilterByAlbum))]
    [NotifyPropertyChangedFor(nameof(CanFilterByAuthor))]
    private Song? _selectedSong;

    public bool HasSelectedSong => SelectedSong is not null;

    public string FilterByArtistHeader => FilterHeader("Artist", SelectedSong?.ArtistName.Value);
    public string FilterByAlbumHeader => FilterHeader("Album", SelectedSong?.AlbumName.Value);
    public string FilterByAuthorHeader => FilterHeader("Author", SelectedSong?.PackageAuthor);
    public bool CanFilterByArtist => !string.IsNullOrWhiteSpace(SelectedSong?.ArtistName.Value);
    public bool CanFilterByAlbum => !string.IsNullOrWhiteSpace(SelectedSong?.AlbumName.Value);
    public bool CanFilterByAuthor => !string.IsNullOrWhiteSpace(SelectedSong?.PackageAuthor);

    /// <summary>
    /// Null or whitespace gives the bare label. A value over 40 characters keeps its first 40,
    /// trimmed of trailing spaces, plus "...", so a 50-character album name becomes 40 characters
    /// and "...".
    /// </summary>
    private static string FilterHeader(string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Filter by " + label;
        var shown = value.Length > 40 ? value.Substring(0, 40).TrimEnd() + "..." : value;
        return "Filter by " + label + ": " + shown;
    }

    /// <summary>
    /// Does nothing while ScanOwnsCollection is true, and falls back to FocusedSong when nothing is
    /// selected. An unknown field name or a blank value for the chosen field also returns without
    /// changing anything.
    /// </summary>
    [RelayCommand]
    private void FilterBySelectedField(string field)
    {
        if (ScanOwnsCollection)
            return;

        var song = SelectedSong ?? FocusedSong;
        if (song is null)
            return;

        string? value = field switch
        {
            "Artist" => song.ArtistName.Value,
            "Album" => song.AlbumName.Value,
            "Author" => song.PackageAuthor,
            _ => null
        };
        if (string.IsNullOrWhiteSpace(value))
            return;

        // The matched value goes into the search box and the saved settings too, so the search
        // text reflects the active filter.
        SearchText = value;
        _appSettings.SearchString = value;

        // Entries whose file name contains "inlay" in any case are dropped. The rest must equal
        // the value exactly, ignoring case, not just contain it. ToList builds the result inside
        // the ReadCollection callback.
        var filtered = _sharedData.ReadCollection(c => c
            .Where(fi => !fi.FileName.Contains("inlay", StringComparison.OrdinalIgnoreCase))
            .Where(s => field switch
            {
                "Artist" => string.Equals(s.ArtistName.Value, value, StringComparison.OrdinalIgnoreCase),
                "Album" => string.Equals(s.AlbumName.Value, value, StringComparison.OrdinalIgnoreCase),
                "Author" => string.Equals(s.PackageAuthor, value, StringComparison.OrdinalIgnoreCase),
                _ => false
            })
            .ToList());

        // The advanced filter toggles still apply on top of the field match before the grid's
        // collection is replaced.
        filtered = ApplyAdvancedFilters(filtered);

        SongCollection.ReplaceAll(filtered);
        _logger.Log(LogLevel.Information, $"Filtered by {field}: {value} ({filtered.Count} songs)");
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectionBarVisible))]
    [NotifyPropertyChangedFor(nameof(SelectionBarText))]
    private int _selectionBarCount;

    [ObservableProperty]
    private string? _toggleSelectionText;

    [ObservableProperty]
    private bool _canAddToSetlist;

    /// <summary>
    /// The bar shows for any non-zero count, and SelectionBarText formats it with group separators
    /// for the current culture, for example 1234 as "1,234 selected".
    /// </summary>
    public bool IsSelectionBarVisible => SelectionBarCount > 0;
    public string SelectionBarText => string.Format("{0:N0} selected", SelectionBarCount);

    internal event Action? SelectionCleared;

    /// <summary>
    /// Ticked rows win whenever any exist; otherwise highlighted rows count only from two upward.
    /// Ticked 2 and highlighted 5 gives 2, ticked 0 and highlighted 1 gives 0, and ticked 0 and
    /// highlighted 3 gives 3.
    /// </summary>
    internal static int SelectionBarCountFor(int ticked, int highlighted) =>
        ticked > 0 ? ticked : highlighted >= 2 ? highlighted : 0;

    /// <summary>
    /// Counts songs whose Enabled is exactly "No": none gives "Disable" (as does an empty
    /// collection), all gives "Enable", and a mix gives "Enable/Disable".
    /// </summary>
    internal static string ToggleTextFor(IReadOnlyCollection<Song> songs)
    {
        var disabled = songs.Count(s => s.Enabled == "No");
        if (disabled == 0)
            return "Disable";

        return disabled == songs.Count ? "Enable" : "Enable/Disable";
    }

    /// <summary>
    /// When the count is zero, ToggleSelectionText and CanAddToSetlist keep their old values.
    /// Otherwise the toggle label is built from SelectedItems, not from the counts passed in.
    /// </summary>
    private void UpdateSelectionBar(int ticked, int highlighted)
    {
        SelectionBarCount = SelectionBarCountFor(ticked, highlighted);
        if (SelectionBarCount == 0)
            return;

        ToggleSelectionText = ToggleTextFor(SelectedItems.OfType<Song>().ToList());
        CanAddToSetlist = SetlistManagerPlugin() is not null;
    }

    /// <summary>
    /// Returns null when the service provider has no plugin list, when no plugin carries
    /// SetlistManagerLabel, when its assembly's API version is too low, or when its saved state is
    /// disabled.
    /// </summary>
    private IPlugin? SetlistManagerPlugin()
    {
        if (_serviceProvider?.GetService(typeof(IReadOnlyList<IPlugin>)) is not IReadOnlyList<IPlugin> plugins)
            return null;

        var target = plugins.FirstOrDefault(p => p.Label == SetlistManagerLabel);
        if (target is null || !HandlesAddToSetlist(target.GetType().Assembly))
            return null;

        // Respect the user's Show/Hide choice for the Setlist Manager tab.
        var state = _appSettings.PluginStates.FirstOrDefault(s => s.Label == target.Label);
        // The ?? binds tighter than ?:, so a plugin with no saved state entry counts as enabled.
        return state?.Enabled ?? true ? target : null;
    }

    internal static bool HandlesAddToSetlist(System.Reflection.Assembly assembly)
    {
        // A missing attribute makes the lifted comparison with null false, so such assemblies are
        // treated as not handling the request.
        var api = assembly.GetCustomAttribute<ObveraPluginApiAttribute>();
        return api?.Version >= AddToSetlistApi;
    }

    [RelayCommand]
    private void AddToSetlist()
    {
        // The plugin is looked up again at click time rather than trusting CanAddToSetlist, and
        // only file paths are sent in the message.
        var songs = SelectedItems.OfType<Song>().ToList();
        if (songs.Count == 0)
            return;

        if (SetlistManagerPlugin() is not { } target)
            return;

        // Constructing the tab's ViewModel subscribes its AddSongsToSetlistRequested handler.
        _serviceProvider.GetService(target.ViewModelType);

        _messenger.Send(new AddSongsToSetlistRequested(songs.Select(s => s.FilePath).ToList()));
    }

    [RelayCommand]
    private void ClearSelection()
    {
        // Subscribers to SelectionCleared run before the view model clears its own selection.
        SelectionCleared?.Invoke();
        ClearSongSelection();
    }

    [ObservableProperty]
    private int _rowVersion;

    /// <summary>
    /// The user-data task is kept in _userDataLoaded for awaiting; the stats load is started
    /// without being awaited and runs alongside it.
    /// </summary>
    private void StartUserDataLoad()
    {
        _userDataLoaded = LoadUserDataAsync();
        LoadProfileStatsAsync();
    }

    /// <summary>
    /// Tags load before user data on the thread pool, then both are applied to a snapshot of the
    /// collection. Filters are reapplied only when a tag or rating filter is active. Any exception
    /// is logged as a warning and swallowed, so the stored task never faults.
    /// </summary>
    private async Task LoadUserDataAsync()
    {
        try
        {
            await Task.Run(async () =>
            {
                await _tagService.LoadAsync();
                await _userData.LoadAsync();
            });

            var songs = _sharedData.ReadCollection(c => c.ToList());
            foreach (var song in songs)
            {
                _tagService.ApplyTagsDisplayToSong(song);
                _userData.ApplyToSong(song);
            }

            RefreshTagFilterOptions();
            AfterRowDataChanged();

            if (IsTagFilterActive || IsRatingFilterActive)
                ApplyFiltersAndRefresh();
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Warning, "Couldn't load tags and ratings: " + e.Message);
        }
    }

    /// <summary>
    /// Returns the profile's UTC write time after a load, or null when no profile path resolves,
    /// when onlyIfChanged finds the same path (ignoring case) with the same write time, or on any
    /// error.
    /// </summary>
    private async Task<DateTime?> LoadProfileStatsAsync(bool onlyIfChanged = false)
    {
        try
        {
            var result = await Task.Run<(string Path, DateTime WriteTime, IReadOnlyDictionary<string, ProfileSongStats> Stats)?>(async () =>
            {
                var path = _profileService.ResolveProfilePath(_appSettings.RsProfilePath);
                if (string.IsNullOrEmpty(path))
                    return default((string Path, DateTime WriteTime, IReadOnlyDictionary<string, ProfileSongStats> Stats)?);

                var written = File.GetLastWriteTimeUtc(path);
                if (onlyIfChanged
                    && string.Equals(path, _statsPath, StringComparison.OrdinalIgnoreCase)
                    && written == _statsWriteTimeUtc)
                {
                    return null;
                }

                var stats = await _profileService.ReadSongStatsAsync(path);
                return (path, written, stats);
            });

            // A null result covers both "no profile" and "unchanged", so the cached stats, path
            // and time stay as they were.
            if (result is not { } loaded)
                return null;

            // The cache feeds the onlyIfChanged comparison and lets ApplyUserData put stats on
            // songs added later.
            _profileStats = loaded.Stats;
            _statsPath = loaded.Path;
            _statsWriteTimeUtc = loaded.WriteTime;

            ProfileService.ApplyStats(
                _sharedData.ReadCollection(c => c.ToList()),
                loaded.Stats);

            AfterRowDataChanged(statsChanged: true);
            return loaded.WriteTime;
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Warning, "Couldn't read play stats: " + e.Message);
            return null;
        }
    }

    private Task RefreshPlayStatsIfChangedAsync()
    {
        return LoadProfileStatsAsync(onlyIfChanged: true);
    }

    [RelayCommand]
    private async Task ReloadPlayStats()
    {
        // A null result covers a read failure as well as a missing profile, so both show the
        // "couldn't find" notice. The write time is shown in local time with the "g" format.
        var written = await LoadProfileStatsAsync();
        if (written is { } saved)
        {
            ShowNotice(
                $"Play stats reloaded from {Path.GetFileName(_statsPath)}, " +
                $"saved by the game {saved.ToLocalTime():g}.");
        }
        else
        {
            ShowNotice(
                "Couldn't find a Rocksmith profile to read play stats from. " +
                "Check the profile folder in Settings.");
        }
    }

    /// <summary>
    /// Used for a given batch of songs; stats are applied only after a load has succeeded, since
    /// _profileStats is null until then.
    /// </summary>
    private void ApplyUserData(IReadOnlyCollection<Song> songs)
    {
        foreach (var song in songs)
        {
            _tagService.ApplyTagsDisplayToSong(song);
            _userData.ApplyToSong(song);
        }

        if (_profileStats is not null)
            ProfileService.ApplyStats(songs, _profileStats);
    }

    private void AfterRowDataChanged(bool statsChanged = false)
    {
        // RowVersion is bumped on every call, with or without stats.
        RowVersion++;
        UpdateChipCounts();

        // Stats sort keys aren't on display rows, so a live-sorted grid waits
        // for its next sort change unless we nudge it.
        if (statsChanged
            && SongCollectionView is { SortDescriptions: { Count: > 0 } sorts }
            && sorts[0].PropertyPath is nameof(Song.MasteryPeak) or nameof(Song.LastPlayed) or nameof(Song.PlayCount))
        {
            SongCollectionView.Refresh();
        }
    }

    /// <summary>
    /// With a rating of 3, clicking star 3 sets 0 and clicking star 4 sets 4.
    /// </summary>
    public void RateFromStar(Song song, int star)
    {
        // Clicking the rating you already have clears it, like any rating widget.
        SetRating([song], song.Rating == star ? 0 : star);
    }

    [RelayCommand]
    private void RateSelected(string? value)
    {
        // The command parameter arrives as a string; anything that doesn't parse as an integer is
        // ignored, and no range check happens here.
        if (!int.TryParse(value, out var rating))
            return;

        SetRating(SelectedSongs(), rating);
    }

    private void SetRating(IReadOnlyCollection<Song> songs, int rating)
    {
        // Saving is only scheduled, not done immediately; RowVersion is bumped after the copies
        // are synced.
        if (songs.Count == 0)
            return;

        foreach (var song in songs)
            _userData.SetRating(song, rating);

        SyncUserDataCopies(songs);
        _userData.ScheduleSave();
        RowVersion++;
    }

    /// <summary>
    /// The songs being edited are not always the collection's objects: the list can
    /// hold satellite copies (avatar packs) that share a file but were read before this
    /// edit. The grid renders those alongside the edited copy, so bring every copy with
    /// the same file back in line instead of showing a partial change until next launch.
    /// </summary>
    private void SyncUserDataCopies(IReadOnlyCollection<Song> changed)
    {
        // Keys compare case-insensitively, and every collection song sharing a key gets user data
        // reapplied, including the edited objects themselves.
        var keys = changed.Select(SongUserDataStore.KeyFor).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var songs = _sharedData.ReadCollection(c => c.Where(s => keys.Contains(SongUserDataStore.KeyFor(s))).ToList());
        foreach (var song in songs)
            _userData.ApplyToSong(song);
    }

    public Task FlushUserDataAsync() => _userData.FlushAsync();

    private List<Song> SelectedSongs() => SelectedItems.OfType<Song>().ToList();

    /// <summary>
    /// ToArray and ToList make new copies of the tuning offsets and tag names, so later toggle
    /// changes don't alter a built state. A null PlayableFrom or Offsets gives null.
    /// </summary>
    internal SongManagerFilterState BuildFilterState() => new()
    {
        OnlyMyCdlc = OnlyMyCdlc,
        ShowOutdatedOnly = ShowOutdatedOnly,
        HasLeadOnly = FilterHasLeadOnly,
        HasRhythmOnly = FilterHasRhythmOnly,
        HasBassOnly = FilterHasBassOnly,
        HasVocalsOnly = FilterHasVocalsOnly,
        SongsWithIssuesOnly = FilterSongsWithIssuesOnly,
        SongPacksOnly = FilterSongPacksOnly,
        DisabledOnly = FilterDisabledOnly,
        HideDisabled = FilterHideDisabled,
        HideSongPacks = FilterHideSongPacks,
        HideSongsWithoutDD = FilterHideSongsWithoutDD,
        TuningFamilies = SelectedTuningFamilies(),
        PlayableFromTuning = PlayableFrom?.Offsets?.ToArray(),
        TagNames = _tagFilterNames.ToList(),
        MinRating = MinRatingFilter,
        Folder = FolderFilter,
    };

    /// <summary>
    /// The flag is raised while the toggles are set, so refreshes guarded by it are held back.
    /// Restoring the saved value instead of false keeps an outer suppression in force. No filter
    /// refresh is run here; only the button text and chip states are updated.
    /// </summary>
    internal void LoadFilterIntoToggles(SongManagerFilterState state)
    {
        var previous = _suppressFilterRefresh;
        _suppressFilterRefresh = true;

        OnlyMyCdlc = state.OnlyMyCdlc;
        ShowOutdatedOnly = state.ShowOutdatedOnly;
        FilterHasLeadOnly = state.HasLeadOnly;
        FilterHasRhythmOnly = state.HasRhythmOnly;
        FilterHasBassOnly = state.HasBassOnly;
        FilterHasVocalsOnly = state.HasVocalsOnly;
        FilterSongsWithIssuesOnly = state.SongsWithIssuesOnly;
        FilterSongPacksOnly = state.SongPacksOnly;
        FilterDisabledOnly = state.DisabledOnly;
        FilterHideDisabled = state.HideDisabled;
        FilterHideSongPacks = state.HideSongPacks;
        FilterHideSongsWithoutDD = state.HideSongsWithoutDD;
        LoadChipFilters(state);

        _suppressFilterRefresh = previous;
        UpdateFilterButtonText();
        NotifyChipStates();
    }

    private void LoadFilterState()
    {
        // Restores the toggles from the filter string saved in the app settings.
        LoadFilterIntoToggles(SongManagerFilterState.Deserialize(_appSettings.SongManagerFilter));
    }
}
