/*
 * Picks which rows and columns of the current grid go into an export and hands them to the
 * strategy named by the type argument. Columns come from the AppSettings configuration for the
 * current grid, kept only if visible and sorted by display index.
 */
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;

namespace OBVERA.LocalTools.DataGridExport;

public class DataGridExport
{
    private readonly AppSettings appSettings;
    private readonly DataGridExportStrategyFactory strategyFactory;

    public DataGridExport(AppSettings appSettings, DataGridExportStrategyFactory strategyFactory)
    {
        this.appSettings = appSettings;
        this.strategyFactory = strategyFactory;
    }

    public async Task ExportAsync(string type, IExportableGrid tabVm)
    {
        // A missing column configuration would make every export file empty without any indication.
        if (!appSettings.DataGridColumnConfigs.TryGetValue(appSettings.CurrentDataGrid, out var gridColumns))
        {
            throw new InvalidOperationException($"No column configuration found for grid '{appSettings.CurrentDataGrid}'; nothing was exported.");
        }

        var visibleColumns = gridColumns
            .Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();

        // Songs whose Selected flag is set count as chosen even when the grid's own selection
        // leaves them out.
        var mergedSongs = tabVm.AllItems
            .OfType<Song>()
            .Where(x => x.Selected)
            .Cast<IExportableData>()
            .ToList();

        // With any selection, only the union of flagged songs and grid-selected items is exported,
        // duplicates removed. With none, every item is exported.
        var items = tabVm.SelectedItems.Any() || mergedSongs.Count > 0
            ? mergedSongs.Union(tabVm.SelectedItems).Distinct().ToList()
            : tabVm.AllItems;
        // GetStrategy throws NotSupportedException for an unknown type before any file dialog
        // appears.
        await strategyFactory.GetStrategy(type).ExecuteAsync(visibleColumns, items);
    }
}
