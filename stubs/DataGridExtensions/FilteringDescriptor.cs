// Stand-in for the DataGrid extensions library: one column filter (an operator with its bound or
// value list) and the test of a column value against it.
using System.Globalization;

namespace Avalonia.Controls.DataGridFiltering;

public enum FilteringOperator
{
    Between,
    GreaterThanOrEqualTo,
    LessThanOrEqualTo,
    /// <summary>The value is one of <see cref="FilteringDescriptor.Values"/> (the distinct-value checklist).</summary>
    In,
}

public sealed class FilteringDescriptor
{
    /// <param name="columnId">The column the filter belongs to (the DataGridColumn itself).</param>
    /// <param name="propertyPath">A name for the filtered value; values come from the column's value accessor.</param>
    /// <param name="predicate">When given, decides on the column value instead of the operator.</param>
    /// <param name="stringComparison">How text is compared; by default equality is ordinal and order follows the culture.</param>
    public FilteringDescriptor(object? columnId, FilteringOperator @operator, string? propertyPath,
        object? value, IReadOnlyList<object?>? values, Func<object?, bool>? predicate, CultureInfo? culture,
        StringComparison? stringComparison = null)
    {
        ColumnId = columnId;
        Operator = @operator;
        PropertyPath = propertyPath;
        Value = value;
        Values = values;
        Predicate = predicate;
        Culture = culture;
        StringComparison = stringComparison;
    }

    public object? ColumnId { get; }
    public FilteringOperator Operator { get; }
    public object? Value { get; }
    public IReadOnlyList<object?>? Values { get; }

    internal string? PropertyPath { get; }
    internal Func<object?, bool>? Predicate { get; }
    internal CultureInfo? Culture { get; }
    internal StringComparison? StringComparison { get; }

    /// <summary>Whether a row passes: its column value (through the column's accessor) is tested.</summary>
    internal bool Matches(object? item)
    {
        object? value = ColumnId is DataGridColumn column && DataGridColumnFilter.GetValueAccessor(column) is { } accessor
            ? accessor.GetValue(item)
            : item;
        return MatchesValue(value);
    }

    /// <summary>Whether a column value passes.</summary>
    internal bool MatchesValue(object? value)
    {
        if (Predicate is not null) return Predicate(value);
        return Operator switch
        {
            // A missing value has no place in a range, so it never passes one.
            FilteringOperator.Between => value is not null && Values is { Count: 2 } v && v[0] is { } lo && v[1] is { } hi
                && Compare(value, lo) >= 0 && Compare(value, hi) <= 0,
            FilteringOperator.GreaterThanOrEqualTo => value is not null && Value is not null && Compare(value, Value) >= 0,
            FilteringOperator.LessThanOrEqualTo => value is not null && Value is not null && Compare(value, Value) <= 0,
            FilteringOperator.In => Values is not null && Values.Any(v => AreEqual(value, v)),
            _ => true,
        };
    }

    internal static bool IsNumber(object? o) =>
        o is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;

    private int Compare(object a, object b)
    {
        if (IsNumber(a) && IsNumber(b))
            return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
        if (a is string sa && b is string sb)
            return StringComparison is { } c
                ? string.Compare(sa, sb, c)
                : (Culture ?? CultureInfo.CurrentCulture).CompareInfo.Compare(sa, sb);
        if (a is IComparable ca && a.GetType() == b.GetType()) return ca.CompareTo(b);
        return string.Compare(Convert.ToString(a, Culture), Convert.ToString(b, Culture), StringComparison ?? System.StringComparison.Ordinal);
    }

    private bool AreEqual(object? a, object? b)
    {
        if (a is null || b is null) return a is null && b is null;
        if (IsNumber(a) && IsNumber(b))
            return Convert.ToDouble(a, CultureInfo.InvariantCulture) == Convert.ToDouble(b, CultureInfo.InvariantCulture);
        if (a is string sa && b is string sb) return string.Equals(sa, sb, StringComparison ?? System.StringComparison.Ordinal);
        return Equals(a, b);
    }
}
