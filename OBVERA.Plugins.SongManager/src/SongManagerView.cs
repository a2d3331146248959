/*
 * Code-behind for a song-list grid. The two-argument constructor builds missing cell templates,
 * applies app-wide row and cell themes, restores the saved detail-panel width and grid state,
 * saves sort choices to settings, and rebuilds three menus each time they open. Pointer, key and
 * text-input handlers turn grid input into view-model calls. `_checkAnchor` and `_shiftPress` are
 * shared between the checkbox handlers to support shift-click range checking. `_typeAhead` and
 * `_typeAheadAt` hold the prefix used to jump to a title as the user types.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using OBVERA.UserInterface;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Collections;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace OBVERA.Plugins.SongManager
{
    public partial class SongManagerView : UserControl, IClosableView
    {
        private const string GridKey = "dgSongsMaster";
        private readonly AppSettings _appSettings;
        /// <summary>
        /// The last song whose check state was toggled. A later shift-toggle checks or unchecks
        /// everything between it and the new song.
        /// </summary>
        private Song? _checkAnchor;
        /// <summary>
        /// Holds the Shift state from the latest grid pointer press, because a CheckBox Click event
        /// carries no modifiers. OnSelectCheckBoxClick reads and resets it, and OnGridEnterKey
        /// clears it.
        /// </summary>
        private bool _shiftPress;
        /// <summary>
        /// Time of the last type-ahead keystroke. Keystrokes less than one second apart extend
        /// `_typeAhead` instead of starting a new prefix.
        /// </summary>
        private DateTime _typeAheadAt;
        private string _typeAhead = "";
        private SongManagerViewModel? _boundVm;

        internal string GridStatePath { get; set; } = SongGridState.DefaultStatePath;
        /// <summary>
        /// Width given to the detail column when the panel is shown. It stays at 320 unless a saved
        /// value between 200 and 800 is found.
        /// </summary>
        private GridLength _detailPanelWidth = new GridLength(320);

        public SongManagerView() => InitializeComponent();

        private void OnSelectionCleared()
        {
            DataGrid grid = SongListMaster;
            grid.SelectedItems.Clear();
            grid.SelectedItem = null;
        }

        /// <summary>
        /// Opens the repairs flyout at the clicked control, not at RepairsButton itself.
        /// </summary>
        private void OnSelectionBarRepairClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control anchor) return;
            FlyoutBase? flyout = RepairsButton.Flyout;
            flyout?.ShowAt(anchor);
        }

        /// <summary>
        /// Refreshes the backup counts each time the submenu opens, so the numbers shown are
        /// current.
        /// </summary>
        private void OnBackupSubmenuOpened(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem) return;
            if (DataContext is not SongManagerViewModel vm) return;
            vm.RefreshBackupCountsCommand.Execute(null);
        }

        public SongManagerView(AppSettings appSettings, DataGridTools dataGridTools)
        {
            _appSettings = appSettings;
            InitializeComponent();
            // Only template columns with no cell template from markup get a code-built one. A
            // header with no builder, or a non-string header, leaves the column unchanged.
            foreach (var column in SongListMaster.Columns.OfType<DataGridTemplateColumn>())
                if (column.CellTemplate is null && CellBuilder(column.Header as string) is { } build)
                    column.CellTemplate = new FuncDataTemplate<Song>((_, _) => build());

            // Restore persisted detail-panel width
            if (_appSettings.UiState.TryGetValue(SongManagerViewModel.DetailPanelWidthKey, out var widthStr) &&
                double.TryParse(widthStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double savedWidth) &&
                savedWidth >= 200 && savedWidth <= 800)
            {
                // A saved value that fails to parse or falls outside 200–800 (for example "150")
                // is ignored, so the width stays at 320.
                _detailPanelWidth = new GridLength(savedWidth);
            }
            SongGridSummaries.Attach(SongListMaster);
            // Passed as a lambda so each call reads the current setting, not the value at
            // construction time.
            SongColumns.DlcFolder = () => _appSettings.Rs2DlcFolder;
            SongColumns.AttachSorting(SongListMaster);
            SongGridFilters.Attach(SongListMaster);
            // Uses the application's DataGridRow theme if one is registered; otherwise the grid
            // keeps its default row theme.
            if (Application.Current is Application app &&
                app.TryFindResource(typeof(DataGridRow), out var rowResource) &&
                rowResource is ControlTheme dgRowTheme)
            {
                SongListMaster.RowTheme = dgRowTheme;
            }

            if (Application.Current is Application application &&
                application.TryFindResource(typeof(DataGridCell), out var cellResource) &&
                cellResource is ControlTheme dgCellTheme)
            {
                SongListMaster.CellTheme = dgCellTheme;
            }
            // Per-user state restore, once the grid has been laid out.
            bool stateRestored = false;
            SongListMaster.Loaded += (_, _) =>
            {
                // Loaded can fire again when the view is re-attached, so the flag limits the
                // restore to the first load. Background priority defers the restore until pending
                // layout work has run.
                if (stateRestored) return;
                stateRestored = true;
                Dispatcher.UIThread.Post(() => SongGridState.Restore(SongListMaster, GridStatePath), DispatcherPriority.Background);
            };

            // The three menus below are rebuilt on every Opening, so their items match the current
            // state rather than the state at construction.
            InitializeColumnLayout(dataGridTools);
            if (SongListMaster.ContextFlyout is MenuFlyout gridMenu)
                gridMenu.Opening += (_, _) => RebuildTagsMenu(gridMenu);
            if (ViewsButton.Flyout is MenuFlyout viewsMenu)
                viewsMenu.Opening += (_, _) => RebuildViewsMenu(viewsMenu);
            if (RepairsButton.Flyout is MenuFlyout repairsMenu)
                repairsMenu.Opening += (_, _) => RebuildRepairPresetsMenu(repairsMenu);
            // Tunnel routing lets these handlers see presses and keys before cells or editors can
            // mark them handled.
            SongListMaster.AddHandler(InputElement.PointerPressedEvent, OnGridPointerPressed, RoutingStrategies.Tunnel);
            SongListMaster.AddHandler(InputElement.KeyDownEvent, OnGridEnterKey, RoutingStrategies.Tunnel);
            // Bubble: fires only when no editor inside a cell has consumed the keystroke first.
            SongListMaster.AddHandler(InputElement.TextInputEvent, OnGridTypeAhead, RoutingStrategies.Bubble);

            // Posted to the dispatcher so SortDescriptions are read after the grid has applied the
            // new sort. With no view, the clicked header is saved and the direction is left
            // unchanged.
            SongListMaster.Sorting += (_, e) => Dispatcher.UIThread.Post(() =>
            {
                if (DataContext is not SongManagerViewModel vm || vm.SongCollectionView is not DataGridCollectionView view)
                {
                    _appSettings.SortColumn = e.Column.Header?.ToString() ?? "";
                    return;
                }
                // An empty sort list means sorting was cleared, so an empty column name is saved.
                if (view.SortDescriptions.Count == 0)
                {
                    _appSettings.SortColumn = "";
                    return;
                }
                DataGridSortDescription primary = view.SortDescriptions[0];
                // With several sort levels, the saved column is the primary one, found by
                // SortMemberPath and falling back to the clicked column. With a single level, the
                // clicked column is used.
                DataGridColumn sortedColumn = view.SortDescriptions.Count != 1
                    ? SongListMaster.Columns.FirstOrDefault(c => c.SortMemberPath == primary.PropertyPath) ?? e.Column : e.Column;
                _appSettings.SortColumn = sortedColumn.Header?.ToString() ?? "";
                _appSettings.SortAscending = primary.Direction == ListSortDirection.Ascending;
            });

            Unloaded += (_, _) => SaveColumnLayout();

            // Show/hide the detail-panel column alongside the panel.
            DetailPanelBorder.PropertyChanged += (_, e) =>
            {
                if (e.Property == IsVisibleProperty) UpdateDetailPanelColumn(e.GetNewValue<bool>());
            };

            Loaded += (_, _) =>
            {
                if (DataContext is not SongManagerViewModel vm) return;
                vm.InitializeHeaders(SongListMaster.Columns.Select(col => col.Header?.ToString() ?? "").ToList());
                // Column 2 of SongGridHost holds the detail panel. When shown, it gets a 200
                // minimum and the stored width. When hidden, both are zero so the grid takes the
                // space.
                var detailCol = SongGridHost.ColumnDefinitions[2];
                if (vm.IsDetailPanelVisible)
                {
                    detailCol.MinWidth = 200;
                    detailCol.Width = _detailPanelWidth;
                }
                else
                {
                    detailCol.MinWidth = 0;
                    detailCol.Width = new GridLength(0);
                }
            };
        }

        /// <summary>
        /// An async void event handler. The catch logs failures from loading the selected song
        /// instead of letting them escape to the dispatcher. The status text is updated before the
        /// await.
        /// </summary>
        private async void DataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not SongManagerViewModel vm) return;
            if (sender is not DataGrid grid) return;
            vm.ClickSelectedItems = grid.SelectedItems.Cast<IExportableData>().ToList();
            var song = grid.SelectedItems.OfType<Song>().FirstOrDefault();
            vm.UpdateStatusText();
            try
            {
                await vm.OnDataGridSelectionChanged(song);
            }
            catch (Exception ex)
            {
                vm.LogSelectionError(ex);
            }
        }

        private void OnSelectCellPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border { DataContext: Song song }) return;
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

            // Presses inside the CheckBox are skipped because the box toggles itself and
            // OnSelectCheckBoxClick handles it; without this check the song would be toggled
            // twice.
            if ((e.Source as Visual)?.FindAncestorOfType<CheckBox>(true) != null) return;

            song.Selected = !song.Selected;
            AfterCheckToggled(song, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        }

        private void OnSelectCheckBoxClick(object? sender, RoutedEventArgs e)
        {
            bool shift = _shiftPress;
            _shiftPress = false;

            // A click from a CheckBox not bound to a Song only refreshes the status text.
            if (sender is CheckBox { DataContext: Song song })
                AfterCheckToggled(song, shift);
            else
                (DataContext as SongManagerViewModel)?.UpdateStatusText();
        }

        private void AfterCheckToggled(Song song, bool shift)
        {
            if (DataContext is not SongManagerViewModel vm) return;

            // Example: with anchor A and B shift-toggled to checked, every song from A to B is set
            // to checked. The anchor then moves to B even after a range, so the next shift-click
            // extends from B.
            if (shift && _checkAnchor != null && _checkAnchor != song)
                vm.SetCheckedRange(_checkAnchor, song, song.Selected);
            else
                vm.UpdateStatusText();

            _checkAnchor = song;
        }

        private void OnStarPressed(object? sender, PointerPressedEventArgs e)
        {
            // Each star's Tag holds its value as text: a Tag of "4" rates the row's song 4. A
            // non-numeric Tag is ignored.
            if (sender is not Border { Tag: string tag } border ||
                border.DataContext is not SongRowInfo row) return;
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (!int.TryParse(tag, out int value)) return;
            if (DataContext is not SongManagerViewModel vm) return;
            vm.RateFromStar(row.Song, value);
            // Marked handled so handlers later on the route skip this press.
            e.Handled = true;
        }

        private void OnGridPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Recorded for every button before the right-button check, so a left-click on a
            // checkbox can see Shift.
            _shiftPress = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            DataGrid grid = SongListMaster;
            var pp = e.GetCurrentPoint(grid);
            if (!pp.Properties.IsRightButtonPressed) return;

            if ((e.Source as Visual) is not Visual v) return;
            DataGridRow? row = v.FindAncestorOfType<DataGridRow>();
            if (row?.DataContext is not Song song) return;

            // Right-clicking an unselected row selects only that row. Right-clicking inside an
            // existing multi-selection keeps it, so the context menu acts on every selected song.
            if (!grid.SelectedItems.Contains(song))
                grid.SelectedItem = song;
        }

        private void OnSearchKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is SongManagerViewModel vm)
            {
                vm.PerformSearchCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void OnGridTypeAhead(object? sender, TextInputEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
            if (DataContext is not SongManagerViewModel vm) return;
            if (vm.SongCollectionView is not DataGridCollectionView view) return;

            DateTime now = DateTime.UtcNow;
            // Example: "b" then "e" within a second gives the prefix "be". After a longer pause
            // the new character starts a fresh prefix, and a space after a pause is ignored.
            bool stale = (now - _typeAheadAt).TotalSeconds > 1;
            if (stale && string.IsNullOrWhiteSpace(e.Text)) return;

            _typeAhead = stale ? e.Text : _typeAhead + e.Text;
            _typeAheadAt = now;

            var items = view.Cast<Song>().ToList();
            if (items.Count == 0) return;
            // Max(0, …) turns an IndexOf of -1 (selection not in the view) into 0. A one-character
            // prefix starts one row past the selection, so repeated single letters step through
            // the matching titles.
            int start = Math.Max(0, SongListMaster.SelectedItem is Song current ? items.IndexOf(current) : 0);
            if (_typeAhead.Length == 1) start++; // starting a fresh search skips the selected song

            for (int i = 0; i < items.Count; i++)
            {
                // The modulo wraps the search around the list once. Example: with 5 items and
                // index 4 selected, a new letter starts at 5, which wraps to 0. If no title
                // matches, the selection is unchanged and the event is left unhandled.
                var candidate = items[(start + i) % items.Count];
                if (candidate.Title?.Value?.StartsWith(_typeAhead, StringComparison.CurrentCultureIgnoreCase) == true)
                {
                    SongListMaster.SelectedItem = candidate;
                    SongListMaster.ScrollIntoView(candidate, null);
                    e.Handled = true;
                    return;
                }
            }
        }

        private void OnGridEnterKey(object? sender, KeyEventArgs e)
        {
            _shiftPress = false;
            // Only a bare Enter opens the detail panel. It does nothing while a dialog is open or
            // when no song is selected.
            if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
            if (DataContext is not SongManagerViewModel vm || vm.IsDialogOpen) return;
            if (SongListMaster.SelectedItem == null) return;
            vm.IsDetailPanelVisible = true;
            e.Handled = true;
        }

        /// <summary>The code-built cell of a template column, by header.</summary>
        private Func<Control>? CellBuilder(string? header) => header switch
        {
            SongGridLayout.TitleColumn => () => new StackPanel
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children = { (Control)RowCellBuilders.BuildTitleRow(null!), (Control)RowCellBuilders.BuildSubtitleRow(null!) },
            },
            "Arrangements" => () => new ItemsControl
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(8, 0),
                [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(Song.Arrangements)),
                ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 }),
                ItemTemplate = new FuncDataTemplate<Arrangement>((_, _) => BuildArrangementBadge()),
            },
            "Tuning" => CreateTuningBadge,
            "Mastery" => CreateMasteryCell,
            "Last Played" => () => (Control)RowCellBuilders.BuildLastPlayedCell(null!),
            "Rating" => () => RowInfoCell(CreateRatingCell),
            "Status" => () => (Control)RowCellBuilders.BuildStatusCell(null!),
            "Tags" => CreateTagsCell,
            "Play count" => () => (Control)RowCellBuilders.BuildPlayCountCell(null!),
            _ => null,
        };

        /// <summary>Hosts a cell drawn from the row's SongRowInfo, rebuilt when RowVersion moves.</summary>
        private static Control RowInfoCell(Func<Control> build) => new ContentControl
        {
            Margin = new Thickness(8, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            [!ContentControl.ContentProperty] = RowCellBuilders.CreateRowInfoBinding(),
            ContentTemplate = new FuncDataTemplate<SongRowInfo>((_, _) => build()),
        };

        /// <summary>
        /// Meta (Command) counts as the shortcut modifier on macOS and Control on other systems.
        /// </summary>
        private static bool IsPlatformModifier(KeyModifiers modifiers) =>
            OperatingSystem.IsMacOS()
                ? modifiers.HasFlag(KeyModifiers.Meta)
                : modifiers.HasFlag(KeyModifiers.Control);
    }
}
