using System.Collections.Frozen;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.DataGridFiltering;
using Avalonia.Controls.Primitives;
using OBVERA.Core.Entities;

namespace OBVERA.Plugins.SongManager;

// RangeColumn is the per-column piece a range filter provides: the value, how typed text is
// parsed and formatted, and an input hint.
internal sealed record RangeColumn(
    Func<Song, int?> Value,
    Func<string, int?> Parse,
    Func<int, string> Format,
    string Hint);

// DataGrid filtering for the song table: a per-column distinct-value checklist (Avalonia's
// DataGridDistinctValueFilterFlyout + the FilteringModel) for the checklist columns, plus a
// min/max flyout (RangeColumn) over Year and Length.
internal static class SongGridFilters
{
    // Header -> text a checklist filters on.
    private static readonly FrozenDictionary<string, Func<Song, string>> Checklists =
        new Dictionary<string, Func<Song, string>>
        {
            ["Author"] = s => s.PackageAuthor,
            ["Tuning"] = s => s.TuningShortName,
            ["Album"] = s => s.AlbumName?.Value ?? "",
            ["Genre"] = s => s.Genre ?? "",
            ["DLCB Version"] = s => s.ToolkitVersion ?? "",
            ["Enabled"] = s => s.Enabled,
            // These read the cell text; Showlights/Update read Yes/No.
            ["DD level"] = s => SongColumns.Text(s, "DD level"),
            ["Folder"] = s => SongColumns.Folder(s),
            ["Song pack"] = s => SongColumns.Pack(s),
            ["Showlights"] = s => s.HasShowlights ? "Yes" : "No",
            ["Update available"] = s => SongColumns.UpdateText(s).Length > 0 ? "Yes" : "No",
        }.ToFrozenDictionary(StringComparer.Ordinal);

    // Range columns behind the shared min/max flyout.
    internal static readonly FrozenDictionary<string, RangeColumn> Ranges = new Dictionary<string, RangeColumn>
    {
        ["Year"] = new(SongColumns.Year, ParseYear, v => v.ToString(CultureInfo.InvariantCulture), "e.g. 1990"),
        ["Length"] = new(SongColumns.LengthSeconds, ParseLength, SongColumns.FormatLength, "e.g. 3:30"),
    }.ToFrozenDictionary(StringComparer.Ordinal);

    // Installs a filtering model on the grid and gives every checklist or range column its
    // value accessor and filter flyout.
    public static FilteringModel Attach(DataGrid grid)
    {
        // The model owns the view filter, so the grid's filtered view is driven by these
        // descriptors.
        var model = new FilteringModel { OwnsViewFilter = true };
        grid.FilteringModel = model;

        foreach (var column in grid.Columns)
        {
            if (column.Header is not string h) continue;
            if (Checklists.TryGetValue(h, out var get))
            {
                // Checklist values are the same strings as the filter reads, with null fields
                // mapped to "" so they group as one "(Empty)" entry.
                DataGridColumnFilter.SetValueAccessor(column, new DataGridColumnValueAccessor<Song, string>(get));
                column.FilterFlyout = new DataGridDistinctValueFilterFlyout
                {
                    DisplayFormatter = v => v is string { Length: > 0 } s ? s : "(Empty)",
                };
                column.ShowFilterButton = true;
            }
            else if (Ranges.TryGetValue(h, out var range))
            {
                // Values are widened to double? to match the double bounds RangeDescriptor builds;
                // unknown values stay null.
                DataGridColumnFilter.SetValueAccessor(
                    column, new DataGridColumnValueAccessor<Song, double?>(s => range.Value(s) is { } v ? v : null));
                column.FilterFlyout = new RangeFilterFlyout(model, column, h, range);
                column.ShowFilterButton = true;
            }
        }

        return model;
    }

    // --- Range (Year / Length) --------------------------------------------------------

    // A numeric range descriptor: >= for a lower bound only, <= for an upper bound only,
    // Between for both. Empty bounds yield no descriptor (no filter); crossed bounds are swapped.
    internal static FilteringDescriptor? RangeDescriptor(
        object? column, string? header, int? from, int? to)
    {
        // With no bounds at all, no descriptor is made and the column is not filtered.
        if (from is null && to is null) return null;
        // Crossed bounds are swapped, so 2000 to 1990 filters the same as 1990 to 2000.
        if (from is { } f && to is { } t && f > t) (from, to) = (t, f);
        return from is { } lo
            ? to is { } hi
                ? new FilteringDescriptor(
                    column, FilteringOperator.Between, header,
                    null, new object[] { (double)lo, (double)hi }, null, CultureInfo.InvariantCulture)
                : new FilteringDescriptor(
                    column, FilteringOperator.GreaterThanOrEqualTo, header,
                    (double)lo, null, null, CultureInfo.InvariantCulture)
            : to is { } only
                ? new FilteringDescriptor(
                    column, FilteringOperator.LessThanOrEqualTo, header,
                    (double)only, null, null, CultureInfo.InvariantCulture)
                : null;
    }

    // A descriptor's bounds as nullable ints (either side, for the one-sided ops).
    internal static (int? Min, int? Max) RangeOf(FilteringDescriptor? d) => d?.Operator switch
    {
        FilteringOperator.Between when d.Values is { Count: 2 } v => (CoerceInt(v[0]), CoerceInt(v[1])),
        FilteringOperator.GreaterThanOrEqualTo => (CoerceInt(d.Value), null),
        FilteringOperator.LessThanOrEqualTo => (null, CoerceInt(d.Value)),
        _ => (null, null),
    };

    // Year: a plain positive integer.
    internal static int? ParseYear(string? text) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) && y > 0
            ? y
            : null;

    // Length: "seconds", or "m:ss" / "h:mm:ss" (the displayed format); empty returns null.
    internal static int? ParseLength(string? text)
    {
        // Each part is checked with NumberStyles.None, so signs and spaces inside a part are
        // rejected and an empty part such as in "3:" fails. "3:30" gives 210 and "1:02:05" gives
        // 3725. Parts are not limited to 59, so "1:90" gives 150. More than three parts returns
        // null.
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        var parts = text.Split(':');
        return parts.Length <= 3 && parts.All(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            ? parts.Aggregate(0, (acc, p) => acc * 60 + int.Parse(p, CultureInfo.InvariantCulture))
            : null;
    }

    // Rounds a convertible value to an int; null otherwise.
    internal static int? CoerceInt(object? o) => o is IConvertible c
        ? (int)Math.Round(c.ToDouble(CultureInfo.InvariantCulture))
        : null;
}
