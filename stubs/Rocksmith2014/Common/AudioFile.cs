// Stand-in for Rocksmith2014.Common: an audio file of a project and its volume.
using System.Collections;

namespace Rocksmith2014.Common;

/// <summary>An audio file path with its volume in dB. Compares by path, then volume.</summary>
public sealed class AudioFile : IStructuralEquatable, IStructuralComparable
{
    public AudioFile(string path, double volume)
    {
        Path = path;
        Volume = volume;
    }

    public string Path { get; }

    public double Volume { get; }

    public int CompareTo(object? other, IComparer comparer)
    {
        var o = (AudioFile)other;
        int c = string.CompareOrdinal(Path, o.Path);
        return c != 0 ? c : comparer.Compare(Volume, o.Volume);
    }

    public bool Equals(object? other, IEqualityComparer comparer) =>
        other is AudioFile o && string.Equals(Path, o.Path) && comparer.Equals(Volume, o.Volume);

    public int GetHashCode(IEqualityComparer comparer) =>
        HashCode.Combine(Path, comparer.GetHashCode(Volume));

    public override bool Equals(object? other) =>
        other is AudioFile o && string.Equals(Path, o.Path) && Volume.Equals(o.Volume);

    public override int GetHashCode() => HashCode.Combine(Path, Volume);
}
