/*
 * Pairs a display value with a sort key and orders pairs case-insensitively by one of them; the
 * static UseSortValue switch applies to every instance at once.
 */
using System;

namespace OBVERA.Core.Entities;

public record NameSortPair(string Value, string SortValue): IComparable<NameSortPair>, IComparable
{
    public static bool UseSortValue { get; set; } = true;

    public string Value { get; set; } = Value;
    public string SortValue { get; set; } = SortValue;

    public int CompareTo(NameSortPair? other)
    {
        var val1 = UseSortValue ? SortValue : Value;
        var val2 = UseSortValue ? other?.SortValue : other?.Value;
        // A null or non-pair argument compares as null, and null sorts before any string.
        return String.Compare(val1, val2, StringComparison.OrdinalIgnoreCase);
    }
    public int CompareTo(object? obj)
    {
        return CompareTo(obj as NameSortPair);
    }
    
    public override string ToString()
    {
        return Value;
    }
}
