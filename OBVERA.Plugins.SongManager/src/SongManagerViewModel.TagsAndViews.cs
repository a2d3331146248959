using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Reflection;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Entities;
using OBVERA.Core.Messages;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Tags;
using OBVERA.UserInterface;
using OBVERA.UserInterface.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DialogHostAvalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// ReSharper disable AsyncVoidLambda, AsyncVoidMethod, PossibleNullReferenceException
// ReSharper disable StringLiteralTypo

namespace OBVERA.Plugins.SongManager
{
    internal partial class SongManagerViewModel
    {
        // -- Tags --

        /// <summary>Per-tag checkbox state for the “Tags” submenu's selection: checked when every
        /// selected song carries the tag, unchecked when none does, indeterminate when only some
        /// do.</summary>
        public IReadOnlyList<(Tag Tag, bool? State)> GetTagMenuState()
        {
            var songs = SelectedSongs();
            return _tagService.GetUserTagsWithCounts()
                .Select(u =>
                {
                    // Each tag walks every selected song's tags, so the cost grows as tags ×
                    // selected songs × tags per song.
                    int carrying = songs.Count(s => _tagService.GetUserTags(s).Any(t => t.Id == u.Tag.Id));
                    // Example: 3 selected songs with 3 carrying the tag gives true, 0 gives false,
                    // and 1 or 2 gives null (indeterminate). With no selection, carrying is 0, so
                    // every tag shows unchecked.
                    bool? state = carrying == 0 ? false : carrying == songs.Count ? true : (bool?)null;
                    return (u.Tag, state);
                })
                .ToList();
        }

        /// <summary>Tags or un-tags every selected song as a user tag, then saves and redraws.</summary>
        public async Task SetTagOnSelectedAsync(string tagId, bool add)
        {
            var songs = SelectedSongs();
            // An empty selection would change nothing, so it also skips the save and the full
            // repaint.
            if (songs.Count == 0) return;
            if (add)
                _tagService.AssignTag(songs, tagId);
            else
                _tagService.RemoveTag(songs, tagId);
            await AfterTagsEditedAsync();
        }

        [RelayCommand]
        private async Task NewTagForSelected()
        {
            // The selection is read before the dialog is awaited, so the tag goes to the songs
            // that were selected when the command started.
            var songs = SelectedSongs();
            var name = (await _dialogService.ShowTextInputDialog("New tag name", ""))?.Trim();
            if (string.IsNullOrEmpty(name))
                return;

            // Reuses an existing tag of that name (so it's never a duplicate), else creates one.
            var tag = _tagService.FindUserTagByName(name)
                      ?? _tagService.CreateUserTag(name, NewTagColors[_tagService.GetUserTagsWithCounts().Count % NewTagColors.Length]);
            // With nothing selected the tag is still created (or found) and saved, so it shows up
            // in the tag list ready for later use.
            if (songs.Count > 0)
                _tagService.AssignTag(songs, tag.Id);
            await AfterTagsEditedAsync();
        }

        [RelayCommand]
        private void OpenTagEditor() => ShowTagEditor(SelectedSongs());

        [RelayCommand]
        private void ManageTags() => ShowTagEditor(Array.Empty<Song>());

        /// <summary>The shared tag editor dialog. With songs selected it edits what they carry; with
        /// none it lists every user tag (drop checks, rename, recolour, delete, add). Either way it
        /// saves and redraws on save, and just closes on cancel.</summary>
        private void ShowTagEditor(IReadOnlyList<Song> songs)
        {
            // A fresh editor is resolved on each open, so whatever one editing session left in it
            // never reaches the next.
            var editor = _serviceProvider.GetRequiredService<TagEditorDialogViewModel>();
            editor.Load(songs);
            // The dialog is closed before the save, so the save and repaint run after it is
            // already gone.
            editor.OnSave   = async () => { IsDialogOpen = false; await AfterTagsEditedAsync(); };
            editor.OnCancel = ()       => { IsDialogOpen = false; };
            DialogContent = editor;
            IsDialogOpen = true;
        }

        private async Task AfterTagsEditedAsync()
        {
            // The save comes before the repaint, so a failed save throws before the grid shows
            // tags that aren't on disk.
            await _tagService.SaveAsync();
            // Repaint whatever is in the collection, so an edit can't leave a stale tag pill behind.
            foreach (var song in _sharedData.ReadCollection(list => list.ToList()))
                _tagService.ApplyTagsDisplayToSong(song);
            RefreshTagFilterOptions();
            // Bumping RowVersion makes the grid redraw rows whose song objects are unchanged but
            // whose tag display was just updated.
            RowVersion++;
        }

        // -- Ratings persistence / lifecycle --

        /// <summary>Called on app close (ILeavable): flush any pending rating/note writes to disk.</summary>
        public void FlushUserDataOnClose()
        {
            try
            {
                // Waits at most 3 seconds on a pool thread so a slow disk can't hold up app exit.
                // Running the flush off the caller's thread avoids a deadlock if the close path is
                // on the UI thread and the flush needs to resume there. A timeout or failure is
                // only logged, so closing always goes on.
                if (!Task.Run(FlushUserDataAsync).Wait(TimeSpan.FromSeconds(3)))
                    _logger.Log(LogLevel.Warning, "Saving ratings on close took over 3 seconds; recent rating changes may be lost.");
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, $"Couldn't save ratings on close: {ex.Message}");
            }
        }
        // -- Saved views --

        [ObservableProperty]
        public partial string CurrentViewName { get; set; } = AllSongsViewName;

        /// <summary>The tab strip: every saved view ("All songs" is built into the bar).</summary>
        public IReadOnlyList<string> SavedViewNames => _appSettings.SavedViews.Select(v => v.Name).ToList();

        /// <summary>The "All songs" tab: clear every filter, search and per-column filter, so the
        /// bar returns to what the library looked like before any view was applied.</summary>
        [RelayCommand]
        private void ApplyAllSongsView()
        {
            // A scan streams straight into the grid, which the reset below would rebuild under it.
            if (ScanOwnsCollection) return;

            // An empty filter state clears every toggle at once.
            LoadFilterIntoToggles(new SongManagerFilterState());
            ColumnFilters?.Clear();
            SearchText = string.Empty;
            // The persisted search is cleared as well, so the next start doesn't bring the old
            // query back.
            _appSettings.SearchString = string.Empty;

            CurrentViewName = AllSongsViewName;
            // Filtering runs once, after the view name and every filter have been reset, not once
            // per toggle.
            ApplyFiltersAndRefresh();
        }

        /// <summary>Clicking a saved tab makes it the active view.</summary>
        [RelayCommand]
        private void ApplySavedView(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            if (ScanOwnsCollection) return; // see ApplyAllSongsView
            var view = SavedViewHelper.Find(_appSettings.SavedViews, name);
            if (view is not null) ApplyView(view);
        }

        internal void ApplyView(SavedView view)
        {
            LoadFilterIntoToggles(SavedViewHelper.GetFilter(view));
            // A view saved without a search clears the box, so the previous view's query doesn't
            // carry over.
            SearchText = view.SearchText ?? string.Empty;
            _appSettings.SearchString = SearchText;

            CurrentViewName = view.Name;
            ApplyFiltersAndRefresh();

            // This view's quick-filter settings replace whatever was open, or come back open as a
            // blank slate. Without this, switching views left the previous view's typed filters in force.
            RestoreColumnFilters?.Invoke(ViewFilters.Get(view.Name));

            // A view that captured its grid or a sort gets that back; an empty view just filters what's
            // on screen.
            var layout = SavedViewHelper.GetColumns(view);
            // When the view has neither a layout nor a sort, the grid is left as it is and no
            // event is raised.
            if (layout is not null || view.SortColumn is not null)
                LayoutRequested?.Invoke(layout, view.SortColumn, view.SortAscending);
        }

        /// <summary>Saves the bar's current filters and search under the chosen name, always together
        /// with the grid's current column layout (visibility/widths), column order, and sort.</summary>
        [RelayCommand]
        private async Task SaveCurrentView()
        {
            // Seeded with the current view's name, so "Save" on an unchanged view offers to
            // replace it.
            string seed = CurrentViewName == AllSongsViewName ? string.Empty : CurrentViewName;
            var name = (await _dialogService.ShowTextInputDialog("Save view as", seed))?.Trim();
            if (string.IsNullOrEmpty(name))
                return;

            // The name check ignores case, so "all songs" is rejected too.
            if (string.Equals(name, AllSongsViewName, StringComparison.OrdinalIgnoreCase))
            {
                await _dialogService.ShowSimpleDialogAsync("\"All songs\" is built in. Pick another name.");
                return;
            }

            var existing = SavedViewHelper.Find(_appSettings.SavedViews, name);
            // Only a replace asks for confirmation; a new name is saved without asking.
            if (existing is not null &&
                !await _dialogService.ShowYesNoDialogAsync($"Replace the saved view \"{existing.Name}\"?"))
                return;

            SaveViewAs(name);
        }

        /// <returns>The saved view, or null when it couldn't be saved.</returns>
        internal SavedView SaveViewAs(string name)
        {
            // Sort column and direction are stored only as a pair. With no sort column the
            // direction is stored as null too, and ApplyView then leaves the sort alone.
            var view = SavedViewHelper.Save(_appSettings.SavedViews, name, BuildFilterState(), SearchText,
                CaptureColumnLayout?.Invoke(),
                string.IsNullOrEmpty(_appSettings.SortColumn) ? null : _appSettings.SortColumn,
                string.IsNullOrEmpty(_appSettings.SortColumn) ? null : _appSettings.SortAscending);
            // The filter text, current name and settings file change only after the helper has
            // accepted the save.
            if (view is null) return null;

            // What the filter strip was showing goes in under the view's name.
            ViewFilters.Set(view.Name, CaptureColumnFilters?.Invoke());

            // The name stored on the returned view is used, which can differ from the typed name,
            // for example in casing when an existing view is replaced.
            CurrentViewName = view.Name;
            OnPropertyChanged(nameof(SavedViewNames));
            _appSettings.SaveSettingsToFile();
            return view;
        }

        [RelayCommand]
        private async Task RenameView(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;

            var newName = (await _dialogService.ShowTextInputDialog($"Rename \"{name}\" to", name))?.Trim();
            // An unchanged name does nothing, though a change of casing alone still goes ahead as
            // a rename.
            if (string.IsNullOrEmpty(newName) || newName == name) return;

            // Renaming onto "All songs" would orphan the tab: SavedViewNames lists every saved
            // view, but the tab strip never renders it, so the view could no longer be reached.
            if (string.Equals(newName, AllSongsViewName, StringComparison.OrdinalIgnoreCase)
                || !SavedViewHelper.Rename(_appSettings.SavedViews, name, newName))
            {
                await _dialogService.ShowSimpleDialogAsync($"Couldn't rename the view: \"{newName}\" is already taken.");
                return;
            }

            // Filter texts are keyed by view name, so they move with the rename or they would be
            // lost.
            ViewFilters.Rename(name, newName);

            // Names compare ignoring case, to match how saved views are looked up.
            if (string.Equals(CurrentViewName, name, StringComparison.OrdinalIgnoreCase))
                CurrentViewName = newName;

            OnPropertyChanged(nameof(SavedViewNames));
            _appSettings.SaveSettingsToFile();
        }

        [RelayCommand]
        private async Task DeleteView(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!await _dialogService.ShowYesNoDialogAsync($"Delete the saved view \"{name}\"?")) return;
            // If the helper finds nothing to delete, the filter text and settings are left
            // untouched.
            if (!SavedViewHelper.Delete(_appSettings.SavedViews, name)) return;

            ViewFilters.Delete(name);

            // Deleting the active view only relabels the bar as "All songs". The filters it
            // applied stay in force.
            if (string.Equals(CurrentViewName, name, StringComparison.OrdinalIgnoreCase))
                CurrentViewName = AllSongsViewName;

            OnPropertyChanged(nameof(SavedViewNames));
            _appSettings.SaveSettingsToFile();
        }

        // -- Filter options --

        [ObservableProperty] public partial bool FilterTuningStandard { get; set; }
        [ObservableProperty] public partial bool FilterTuningDrop { get; set; }
        [ObservableProperty] public partial bool FilterTuningAlternate { get; set; }
        [ObservableProperty] public partial bool FilterTuningCustom { get; set; }
        [ObservableProperty] public partial int MinRatingFilter { get; set; }
        /// <summary>Null means no folder filter; an empty string is the dlc root itself.</summary>
        [ObservableProperty] public partial string? FolderFilter { get; set; }
        [ObservableProperty] public partial int IssueCount { get; set; }
        [ObservableProperty] public partial int UpdateCount { get; set; }
        [ObservableProperty] public partial bool OnlyMyCdlc { get; set; }
        [ObservableProperty] public partial bool AdvancedSearch { get; set; }
        [ObservableProperty] public partial bool ShowOutdatedOnly { get; set; }
        [ObservableProperty] public partial bool FilterHasLeadOnly { get; set; }
        [ObservableProperty] public partial bool FilterHasRhythmOnly { get; set; }
        [ObservableProperty] public partial bool FilterHasBassOnly { get; set; }
        [ObservableProperty] public partial bool FilterHasVocalsOnly { get; set; }
        [ObservableProperty] public partial bool FilterSongsWithIssuesOnly { get; set; }
        [ObservableProperty] public partial bool FilterSongPacksOnly { get; set; }
        [ObservableProperty] public partial bool FilterDisabledOnly { get; set; }
        [ObservableProperty] public partial bool FilterHideDisabled { get; set; }
        [ObservableProperty] public partial bool FilterHideSongPacks { get; set; }
        [ObservableProperty] public partial bool FilterHideSongsWithoutDD { get; set; }

        partial void OnFilterTuningStandardChanged(bool value) => ApplyFiltersAndRefresh();
        partial void OnFilterTuningDropChanged(bool value)     => ApplyFiltersAndRefresh();
        partial void OnFilterTuningAlternateChanged(bool value) => ApplyFiltersAndRefresh();
        partial void OnFilterTuningCustomChanged(bool value)   => ApplyFiltersAndRefresh();
        partial void OnPlayableFromChanged(TuningOption value) => ApplyFiltersAndRefresh();
        partial void OnMinRatingFilterChanged(int value) => ApplyFiltersAndRefresh();

        partial void OnFolderFilterChanged(string? value)
        {
            SyncFolderFilterChecks();
            ApplyFiltersAndRefresh();
        }
        // Keeps the toolbar badge in sync when issues are gathered/cleared.
        partial void OnIssueCountChanged(int value) => OnPropertyChanged(nameof(HasIssueCount));

        partial void OnUpdateCountChanged(int value)
        {
            // The banner returns when the list GROWS, but a tally that falls (an import
            // retires some) keeps its dismissal. Persisting the smaller tally is what
            // lets growth back above it mean something new.
            if (value > 0 && value < DismissedUpdateCount)
                DismissedUpdateCount = value;
            OnPropertyChanged(nameof(HasUpdateCount));
            OnPropertyChanged(nameof(IsUpdateBannerVisible));
            OnPropertyChanged(nameof(UpdateBannerCountText));
            OnPropertyChanged(nameof(UpdateBannerTail));
        }

        partial void OnOnlyMyCdlcChanged(bool value) => ApplyFiltersAndRefresh();

        // Re-runs an active single-box search whenever Advanced search is toggled, so any
        // typed query reinterprets against the other mode (slash pair ⇄ global).
        partial void OnAdvancedSearchChanged(bool value)
        {
            // The flag keeps this from firing while toggles are being loaded from saved state.
            if (!_suppressFilterRefresh && !string.IsNullOrEmpty(SearchText))
                SearchCdlc(SearchText, false);
        }

        partial void OnShowOutdatedOnlyChanged(bool value) => ApplyFiltersAndRefresh();

        // Special-content filters: one box per role.
        partial void OnFilterHasLeadOnlyChanged(bool value)    => ApplyFiltersAndRefresh();
        partial void OnFilterHasRhythmOnlyChanged(bool value)  => ApplyFiltersAndRefresh();
        partial void OnFilterHasBassOnlyChanged(bool value)    => ApplyFiltersAndRefresh();
        partial void OnFilterHasVocalsOnlyChanged(bool value)  => ApplyFiltersAndRefresh();
        partial void OnFilterSongsWithIssuesOnlyChanged(bool value) =>
            ApplyFiltersAndRefresh();
        partial void OnFilterSongPacksOnlyChanged(bool value)  => ApplyFiltersAndRefresh();
        partial void OnFilterDisabledOnlyChanged(bool value)   => ApplyFiltersAndRefresh();

        partial void OnFilterHideDisabledChanged(bool value) => ApplyFiltersAndRefresh();
        partial void OnFilterHideSongPacksChanged(bool value) => ApplyFiltersAndRefresh();
        partial void OnFilterHideSongsWithoutDDChanged(bool value) => ApplyFiltersAndRefresh();

        // -- Details panel wiring --

        partial void OnDetailPanelChanged(SongDetailPanelViewModel value)
        {
            if (value is null) return;
            // Callbacks are attached on every new panel, since a panel set earlier doesn't pass
            // its handlers on.
            value.RepairRequested   = RepairDetailSongAsync;
            value.EditInfoRequested = _ => EditSongInformation();
            value.ViewLyricsRequested = _ => ViewLyrics();
            value.MoreActions       = BuildDetailPanelActions(value.SelectedSong);
        }

        partial void OnIsDetailPanelVisibleChanged(bool value)
        {
            // Skipped while UI state is being loaded, so restoring the saved value doesn't write
            // it straight back.
            if (_loadingUiState || _appSettings is null) return;
            _appSettings.UiState[DetailPanelVisibleKey] = value.ToString();
            // A failed settings write only logs, so toggling the panel never throws.
            try
            {
                _appSettings.SaveSettingsToFile();
            }
            catch (Exception ex)
            {
                _logger?.Log(LogLevel.Warning, $"Couldn't save the details panel state: {ex.Message}");
            }
        }
        // Source of truth for the grid's current column layout. The viewmodel asks the view
        // through this instead of holding a reference.
        public Func<IReadOnlyList<DataGridColumnConfig>> CaptureColumnLayout { get; set; }

        // Invoked with a ready column layout (or null) and sort to apply to the grid. View switching
        // restores the grid from the active view.
        public event Action<IReadOnlyList<DataGridColumnConfig>, string, bool?> LayoutRequested;

        // The quick-filter strip's current settings as written text (empty = blank slate),
        // asked from the view because the strip's row count and widths live there. Captured
        // under the outgoing view before a switch and, when a view is saved, under its name.
        public Func<string> CaptureColumnFilters { get; set; }
        public Action<string> RestoreColumnFilters { get; set; }
    }
}
