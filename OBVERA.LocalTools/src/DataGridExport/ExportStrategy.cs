using OBVERA.Core.DataGrid;
using OBVERA.Core.Interfaces;

namespace OBVERA.LocalTools.DataGridExport;


/// <summary>
/// Base (never need instantiation so abstract,
/// Common methods here and abstract methods that need implementation)
/// </summary>
public abstract class ExportStrategy
{
    /// <summary>
    /// Columns arrive already filtered to visible ones and ordered by display index.
    /// </summary>
    public abstract Task ExecuteAsync(List<DataGridColumnConfig> visibleColumns, IList<IExportableData> rows);

    /// <summary>
    /// Values come by reflection; a missing property or a null value yields an empty string, so
    /// each row keeps one value per column.
    /// </summary>
    protected static IEnumerable<string> GetValueByPropertyName(List<DataGridColumnConfig> visibleColumns, object row)
    {
        return visibleColumns.Select(col =>
            GetValue(row, col.PropertyName)?.ToString() ?? string.Empty
        );
    }

    /// <summary>
    /// The value at a property name or a dotted path such as "AlbumName.Value"; null where a step
    /// is missing or null.
    /// </summary>
    private static object? GetValue(object row, string path) =>
        path.Split('.').Aggregate<string, object?>(row, (value, name) => value?.GetType().GetProperty(name)?.GetValue(value));

    /// <summary>
    /// Yields one dictionary per item keyed by property name, in column order; missing or null
    /// values become "". Evaluation is lazy, so reflection runs only when enumerated.
    /// </summary>
    protected static IEnumerable<Dictionary<string, object>> GetSelectedProperties(List<DataGridColumnConfig> visibleColumns, IEnumerable<object> items)
    {
        foreach (var item in items)
        {
            var dict = new Dictionary<string, object>();
            foreach (var col in visibleColumns)
            {
                dict[col.PropertyName] = GetValue(item, col.PropertyName) ?? "";
            }
            yield return dict;
        }
    }
}
