using OBVERA.Core.DataGrid;

namespace OBVERA.Core.Entities;

/// <summary>
/// A named Song Manager view: its filters, search text, column layout and sort.
/// </summary>
public class SavedView
{
    public string Name { get; set; } = string.Empty;
    /// <summary>A serialised SongManagerFilterState.</summary>
    public string Filter { get; set; } = string.Empty;
    public string? SearchText { get; set; }
    /// <summary>The grid's columns when the view was saved, or null for a view without a layout.</summary>
    public List<DataGridColumnConfig>? Columns { get; set; }
    /// <summary>Null leaves the grid's sort as it is.</summary>
    public string? SortColumn { get; set; }
    public bool? SortAscending { get; set; }
}
