/*
 * Drives the song grid: it holds the songs, the filter and selection state, and the commands a
 * user runs on the grid. The full constructor fills SongCollection from the shared master
 * collection and wraps it in a DataGridCollectionView whose changes rebuild the status line. It
 * then restores UI state, starts OpenLibraryAsync without awaiting it, and begins loading user
 * data. UpdateStatusText merges the displayed songs with the shared collection to report totals,
 * ticked or highlighted songs and ticked songs hidden by filters. Every dialog command shares
 * DialogContent and IsDialogOpen. The edit commands write to the song file first, then update the
 * in-memory song and refresh the view.
 */
using Avalonia.Collections;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Policy;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.Tags;
using OBVERA.LocalTools;
using OBVERA.UserInterface;
using OBVERA.LocalTools.PsarcTools;
using OBVERA.UserInterface.Palette;
using OBVERA.UserInterface.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OBVERA.Plugins.SongManager
{
    internal partial class SongManagerViewModel : ViewModelBase, IExportableGrid, ILeavable,
        IActivatable, IPaletteCommandSource,
        IRecipient<SongsChanged>, IRecipient<SongsRescanRequested>, IRecipient<SelectSongsRequested>,
        IRecipient<SongUserDataChanged>
    {
        [ObservableProperty] private string searchText = string.Empty;
        /// <summary>
        /// Backing list for the grid; the full constructor fills it with one ReplaceAll from the
        /// shared master collection before the collection view wraps it.
        /// </summary>
        [ObservableProperty] private RangeObservableCollection<Song> songCollection = new();

        /// <summary>"N songs · M shown · ..." under the grid.</summary>
        [ObservableProperty] private string statusText = string.Empty;
        /// <summary>Placeholder inside the search box; names the library size.</summary>
        [ObservableProperty] private string searchWatermark = "Search songs, artists, albums";
        /// <summary>
        /// UpdateStatusText shows a match count only while SearchText equals this value, so search
        /// text that has not yet been applied shows no count.
        /// </summary>
        private string _appliedSearch = string.Empty;

        [ObservableProperty] private ObservableCollection<string> headers = [];
        /// <summary>
        /// Replaces the collection instance rather than its contents, so bindings see a single
        /// property change.
        /// </summary>
        public void InitializeHeaders(List<string> headers) => Headers = new ObservableCollection<string>(headers);

        public ObservableCollection<FolderFilterOption> FolderFilterOptions { get; } = new();
        public ObservableCollection<TagFilterOption> TagFilterOptions { get; } = new();
        /// <summary>
        /// Keeps the tag names alongside the bindable TagFilterOptions.
        /// </summary>
        private List<string> _tagFilterNames = new();

        /// <summary>Persists the filter-chip selections between runs.</summary>
        internal SavedViewFilters ViewFilters { get; } = new(null);

        /// <summary>Markdown completeness report for the current song.</summary>
        [ObservableProperty] private string selectionInfo = string.Empty;

        /// <summary>
        /// Rows highlighted by clicking. SelectedItems falls back to these when no visible song is
        /// ticked, and FocusedSong prefers the first Song among them. The setter is public, which
        /// is why FocusedSong reads it with a null-conditional.
        /// </summary>
        public IList<IExportableData> ClickSelectedItems { get; set; } = new List<IExportableData>();

        /// <summary>Selection/highlight scope, for the bulk actions.</summary>
        [ObservableProperty] private bool bulkActionsActive = true;

        [ObservableProperty]
        private string _searchedText = string.Empty;

        /// <summary>The "Filters" button label.</summary>
        [ObservableProperty] private string filterButtonText = "More filters";

        /// <summary>
        /// ToggleUiControls switches this flag together with RefreshFilterControlsEnabled and
        /// MenuStripEnabled; SelectAllEnabled is not part of that group.
        /// </summary>
        [ObservableProperty] private bool searchControlsEnabled = true;
        [ObservableProperty] private bool refreshFilterControlsEnabled = true;
        /// <summary>Gates the palette and the song keys; off while a scan runs.</summary>
        [ObservableProperty] private bool menuStripEnabled = true;
        [ObservableProperty] private bool selectAllEnabled = true;
        [ObservableProperty] private bool isFilterPanelOpen;
        [ObservableProperty] private bool songsMasterVisible;
        [ObservableProperty] private bool isAudioPlayerVisible;
        /// <summary>
        /// NotifyPropertyChangedFor re-raises IsEmptyOverlayVisible, so the empty overlay's binding
        /// is evaluated again whenever scanning starts or stops.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmptyOverlayVisible))] private bool isScanningVisible;

        /// <summary>The dialog shown over the song list, and whether it is open.</summary>
        [ObservableProperty] private bool isDialogOpen;
        /// <summary>
        /// One slot shared by every dialog command, so opening a dialog replaces whatever content
        /// was shown before.
        /// </summary>
        [ObservableProperty] private object? dialogContent;

        /// <summary>The grid's sorted and filtered view of <see cref="SongCollection"/>.</summary>
        public DataGridCollectionView SongCollectionView { get; private set; }

        /// <summary>The audio player under the song list.</summary>
        public AudioPlayerViewModel AudioPlayer => _audioPlayerViewModel;
        [ObservableProperty] private bool columnControlsEnabled = true;
        [ObservableProperty] private bool toggleControlsEnabled = true;

        /// <summary>
        /// Starts at the first entry of the static PlayableTuningOptions list.
        /// </summary>
        [ObservableProperty] private TuningOption playableFrom = PlayableTuningOptions[0];

        [ObservableProperty] private string toggleActionForUpdates = "Disable";
        [ObservableProperty] private string viewScopeLabel = "All songs";
        /// <summary>
        /// Starts as an empty array rather than null, so readers can enumerate it before detection
        /// has run.
        /// </summary>
        [ObservableProperty] private IReadOnlyList<string> detectedRocksmithFolders = Array.Empty<string>();

        /// <summary>Finds game installations that have a dlc folder.</summary>
        internal Func<IReadOnlyList<string>> DetectRocksmithFolders { get; set; } = () =>
            SteamExtensions.EnumerateRocksmithDirectories()
                .Where(d => Directory.Exists(Path.Combine(d, "dlc")))
                .ToList();

        private readonly ScanGate _scanGate = new ScanGate();

        /// <summary>
        /// Starts as an already completed task, so awaiting it before StartUserDataLoad has
        /// replaced it returns at once.
        /// </summary>
        private Task _userDataLoaded = Task.CompletedTask;

        /// <summary>
        /// Leaves every service unset and builds no collection view; only fields with initializers
        /// hold values.
        /// </summary>
        public SongManagerViewModel()
        {
        }

        /// <summary>
        /// Sets only the settings, the shared data and the logger. It builds no collection view and
        /// registers for no messages.
        /// </summary>
        internal SongManagerViewModel(AppSettings appSettings, SharedData sharedData, ILoggingService logger)
        {
            _appSettings = appSettings;
            _sharedData = sharedData;
            _logger = logger;
        }

        public bool ShowExternalToolIntegrations => ReleasePolicy.ShowExternalToolIntegrations;

        public SongManagerViewModel(ILoggingService logger, SharedData sharedData, AppSettings appSettings,
            FileTools fileTools, IDialogService dialogService, FileScanner fileScanner, IServiceProvider serviceProvider,
            FileArchivingService fileArchivingService, ProgressAggregatorService progressService, AudioFacade audio,
            AudioPlayerViewModel audioPlayerViewModel, DataGridTools dataGridTools,
            IgnitionCollectionComparer ignitionCollectionComparer, SongDetailPanelViewModel detailPanelViewModel,
            IMessenger messenger, TagService tagService, OBVERA.LocalTools.DataGridExport.DataGridExport dataGridExport,
            SongUserDataStore userData, ProfileService profileService, AudioSyncCheck audioSyncCheck)
        {
            _audioSyncCheck = audioSyncCheck;
            _logger = logger;
            _appSettings = appSettings;
            _dialogService = dialogService;
            _fileArchivingService = fileArchivingService;
            _progressService = progressService;
            _sharedData = sharedData;
            _fileScanner = fileScanner;
            _fileTools = fileTools;
            _audio = audio;
            _audioPlayerViewModel = audioPlayerViewModel;
            _dataGridTools = dataGridTools;
            _serviceProvider = serviceProvider;
            _ignitionCollectionComparer = ignitionCollectionComparer;
            DetailPanel = detailPanelViewModel;
            _messenger = messenger;
            _tagService = tagService;
            _dataGridExport = dataGridExport;
            // Rescan requests go through this debouncer. Its action calls
            // PopulateSongManager(true), unlike the PopulateSongManager(false) calls made when the
            // library is opened.
            _rescanRequests = new Debouncer(RescanRequestDebounce, () => PopulateSongManager(true), null);
            _userData = userData;
            _profileService = profileService;
            // RegisterAll subscribes this instance for each IRecipient<T> it implements:
            // SongsChanged, SongsRescanRequested, SelectSongsRequested and SongUserDataChanged.
            messenger.RegisterAll(this);
            SearchText = "";

            var stopwatch = Stopwatch.StartNew();
            // replaceMs is the ReplaceAll time alone; viewMs is the time since then, spent
            // building the view. Both go to the Debug log below.
            SongCollection.ReplaceAll(sharedData.MasterCollection);
            long replaceMs = stopwatch.ElapsedMilliseconds;
            SongCollectionView = new DataGridCollectionView(SongCollection);
            // Any change the view reports, such as a filter or a collection update, recomputes the
            // status line.
            SongCollectionView.CollectionChanged += (_, _) => UpdateStatusText();
            long viewMs = stopwatch.ElapsedMilliseconds - replaceMs;

            // Restored state is loaded before the first status text and chip counts are computed,
            // so both start from the saved filters.
            LoadUiState();
            SongsMasterVisible = SongCollection.Count > 0;
            UpdateStatusText();
            UpdateChipCounts();
            _logger.Log(LogLevel.Debug, $"SongManager ctor: {SongCollection.Count} songs, ReplaceAll {replaceMs} ms, " +
                                        $"collection view {viewMs} ms, total {stopwatch.ElapsedMilliseconds} ms");

            // Runs without being awaited: the constructor continues once the method reaches its
            // first incomplete await, so StartUserDataLoad can start before the library is loaded.
            _ = OpenLibraryAsync();

            StartUserDataLoad();
        }

        /// <summary>
        /// Shows the library saved by the last scan, then decides whether the first-run panel or
        /// a scan is needed.
        /// </summary>
        private async Task OpenLibraryAsync()
        {
            // Reads the save file only when the shared master collection supplied no songs.
            if (SongCollection.Count == 0)
            {
                await LoadFromSaveFileAsync();
            }

            // The first-run panel takes precedence over any scan. Given a known folder, an empty
            // library gets a full scan, and a cached library is re-read only when its format is
            // older; otherwise the cached songs are kept as shown.
            if (RocksmithFolderNeeded(_appSettings.RsInstalledDir, SongCollection.Count))
            {
                ShowFirstRunPanel();
            }
            else if (SongCollection.Count == 0)
            {
                PopulateSongManager(false);
            }
            else if (CacheFromOlderVersion)
            {
                _logger.Log(LogLevel.Information, "Song data format changed in this update; re-reading the library.");
                PopulateSongManager(false);
            }
        }

        /// <summary>
        /// Rebuilds the status line, selection label, search match count and
        /// search placeholder from the displayed songs.
        /// </summary>
        internal void UpdateStatusText()
        {
            // While the flag is set, status, selection and watermark updates are skipped entirely.
            if (_suppressStatusText)
            {
                return;
            }

            var displayed = DisplayedSongs;
            int shown = displayed.Count;
            // Advanced and column filters are counted together. For example, 2 advanced plus 1
            // column filter gives " (3 filters active)", and a single filter gives " (1 filter
            // active)".
            int filterCount = CountActiveAdvancedFilters() + ColumnFilterCount;
            string filterSuffix = filterCount <= 0
                ? ""
                : $" ({filterCount} filter{(filterCount > 1 ? "s" : "")} active)";

            // A hash set gives constant-time membership tests in the shared-collection scan and
            // the highlight count below.
            var visible = displayed.ToHashSet();
            // One ReadCollection call yields both the library size and the number of ticked songs
            // the current filters hide, which feeds the hidden suffix and HiddenCheckedCount.
            var (total, hiddenChecked) = _sharedData.ReadCollection<(int, int)>(c =>
                (c.Count, c.Count(s => s.Selected && !visible.Contains(s))));
            string hiddenSuffix = HiddenCheckedSuffix(hiddenChecked);
            HiddenCheckedCount = hiddenChecked;

            // An empty shared collection, for example during loading, falls back to the larger of
            // _totalSongCount and the shown count, so the total never reads lower than the rows on
            // screen.
            if (total == 0)
            {
                total = Math.Max(_totalSongCount, shown);
            }

            int ticked = displayed.Count(s => s.Selected);
            // Highlighted rows count only when nothing visible is ticked, and only those still in
            // view. For example, 0 ticked and 2 visible highlights report "2 highlighted".
            int highlighted = ticked > 0 ? 0 : ClickSelectedItems.OfType<Song>().Count(visible.Contains);

            // For example, total 1200, shown 300, 0 ticked and 2 highlighted gives "1,200 songs ·
            // 300 shown · 2 highlighted", followed by any filter and hidden suffixes; N0 uses the
            // current culture's digit grouping.
            StatusText = FormatStatus(total, shown, ticked, highlighted) + filterSuffix + hiddenSuffix;
            SelectionLabel = FormatSelectionLabel(ticked, highlighted);
            UpdateSelectionBar(ticked, highlighted);
            SetEmptyState(shown, total);
            // "1 match" is singular; any other count, including 0, is pluralised.
            SearchMatchText = !string.IsNullOrEmpty(SearchText) && SearchText == _appliedSearch
                ? (shown == 1 ? "1 match" : $"{shown:N0} matches")
                : string.Empty;
            SearchWatermark = total > 0 ? $"Search {total:N0} songs, artists, albums" : "Search songs, artists, albums";
        }

        internal static string FormatStatus(int total, int shown, int selected)
        {
            // The shown count is added only when it differs from the total, and the selected count
            // only when positive. For example, (1, 1, 0) gives just "1 song".
            string status = total == 1 ? "1 song" : $"{total:N0} songs";
            if (shown != total)
            {
                status += $" · {shown:N0} shown";
            }

            if (selected > 0)
            {
                status += $" · {selected:N0} selected";
            }

            return status;
        }

        internal static string SummarizeToggle(int enabled, int disabled, int skipped, int failed)
        {
            var parts = new List<string>();
            if (enabled > 0)
            {
                parts.Add($"{enabled:N0} enabled");
            }

            if (disabled > 0)
            {
                parts.Add($"{disabled:N0} disabled");
            }

            if (skipped > 0)
            {
                parts.Add($"{skipped:N0} skipped");
            }

            // The failed count is always appended, even at zero, so the summary is never empty.
            // For example, (3, 0, 1, 0) gives "3 enabled, 1 skipped, 0 failed".
            parts.Add($"{failed:N0} failed");
            return string.Join(", ", parts);
        }

        internal static string FormatStatus(int total, int shown, int ticked, int highlighted)
        {
            // Passing 0 keeps the base from adding a "selected" part; ticked then takes precedence
            // over highlighted, so at most one of them appears.
            string status = FormatStatus(total, shown, 0);
            if (ticked > 0)
            {
                status += $" · {ticked:N0} ticked";
            }
            else if (highlighted > 0)
            {
                status += $" · {highlighted:N0} highlighted";
            }

            return status;
        }

        private void ToggleUiControls(bool enable)
        {
            // Scanning visibility is the inverse of enable, so the scanning overlay shows exactly
            // while the controls are off.
            Action apply = () =>
            {
                SearchControlsEnabled = enable;
                RefreshFilterControlsEnabled = enable;
                MenuStripEnabled = enable;
                IsScanningVisible = !enable;
            };

            // On the UI thread the flags change immediately. From any other thread Post only
            // queues the change, so the caller returns before the flags are updated.
            if (Dispatcher.UIThread.CheckAccess())
            {
                apply();
                return;
            }

            Dispatcher.UIThread.Post(apply);
        }


        /// <summary>Column menu entry.</summary>
        [RelayCommand]
        public void ToggleColumnVisibility(string columnName)
        {
            _dataGridTools.ToggleColumnVisibility(columnName);
        }

        /// <summary>Raised to let the grid view reset its columns.</summary>
        public event Action? ResetLayoutRequested;

        /// <summary>Raised to let the grid view apply a named column preset.</summary>
        public event Action<string>? PresetLayoutRequested;

        /// <summary>Preset chips and the Columns flyout's Reset.</summary>
        [RelayCommand]
        public void ApplyColumnPreset(string name)
        {
            // Null or empty names are ignored. "Default" goes to ResetColumnsToDefault, which
            // saves on its own.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            if (name == "Default")
            {
                ResetColumnsToDefault();
                return;
            }

            // Without a subscriber only the save happens; the settings are stored under GridKey
            // either way.
            PresetLayoutRequested?.Invoke(name);
            _appSettings.SaveSettingsToFile(GridKey, false);
        }

        /// <summary>
        /// Reset Columns: lets the grid view reset its layout when it listens,
        /// otherwise resets the stored column defaults, then saves.
        /// </summary>
        [RelayCommand]
        public void ResetColumnsToDefault()
        {
            // A listening grid view resets its own layout; without one, the stored column defaults
            // for GridKey are reset instead. Both paths then save.
            if (ResetLayoutRequested != null)
            {
                ResetLayoutRequested();
            }
            else
            {
                _dataGridTools.ResetColumnsToDefaults(GridKey);
            }

            _appSettings.SaveSettingsToFile(GridKey, false);
        }

        #region Export data

        /// <summary>
        /// Export to file / clipboard.
        /// </summary>
        [RelayCommand]
        public async Task ExportGridData(string type)
        {
            try
            {
                // Any failure is logged and shown in a dialog instead of escaping the command.
                await _dataGridExport.ExportAsync(type, this);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Export failed: " + ex.Message);
                await _dialogService.ShowSimpleDialogAsync("The export failed:\n\n" + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Tells the settings store which grid the next save belongs to.
        /// </summary>
        public void ChangeCurrentDataGridName()
        {
            // Must be set before a save that should land under this grid's key.
            _appSettings.CurrentDataGrid = GridKey;
        }

        public IList<IExportableData> SelectedItems
        {
            get
            {
                // Only ticked songs that are currently displayed count; ticked songs hidden by
                // filters are left out. With none, a copy of the clicked rows is returned.
                var selected = DisplayedSongs.Where(s => s.Selected).Cast<IExportableData>().ToList();
                return selected.Count > 0 ? selected : ClickSelectedItems.ToList();
            }
        }

        private Song? FocusedSong =>
            ClickSelectedItems?.OfType<Song>().FirstOrDefault() ?? SelectedItems?.OfType<Song>().FirstOrDefault();

        /// <summary>
        /// Covers only the rows the current filters display, not the whole library.
        /// </summary>
        public IList<IExportableData> AllItems => DisplayedSongs.Cast<IExportableData>().ToList();

        /// <summary>
        /// Reads the single flat file into the current view's properties.
        /// </summary>
        private void LoadSavedSettings()
        {
            // The flag is held only around the SearchText assignment and cleared before
            // LoadFilterState runs.
            _suppressFilterRefresh = true;
            SearchText = _appSettings.SearchString;
            _suppressFilterRefresh = false;
            LoadFilterState();
        }

        /// <summary>
        /// Save the shared selections / search, but only if something actually changed.
        /// </summary>
        private void SaveSettingsIfAnyChangesWereMade()
        {
            // Nothing is written unless _needsReload is set.
            if (_needsReload)
            {
                _appSettings.SaveSettingsToFile(GridKey, false);
            }
        }

        /// <summary>
        /// Handles extracting and playing audio for the currently selected song.
        /// </summary>
        [RelayCommand]
        public async Task PlayPauseSelectedSong()
        {
            try
            {
                var song = FocusedSong;
                if (song is null)
                    return;


                // Songs whose file name ends in songs.psarc or songs.disabled.psarc, contains
                // rs1compatibility, or is a song pack path are refused with a notice rather than
                // extracted.
                if (song.FileName.EndsWith("songs.psarc", StringComparison.OrdinalIgnoreCase) ||
                    song.FileName.EndsWith("songs.disabled.psarc", StringComparison.OrdinalIgnoreCase) ||
                    song.FileName.Contains("rs1compatibility", StringComparison.OrdinalIgnoreCase) ||
                    Constants.IsSongPackPath(song.FileName))
                {
                    _logger.LogWarning("Audio from SongPacks is not available for playback ...");
                    ShowNotice("Song packs and RS1 compatibility packs can't be played.");
                    return;
                }

                // Pressing again on the song already playing pauses it, provided its extracted
                // audio file still exists; otherwise playback starts over below.
                if (_audioPlayerViewModel.IsPlaying &&
                    _audioPlayerViewModel.FilePath == song.AudioFile &&
                    !string.IsNullOrEmpty(song.AudioFile) &&
                    File.Exists(song.AudioFile))
                {
                    _audioPlayerViewModel.PauseCommand.Execute(null);
                    return;
                }

                _logger.Log(LogLevel.Information, $"Extracting audio for: {song.ArtistName} - {song.Title}");

                // SetCurrentSong is expected to fill song.AudioFile; the check after it treats a
                // missing or absent file as a failed extraction and stops quietly.
                await _audio.SetCurrentSong(song);

                if (string.IsNullOrEmpty(song.AudioFile) || !File.Exists(song.AudioFile))
                {
                    _logger.LogWarning($"Audio extraction failed for: {song.Title}");
                    return;
                }

                _audioPlayerViewModel.SongTitle = $"{song.ArtistName} - {song.Title}";
                _audioPlayerViewModel.FilePath = song.AudioFile;

                // Duration is set only when the song carries a known length, so an unknown length
                // leaves the player's previous value.
                if (song.AudioFileLength.HasValue)
                {
                    _audioPlayerViewModel.Duration = song.AudioFileLength.Value.TotalSeconds;
                }

                _audioPlayerViewModel.PlayCommand.Execute(null);
                IsAudioPlayerVisible = true;
            }
            catch (Exception ex)
            {
                // Playback errors are only logged; no dialog is shown.
                _logger.Log(LogLevel.Error, "Playback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Hides the audio player panel.
        /// </summary>
        [RelayCommand]
        public void HideAudioPlayer()
        {
            IsAudioPlayerVisible = false;
        }



        #region SongInformation

        /// <summary>
        /// Show the "Edit song information" dialog for the currently selected song.
        /// </summary>
        [RelayCommand]
        public async Task EditSongInformation()
        {
            var song = FocusedSong;
            if (song is null) return;

            // A dialog view model is resolved on every open; saving goes through
            // ApplyEditSongInformation, while cancelling only closes the dialog.
            var vm = _serviceProvider.GetRequiredService<EditSongDialogViewModel>();
            vm.LoadSong(song);

            vm.OnSave = async (vm) => await ApplyEditSongInformation(vm);
            vm.OnCancel = () => IsDialogOpen = false;

            DialogContent = vm;
            IsDialogOpen = true;
        }

        /// <summary>
        /// Applies the edited information back onto the song. Writes the
        /// manifest fields into the file first when it exists and is not
        /// official DLC; the in-memory view follows.
        /// </summary>
        private async Task ApplyEditSongInformation(EditSongDialogViewModel vm)
        {
            var song = vm.OriginalSong;
            bool fileEdited = false;

            // The file is rewritten only when it exists and is not official DLC. Otherwise only
            // the in-memory song changes.
            if (File.Exists(song.FilePath) && !song.IsOfficialDlc)
            {
                // The backup runs first. If it fails, the exception is thrown before the file or
                // the song is touched, and the dialog stays open.
                if (!await Task.Run(() => _fileArchivingService.CreateBackupOfType(song.FilePath, Constants.RemasteredOrgFolder, ".org")))
                    throw new InvalidOperationException("Couldn't back up the file, so nothing was changed.");

                // A year that does not parse is passed to the manifest as 0.
                int.TryParse(vm.Year, out int yearVal);
                await Task.Run(() => SongMetadataEditor.UpdateManifestMetadata(
                    song.FilePath, vm.ArtistName, vm.TitleName, vm.AlbumName, yearVal, vm.Version));
                fileEdited = true;
            }

            song.ArtistName = EditedOrCurrent(song.ArtistName, vm.ArtistName);
            song.Title = EditedOrCurrent(song.Title, vm.TitleName);
            song.AlbumName = EditedOrCurrent(song.AlbumName, vm.AlbumName);

            // In memory, year and version change only when they parse, so invalid text keeps the
            // current values.
            if (int.TryParse(vm.Year, out int year)) song.Year = year;
            if (float.TryParse(vm.Version, out float version)) song.Version = version;
            // The toolkit stamp is set only when the file was actually rewritten.
            if (fileEdited) song.ToolkitVersion = "DLC Builder v3.5.0 (OBVERA2)";
            // The edit rewrote the manifest fields the key is derived from.
            song.InvalidateIdentityCache();

            // A key change is applied only together with a file rewrite. If it fails, the manifest
            // and the in-memory fields have already been updated when the exception is thrown.
            if (fileEdited && vm.DlcKeyChanged)
            {
                string newKey = vm.DlcKey.Trim();
                var rebuilder = _serviceProvider.GetRequiredService<BuildBasedRepair>();
                var result = await Task.Run(() => rebuilder.ChangeDlcKeyAsync(song.FilePath, song, newKey));
                if (!result.Success)
                    throw new InvalidOperationException("DLC key not changed: " + result.Error);

                // Reloads the song from the rebuilt file so the grid reflects the new key.
                await RefreshSongsAsync([song.FilePath]);
            }

            // Reached only when every step succeeded; an exception leaves the dialog open.
            IsDialogOpen = false;
            SongCollectionView?.Refresh();
            // The new values can move the row; the edited song stays the highlighted one.
            if (SongCollection.FirstOrDefault(s => s.FilePath == song.FilePath) is { } edited)
                SongCollectionView?.MoveCurrentTo(edited);
        }

        #endregion SongInformation

        #region Arrangements

        /// <summary>
        /// Show the "Edit arrangements" dialog for the currently selected song.
        /// </summary>
        [RelayCommand]
        public async Task EditArrangements()
        {
            var song = FocusedSong;
            if (song is null) return;

            // Works like the song information dialog: saving goes to ApplyArrangementEdits and
            // cancelling just closes the dialog.
            var vm = _serviceProvider.GetRequiredService<ArrangementEditorDialogViewModel>();
            vm.LoadSong(song);

            vm.OnSave = async (vm) => await ApplyArrangementEdits(vm);
            vm.OnCancel = () => IsDialogOpen = false;

            DialogContent = vm;
            IsDialogOpen = true;
        }

        /// <summary>
        /// Applies edited per-arrangement data back onto the song. Writes the
        /// arrangement properties and any changed tunings into the file first
        /// when it exists and is not official DLC.
        /// </summary>
        private async Task ApplyArrangementEdits(ArrangementEditorDialogViewModel vm)
        {
            var song = vm.OriginalSong;
            if (File.Exists(song.FilePath) && !song.IsOfficialDlc)
            {
                // Edit data is built for every arrangement in the dialog, not only the changed
                // ones.
                var editData = vm.Arrangements.Select(a =>
                    new ArrangementEditData(a.PersistentId, a.ToneBase, a.Tones, a.ScrollSpeed)).ToList();

                await Task.Run(() => ArrangementEditor.UpdateArrangementProperties(song.FilePath, editData!));

                var tuningEdits = new List<TuningIssue>();
                foreach (var edit in vm.Arrangements)
                {
                    // Only arrangements whose tuning was changed become ManualEdit tuning issues;
                    // the others are skipped.
                    var (changed, suggested, centOffset, _) = edit.ReadTuning();
                    if (!changed) continue;

                    tuningEdits.Add(new TuningIssue
                    {
                        Song = song,
                        ArrangementName = edit.ArrangementName, PersistentId = edit.PersistentId,
                        IssueType = TuningIssueType.ManualEdit, CurrentTuning = edit.OriginalTuning,
                        SuggestedTuning = suggested, SuggestedCentOffset = centOffset,
                    });
                }

                if (tuningEdits.Count > 0)
                {
                    var tuningFixService = _serviceProvider.GetRequiredService<TuningFixService>();
                    // All tuning fixes run first; the first failed result then aborts with its
                    // message before any refresh and with the dialog still open.
                    var failed = (await Task.Run(() => tuningFixService.FixTuningIssuesAsync(tuningEdits)))
                        .FirstOrDefault(r => r.Failed);
                    if (failed is not null)
                        throw new InvalidOperationException("Tuning not saved: " + failed.Message);

                    await RefreshSongsAsync([song.FilePath]);
                }
            }

            // Also runs when the file was not written. Arrangements are matched by PersistentId,
            // ones with no match are skipped, and scroll speed changes only when it parses.
            foreach (var editArr in vm.Arrangements)
            {
                var arrangement = song.Arrangements.FirstOrDefault(a => a.PersistentId == editArr.PersistentId);
                if (arrangement is null) continue;

                arrangement.ToneBase = editArr.ToneBase;
                arrangement.Tones = editArr.Tones;
                if (float.TryParse(editArr.ScrollSpeed, out float speed)) arrangement.ScrollSpeed = speed;
            }

            IsDialogOpen = false;
            SongCollectionView?.Refresh();
        }
        #endregion Arrangements

        #region ThemeDesigner

        /// <summary>Launches the theme designer dialog.</summary>
        [RelayCommand]
        public void OpenThemeDesigner()
        {
            // Existing themes are loaded before the dialog is shown; closing it only clears
            // IsDialogOpen.
            var vm = _serviceProvider.GetRequiredService<ThemeDesignerDialogViewModel>();
            vm.LoadExistingThemes();
            vm.OnClose = () => IsDialogOpen = false;

            DialogContent = vm;
            IsDialogOpen = true;
        }

        #endregion ThemeDesigner

        /// <summary>Opens the smart list dialog, which writes matching songs to a profile song list.</summary>
        [RelayCommand]
        public async Task OpenSmartList()
        {
            var vm = _serviceProvider.GetRequiredService<SmartListDialogViewModel>();
            vm.OnCancel = () => IsDialogOpen = false;
            DialogContent = vm;
            // The dialog opens before InitializeAsync is awaited, so it is visible while its data
            // loads.
            IsDialogOpen = true;
            await vm.InitializeAsync();
        }
    }
}
