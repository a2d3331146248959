using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using OBVERA.Core;
using OBVERA.Core.DataGrid;

namespace OBVERA.UserInterface;

/// <summary>
/// Column settings live in AppSettings, keyed by grid name; InitializeColumns also records which
/// grid the toggle calls act on.
/// </summary>
public class DataGridTools(AppSettings appSettings)
{
    private AppSettings AppSettings { get; } = appSettings;

    // Columns hidden when no saved column config is found (e.g. first run).
    private static readonly HashSet<string> HiddenByDefault = new() { "DLC Key", "AppID", "Tones", "Tags", "Tuning" };

    // Applies column configs; creates and persists configs for new columns.
    public void InitializeColumns(DataGrid dataGrid, string dataGridName)
    {
        // Set first so ToggleColumnVisibility targets this grid's configs.
        AppSettings.CurrentDataGrid = dataGridName;

        // Ensure the config list for this grid exists.
        if (!AppSettings.DataGridColumnConfigs.ContainsKey(dataGridName))
            AppSettings.DataGridColumnConfigs[dataGridName] = [];

        for (var ordinalIndex = 0; ordinalIndex < dataGrid.Columns.Count; ordinalIndex++)
        {
            var column = dataGrid.Columns[ordinalIndex];
            // Configs are matched by header text, so renaming a header orphans its saved config
            // and a fresh default is created.
            var existingColumnSettings = AppSettings.DataGridColumnConfigs[dataGridName]
                .FirstOrDefault(c => c.Header == (column.Header?.ToString() ?? ""));

            if (existingColumnSettings == null)
            {
                // New column not yet in the config; create a default config entry.
                existingColumnSettings = CreateColumnConfig(column, ordinalIndex);
                // Headerless columns get no config, so they keep their XAML settings and never
                // follow later config changes.
                if (existingColumnSettings == null)
                    continue;
                
                AppSettings.DataGridColumnConfigs[dataGridName].Add(existingColumnSettings);
                // Only visibility is applied here; width and display index stay as declared until
                // the config changes.
                column.IsVisible = existingColumnSettings.IsVisible;
            }
            else
            {
                // A config saved before its column named the value it shows takes today's name.
                existingColumnSettings.PropertyName = PropertyNameOf(column, existingColumnSettings.Header);
                // Width semantics: 0 = auto (unspecified), < 10 = ignore (invalid), >= 10 = apply.
                if (existingColumnSettings.Width >= 10.0)
                    column.Width = new DataGridLength(existingColumnSettings.Width);
                else if (existingColumnSettings.Width == 0)
                    column.Width = DataGridLength.Auto;

                // A saved index is range-checked on load, like the change handler below.
                if (existingColumnSettings.DisplayIndex >= 0 &&
                    existingColumnSettings.DisplayIndex < dataGrid.Columns.Count)
                    column.DisplayIndex = existingColumnSettings.DisplayIndex;
                column.IsVisible = existingColumnSettings.IsVisible;
            }

            // Keep the column in sync with later changes to its config.
            existingColumnSettings.PropertyChanged += (_, e) =>
            {
                // The handler captures this column and config and is never removed, so a second
                // call for the same grid adds another handler to each config.
                switch (e.PropertyName)
                {
                    case nameof(DataGridColumnConfig.IsVisible):
                        column.IsVisible = existingColumnSettings.IsVisible;
                        break;

                    case nameof(DataGridColumnConfig.DisplayIndex):
                        // Out-of-range indexes are dropped; with 5 columns, only 0 to 4 are
                        // applied.
                        if (existingColumnSettings.DisplayIndex >= 0 &&
                            existingColumnSettings.DisplayIndex < dataGrid.Columns.Count)
                            column.DisplayIndex = existingColumnSettings.DisplayIndex;
                        break;

                    case nameof(DataGridColumnConfig.Width):
                        // Width semantics : 0 = auto (unspecified), < 10 = ignore (invalid), >= 10 = apply.
                        if (existingColumnSettings.Width >= 10.0)
                            column.Width = new DataGridLength(existingColumnSettings.Width);
                        else if (existingColumnSettings.Width == 0)
                            column.Width = DataGridLength.Auto;
                        break;
                }
            };
        }
		
		// Restore sort column from settings (visual only, no event handling)
		if (!string.IsNullOrEmpty(AppSettings.SortColumn))
		{
			// Only the first column whose header matches gets the sort.
			var column = dataGrid.Columns.FirstOrDefault(c => (c.Header?.ToString() ?? "") == AppSettings.SortColumn);
			column?.Sort(AppSettings.SortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending);
		}
	}

    // Builds a default config for a column that has none; headerless columns get none.
    private static DataGridColumnConfig? CreateColumnConfig(DataGridColumn column, int ordinalIndex)
    {
        var header = column.Header?.ToString() ?? "";

        if (string.IsNullOrEmpty(header))
            return null;

        return new DataGridColumnConfig
        {
            Header = header,
            IsVisible = !HiddenByDefault.Contains(header),
            PropertyName = PropertyNameOf(column, header),
            DisplayIndex = ordinalIndex,
        };
    }

    // The name prefers the column's string Tag, then a bound column's binding path, then the header.
    private static string PropertyNameOf(DataGridColumn column, string header)
    {
        var name = column.Tag as string ?? column switch
        {
			DataGridBoundColumn boundColumn => ExtractBindingPath(boundColumn),
            _ => header
        };

        // If that somehow still fails to determine a column name, fall back to header.
        return string.IsNullOrEmpty(name) ? header : name;
    }

    // Extracts the binding path as a string, for comparison purposes.
    private static string ExtractBindingPath(DataGridBoundColumn boundColumn)
    {
        // An unknown binding type falls back to the header text.
        return boundColumn.Binding switch
        {
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension cb => cb.Path?.ToString() ?? "",
            Binding b => b.Path,
            _ => boundColumn.Header?.ToString() ?? ""
        };
    }

    // Toggles visibility for a column by looking up its config by name.
    public void ToggleColumnVisibility(string columnName)
    {
        // Does nothing until InitializeColumns has set a current grid that has configs.
        if (!AppSettings.DataGridColumnConfigs.TryGetValue(AppSettings.CurrentDataGrid, out var configs)) return;
        var config = configs.FirstOrDefault(c => c.Header == columnName);
        if (config != null)
            config.IsVisible = !config.IsVisible;
    }


    // Resets all columns to their default visibility and order.
    public void ResetColumnsToDefaults(string dataGridName)
    {
		if (!AppSettings.DataGridColumnConfigs.TryGetValue(dataGridName, out var configs)) return;
		// DisplayIndex becomes the config list position, which is the order configs were first
		// created, not the XAML order.
		for (var i = 0; i < configs.Count; i++)
		{
			var config = configs[i];
			var isSelectedCol = config.Header == "Selected";
			// "Selected" is always shown, even if it were in the hidden-by-default set.
			config.IsVisible = isSelectedCol || !HiddenByDefault.Contains(config.Header);
			config.DisplayIndex = i;
			config.Width = 0; // clear saved width so column returns to auto-size
		}
	}
	
}
