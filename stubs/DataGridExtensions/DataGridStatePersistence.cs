// Stand-in for the DataGrid extensions library: saves a grid's state as JSON and restores it.
// Layout is each column's order, width, visibility and sort; Filtering is the filtering model's
// descriptors. Columns are matched through a key (the header text unless options say otherwise).
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Collections;
using Avalonia.Controls.DataGridFiltering;

namespace Avalonia.Controls;

[Flags]
public enum DataGridStateSections
{
    Layout = 1,
    Filtering = 2,
}

public sealed class DataGridStateOptions
{
    /// <summary>The key a column is saved under.</summary>
    public Func<DataGridColumn, object?>? ColumnKeySelector { get; set; }

    /// <summary>The column a saved key belongs to (keys come back as text); null when none.</summary>
    public Func<object, DataGridColumn?>? ColumnKeyResolver { get; set; }
}

public enum DataGridStatePersistenceUnsupportedBehavior
{
    /// <summary>State that can't be written as JSON (a filter predicate, a value that isn't text,
    /// a number or true/false) stops the save with a <see cref="NotSupportedException"/>.</summary>
    Report,
}

public sealed class DataGridStatePersistenceOptions
{
    public DataGridStatePersistenceUnsupportedBehavior UnsupportedBehavior { get; set; }
}

public static class DataGridStatePersistence
{
    public static string SerializeStateToString(DataGrid grid, DataGridStateSections sections,
        DataGridStateOptions? options = null, DataGridStatePersistenceOptions? persistenceOptions = null)
    {
        var state = new JsonObject();
        if (sections.HasFlag(DataGridStateSections.Layout))
        {
            var sorts = grid.CollectionView?.SortDescriptions;
            var columns = new JsonArray();
            foreach (var column in grid.Columns)
            {
                if (KeyOf(column, options) is not { } key) continue;
                int sortIndex = sorts is null ? -1 : IndexOfSort(sorts, column);
                columns.Add(new JsonObject
                {
                    ["key"] = key,
                    ["displayIndex"] = column.DisplayIndex,
                    ["width"] = column.Width.Value,
                    ["widthUnit"] = column.Width.UnitType.ToString(),
                    ["isVisible"] = column.IsVisible,
                    ["sort"] = sortIndex < 0 ? null : sorts![sortIndex].Direction.ToString(),
                    ["sortOrder"] = sortIndex < 0 ? null : sortIndex,
                });
            }
            state["columns"] = columns;
        }
        if (sections.HasFlag(DataGridStateSections.Filtering))
        {
            var filters = new JsonArray();
            foreach (var d in grid.FilteringModel?.Descriptors ?? [])
            {
                if (d.Predicate is not null)
                    throw new NotSupportedException("A filter with a predicate can't be saved.");
                if (d.ColumnId is not DataGridColumn column || KeyOf(column, options) is not { } key)
                    throw new NotSupportedException("A filter whose column has no key can't be saved.");
                filters.Add(new JsonObject
                {
                    ["column"] = key,
                    ["operator"] = d.Operator.ToString(),
                    ["propertyPath"] = d.PropertyPath,
                    ["value"] = ToJson(d.Value),
                    ["values"] = d.Values is null ? null : new JsonArray(d.Values.Select(ToJson).ToArray()),
                    ["culture"] = d.Culture?.Name,
                    ["stringComparison"] = d.StringComparison?.ToString(),
                });
            }
            state["filters"] = filters;
        }
        return state.ToJsonString();
    }

    public static void RestoreStateFromString(DataGrid grid, string state, DataGridStateSections sections,
        DataGridStateOptions? options = null, DataGridStatePersistenceOptions? persistenceOptions = null)
    {
        var root = JsonNode.Parse(state)?.AsObject() ?? throw new JsonException("The grid state is empty.");
        if (sections.HasFlag(DataGridStateSections.Layout) && root["columns"] is JsonArray columns)
            RestoreLayout(grid, columns, options);
        if (sections.HasFlag(DataGridStateSections.Filtering) && root["filters"] is JsonArray filters
            && grid.FilteringModel is { } model)
        {
            model.Clear();
            foreach (var f in filters.OfType<JsonObject>())
            {
                // A filter on a column the grid no longer has is dropped.
                if (ResolveColumn(grid, (string?)f["column"], options) is not { } column) continue;
                var values = f["values"] is JsonArray list ? list.Select(FromJson).ToArray() : null;
                var culture = (string?)f["culture"] is { } name ? CultureInfo.GetCultureInfo(name) : null;
                StringComparison? comparison = (string?)f["stringComparison"] is { } c ? Enum.Parse<StringComparison>(c) : null;
                model.SetOrUpdate(new FilteringDescriptor(column, Enum.Parse<FilteringOperator>((string)f["operator"]!),
                    (string?)f["propertyPath"], FromJson(f["value"]), values, null, culture, comparison));
            }
        }
    }

    private static void RestoreLayout(DataGrid grid, JsonArray columns, DataGridStateOptions? options)
    {
        var saved = new List<(DataGridColumn Column, JsonObject State)>();
        foreach (var c in columns.OfType<JsonObject>())
        {
            // Saved columns the grid no longer has are skipped; columns not in the state keep their settings.
            if (ResolveColumn(grid, (string?)c["key"], options) is { } column && saved.All(s => s.Column != column))
                saved.Add((column, c));
        }
        foreach (var (column, c) in saved)
        {
            column.Width = new DataGridLength((double)c["width"]!, Enum.Parse<DataGridLengthUnitType>((string)c["widthUnit"]!));
            column.IsVisible = (bool)c["isVisible"]!;
        }
        // Placed in saved order one by one, so each lands ahead of every column not placed yet.
        int index = 0;
        foreach (var (column, _) in saved.OrderBy(s => (int)s.State["displayIndex"]!))
            column.DisplayIndex = index++;

        if (grid.CollectionView?.SortDescriptions is not { } sorts) return;
        sorts.Clear();
        foreach (var (column, c) in saved.Where(s => s.State["sortOrder"] is not null).OrderBy(s => (int)s.State["sortOrder"]!))
        {
            var direction = Enum.Parse<ListSortDirection>((string)c["sort"]!);
            if (column.CustomSortComparer is { } comparer)
                sorts.Add(DataGridSortDescription.FromComparer(comparer, direction));
            else if (!string.IsNullOrEmpty(column.SortMemberPath))
                sorts.Add(DataGridSortDescription.FromPath(column.SortMemberPath, direction, grid.CollectionView.Culture));
        }
    }

    // The grid sorts a column by its comparer when it has one, otherwise by its sort member path.
    private static int IndexOfSort(DataGridSortDescriptionCollection sorts, DataGridColumn column)
    {
        for (int i = 0; i < sorts.Count; i++)
        {
            if (sorts[i] is DataGridComparerSortDescription byComparer
                ? column.CustomSortComparer is not null && ReferenceEquals(byComparer.SourceComparer, column.CustomSortComparer)
                : sorts[i].HasPropertyPath && sorts[i].PropertyPath == column.SortMemberPath)
                return i;
        }
        return -1;
    }

    private static string? KeyOf(DataGridColumn column, DataGridStateOptions? options) =>
        options?.ColumnKeySelector is { } select
            ? Convert.ToString(select(column), CultureInfo.InvariantCulture)
            : column.Header?.ToString();

    private static DataGridColumn? ResolveColumn(DataGrid grid, string? key, DataGridStateOptions? options) =>
        key is null ? null
        : options?.ColumnKeyResolver is { } resolve ? resolve(key)
        : grid.Columns.FirstOrDefault(c => c.Header?.ToString() == key);

    private static JsonNode? ToJson(object? value) => value switch
    {
        null => null,
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        _ when FilteringDescriptor.IsNumber(value) => JsonValue.Create(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        _ => throw new NotSupportedException($"A filter value of type {value.GetType().Name} can't be saved."),
    };

    private static object? FromJson(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.String => node.GetValue<string>(),
        JsonValueKind.Number => node.GetValue<double>(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
