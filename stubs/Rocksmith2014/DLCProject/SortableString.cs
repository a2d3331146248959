// Stand-in for Rocksmith2014.DLCProject: a display value with the value it sorts by.
using System.Collections;

namespace Rocksmith2014.DLCProject;

/// <summary>A value and its sort value. Compares ordinally by value, then sort value.</summary>
public sealed class SortableString : IStructuralEquatable, IStructuralComparable
{
    public SortableString(string value, string sortValue)
    {
        Value = value;
        SortValue = sortValue;
    }

    public string Value { get; }

    public string SortValue { get; }

    public int CompareTo(object? other, IComparer comparer)
    {
        var o = (SortableString)other;
        int c = string.CompareOrdinal(Value, o.Value);
        return c != 0 ? c : string.CompareOrdinal(SortValue, o.SortValue);
    }

    public bool Equals(SortableString other, IEqualityComparer comparer) =>
        other is not null && string.Equals(Value, other.Value) && string.Equals(SortValue, other.SortValue);

    public bool Equals(object? other, IEqualityComparer comparer) => Equals(other as SortableString, comparer);

    public int GetHashCode(IEqualityComparer comparer) => HashCode.Combine(Value, SortValue);
}
