using OBVERA.Core.DataGrid;
using OBVERA.Core.Interfaces;
using System.Reflection;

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
            row.GetType().GetProperty(col.PropertyName)?.GetValue(row)?.ToString() ?? string.Empty
        );
    }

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
                PropertyInfo? propInfo = item.GetType().GetProperty(col.PropertyName);
                dict[col.PropertyName] = propInfo?.GetValue(item) ?? "";
            }
            yield return dict;
        }
    }
}
