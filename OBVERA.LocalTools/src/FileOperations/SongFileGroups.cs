using OBVERA.Core.Entities;

namespace OBVERA.LocalTools.FileOperations;

public static class SongFileGroups
{
    /// <summary>Rows in the order they are in the library, so the groups look like the library.</summary>
    public static List<SongFileGroup> Plan(IReadOnlyList<Song> selection, IReadOnlyList<Song> library)
    {
        var groups = new List<SongFileGroup>();

        // Songs with no file path are left out. Groups follow the order in which each file first
        // appears in the selection.
        foreach (var g in selection.Where(s => !string.IsNullOrEmpty(s.FilePath)).GroupBy(s => s.FilePath!, StringComparer.OrdinalIgnoreCase))
        {
            var selected = g.ToList();
            // One pass takes every row of the file, selected or not.
            var rows = library.Where(s => string.Equals(s.FilePath, g.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            // Selected songs missing from the library are appended after the library rows, each
            // once as judged by Song's equality.
            foreach (var s in selected) if (!rows.Contains(s)) rows.Add(s);
            groups.Add(new SongFileGroup { FilePath = g.Key, Rows = rows, SelectedRows = selected });
        }

        return groups;
    }
}

/// <summary>A PSARC the task touches, the rows it touches in it, and which of those rows were picked.</summary>
public sealed class SongFileGroup
{
    public required string FilePath { get; init; }
    public string FileName => Path.GetFileName(FilePath);
    public required List<Song> Rows { get; init; }
    public required List<Song> SelectedRows { get; init; }
}
