/*
 * Hosts the duplicates grid and keeps its column layout and sort order in AppSettings across
 * sessions. On the first Loaded it restores column visibility, widths and order, then reapplies
 * the saved sort. It reapplies the sort again whenever the bound view model swaps its collection
 * view. On Unloaded it captures the current columns and sort, and writes the settings file only
 * when they differ from the last write. Context-menu handlers and double-tap act on the selected
 * row and report failures through the view model's StatusText.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using OBVERA.Core;
using OBVERA.Core.DataGrid;

namespace OBVERA.Plugins.Duplicates;

public partial class DuplicatesView : UserControl
{
    private const string GridKey = "dgDuplicates";
    private const string SortColumnKey = "Duplicates.SortColumn";
    private const string SortDirectionKey = "Duplicates.SortDirection";

    private readonly AppSettings? _appSettings;
    private DuplicatesViewModel? _boundVm;
    /// <summary>
    /// Restricts restoring to the first Loaded, so later reloads keep whatever arrangement the user
    /// has made since.
    /// </summary>
    private bool _layoutApplied;
    /// <summary>
    /// Signature of the last state written to disk; it starts null, so the first unload always
    /// saves.
    /// </summary>
    private string? _lastSavedLayout;

    /// <summary>
    /// With null settings, loading, sorting and saving all return early and the grid keeps its XAML
    /// defaults.
    /// </summary>
    public DuplicatesView() : this(null) { }

    public DuplicatesView(AppSettings? appSettings)
    {
        _appSettings = appSettings;
        InitializeComponent();

        DuplicatesGrid.DoubleTapped += OnGridDoubleTapped;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaches from the previous view model first, so a replaced one no longer triggers sorts
        // on this view.
        if (_boundVm is not null)
            _boundVm.PropertyChanged -= OnVmPropertyChanged;

        _boundVm = DataContext as DuplicatesViewModel;
        if (_boundVm is not null)
            _boundVm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DuplicatesViewModel.DuplicateCollectionView))
            Dispatcher.UIThread.Post(ApplySort, DispatcherPriority.Loaded);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_layoutApplied || _appSettings is null) return;
        _layoutApplied = true;

        ApplyLayout();
        ApplySort();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e) => SaveLayout();

    private void ApplyLayout()
    {
        // With no saved configs, the columns keep their XAML state.
        if (_appSettings is null || !_appSettings.DataGridColumnConfigs.TryGetValue(GridKey, out var configs) || configs.Count == 0)
            return;

        // Columns are matched by header text, so headerless columns are skipped, and ToDictionary
        // throws if two headers are equal.
        var columns = DuplicatesGrid.Columns
            .Where(c => !string.IsNullOrEmpty(c.Header?.ToString()))
            .ToDictionary(c => c.Header!.ToString()!);

        foreach (var config in configs)
        {
            if (!columns.TryGetValue(config.Header, out var column)) continue;
            column.IsVisible = config.IsVisible;
            // Widths under 10 are not applied, including the 0 that SaveLayout stores for a
            // non-finite width.
            if (config.Width >= 10)
                column.Width = new DataGridLength(config.Width);
        }

        // Saved columns come first in saved order, then unsaved ones in current order, renumbered
        // from 0. For example, saved B=0 and A=2 with columns A, B, C gives B=0, A=1, C=2.
        var ordered = configs.Where(c => columns.ContainsKey(c.Header))
                             .OrderBy(c => c.DisplayIndex)
                             .Select(c => columns[c.Header])
                             .ToList();
        ordered.AddRange(DuplicatesGrid.Columns.Except(ordered)
                                       .OrderBy(c => c.DisplayIndex));
        for (int i = 0; i < ordered.Count; i++)
            ordered[i].DisplayIndex = i;
    }

    private void ApplySort()
    {
        if (_appSettings is null ||
            !_appSettings.UiState.TryGetValue(SortColumnKey, out var header) || string.IsNullOrEmpty(header))
            return;

        var column = DuplicatesGrid.Columns.FirstOrDefault(c => c.Header?.ToString() == header);
        if (column is null) return;

        // A missing direction or any value other than "desc" sorts ascending.
        var desc = _appSettings.UiState.TryGetValue(SortDirectionKey, out var d) && d == "desc";
        column.Sort(desc ? ListSortDirection.Descending : ListSortDirection.Ascending);
    }

    private void SaveLayout()
    {
        if (_appSettings is null) return;

        var configs = new System.Collections.ObjectModel.ObservableCollection<DataGridColumnConfig>();
        foreach (var column in DuplicatesGrid.Columns)
        {
            var header = column.Header?.ToString() ?? "";
            if (string.IsNullOrEmpty(header)) continue;

            configs.Add(new DataGridColumnConfig
            {
                Header = header,
                PropertyName = header,
                IsVisible = column.IsVisible,
                DisplayIndex = column.DisplayIndex,
                Width = double.IsFinite(column.Width.Value) ? column.Width.Value : 0
            });
        }

        _appSettings.DataGridColumnConfigs[GridKey] = configs;

        // The grid keeps its sort in the collection view; the column is the one sorting by that path
        // (its SortMemberPath, else its binding's path).
        var sort = DuplicatesGrid.CollectionView?.SortDescriptions.FirstOrDefault();
        // Only the first sort description counts. If no column matches its path, the sort counts
        // as absent and the saved sort keys are removed.
        var sortedColumn = sort is null ? null : DuplicatesGrid.Columns.FirstOrDefault(c => sort.PropertyPath ==
            (string.IsNullOrEmpty(c.SortMemberPath) ? ((c as DataGridBoundColumn)?.Binding as Avalonia.Data.CompiledBinding)?.Path?.ToString() : c.SortMemberPath));
        var sortHeader = sortedColumn?.Header?.ToString();
        var dir = sort?.Direction == ListSortDirection.Descending ? "desc" : "asc";

        // Flattens every column's state plus the sort, such as
        // "Title,True,0,200|Artist,True,1,150#Title,desc". The direction is left empty when
        // nothing is sorted.
        var signature = string.Join("|", configs.Select(c => $"{c.Header},{c.IsVisible},{c.DisplayIndex},{c.Width}")) + "#" + sortHeader + "," + (sortedColumn != null ? dir : "");
        // The in-memory configs were already replaced above, so an unchanged signature only skips
        // the file write.
        if (signature == _lastSavedLayout) return;
        _lastSavedLayout = signature;

        if (sortedColumn is not null)
        {
            _appSettings.UiState[SortColumnKey] = sortHeader ?? "";
            _appSettings.UiState[SortDirectionKey] = dir;
        }
        else
        {
            _appSettings.UiState.Remove(SortColumnKey);
            _appSettings.UiState.Remove(SortDirectionKey);
        }

        _appSettings.SaveSettingsToFile();
    }

    private SelectableSong? CurrentRow => DuplicatesGrid.SelectedItem as SelectableSong;

    /// <summary>
    /// An async void is needed for the event signature, and OpenCurrentFolder catches its own
    /// exceptions.
    /// </summary>
    private async void OpenFolder_Click(object? sender, RoutedEventArgs e) => await OpenCurrentFolder();

    private async Task OpenCurrentFolder()
    {
        // Does nothing unless a view model is bound and the selected item is a SelectableSong.
        if (DataContext is not DuplicatesViewModel vm || CurrentRow is not { } row) return;
        try
        {
            await vm.OpenFolderCommand.ExecuteAsync(row);
        }
        catch (Exception ex)
        {
            vm.StatusText = $"Couldn't open the folder: {ex.Message}";
        }
    }

    private void ShowInSongManager_Click(object? sender, RoutedEventArgs e)
    {
        // CurrentRow may be null and is passed on unchanged.
        if (DataContext is DuplicatesViewModel vm) vm.ShowInSongManagerCommand.Execute(CurrentRow);
    }

    private async void CopyPath_Click(object? sender, RoutedEventArgs e)
    {
        var path = CurrentRow?.Song.FilePath;
        if (string.IsNullOrEmpty(path)) return;

        // When the view is not attached to a top-level there is no clipboard, so nothing is
        // copied.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;

        try { await clipboard.SetTextAsync(path); }
        catch (Exception ex)
        {
            if (DataContext is DuplicatesViewModel vm) vm.StatusText = $"Couldn't copy the path: {ex.Message}";
        }
    }

    private async void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only double-taps inside a data row open the folder, so taps on headers or empty space do
        // nothing.
        if (e.Source is not Avalonia.Visual v
            || v.FindAncestorOfType<DataGridRow>() == null) return;
        // Double-taps on a checkbox within the row are ignored and do not open the folder.
        if (v.FindAncestorOfType<CheckBox>() != null) return;
        await OpenCurrentFolder();
    }
}
