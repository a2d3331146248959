/*
 * Computes the display text and sort order for the song table's derived columns from Song fields.
 * Text picks a column's value by its header key, and SongColumnTextConverter calls it with the
 * converter parameter as that key. SortKeys maps headers to typed keys, which KeyComparer compares
 * and AttachSorting assigns to matching grid columns. Folder depends on DlcFolder being set
 * beforehand; with its default empty root it returns the absolute directory.
 */
using System.Collections;
using System.Globalization;
using Avalonia.Controls;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;

namespace OBVERA.Plugins.SongManager;
// Cell texts and sort keys of the song table's computed columns.
internal static class SongColumns
{
    public static int? Year(Song s) => s.Year > 0 ? s.Year : null;

    /// <summary>
    /// Rounds to the nearest second, so 209.6 s gives 210; a missing or non-positive length gives
    /// null.
    /// </summary>
    public static int? LengthSeconds(Song s) => s.AudioFileLength is { } t && t > TimeSpan.Zero
        ? (int)Math.Round(t.TotalSeconds)
        : null;

    /// <summary>
    /// Callers pass positive seconds: 210 gives "3:30" and 3725 gives "1:02:05".
    /// </summary>
    public static string FormatLength(int seconds) => seconds < 3600
        ? $"{seconds / 60}:{seconds % 60:00}"
        : $"{seconds / 3600}:{seconds % 3600 / 60:00}:{seconds % 60:00}";

    /// <summary>
    /// Max over nullable doubles returns null when nothing passes the filter, so a song with no
    /// arrangements or no positive difficulty shows an empty cell.
    /// </summary>
    public static double? Difficulty(Song s) => s.Arrangements
        .Select(a => a.SongDifficulty)
        .Where(d => d is > 0)
        .Max();

    // Folder of the song relative to the DLC root; falls back to the absolute directory
    // when the song is outside the root.
    public static Func<string> DlcFolder { get; set; } = () => string.Empty;

    public static string Folder(Song s)
    {
        // A path with no directory part has no folder to show.
        var dir = Path.GetDirectoryName(s.FilePath);
        if (string.IsNullOrEmpty(dir)) return string.Empty;
        var root = DlcFolder();
        if (string.IsNullOrEmpty(root)) return dir;
        // With root C:\dlc and a file in C:\dlc\rock, rel is "rock"; a file directly in the root
        // gives ".", which is shown as empty.
        var rel = Path.GetRelativePath(root, dir);
        // A rooted result or one starting with ".." means the song lies outside the root, so the
        // absolute directory is used instead.
        return rel == "."
            ? string.Empty
            : !Path.IsPathRooted(rel)
              && !rel.StartsWith("..", StringComparison.Ordinal) ? rel : dir;
    }

    public static string Pack(Song s) => s.IsPartOfPack ? $"Pack ({s.PackSongCount})" : string.Empty;

    public static string Showlights(Song s) => s.HasShowlights ? "Yes" : string.Empty;

    // The latest Ignition version when one is recorded, otherwise a generic mark.
    public static string UpdateText(Song s) => s.IsUpdateAvailable()
        ? string.IsNullOrEmpty(s.LatestIgnitionVersion) ? "Update" : $"v{s.LatestIgnitionVersion}"
        : string.Empty;

    /// <summary>
    /// The key is the column header; any other header gives an empty cell.
    /// </summary>
    public static string Text(Song s, string key) => key switch
    {
        "Year" => Year(s)?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        "Length" => LengthSeconds(s) is { } l ? FormatLength(l) : string.Empty,
        "DD level" => s.Dd > 0 ? s.Dd.ToString(CultureInfo.InvariantCulture) : string.Empty,
        "Difficulty" => Difficulty(s)?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty,
        "Song pack" => Pack(s),
        "Folder" => Folder(s),
        "Showlights" => Showlights(s),
        "Update available" => UpdateText(s),
        _ => string.Empty,
    };

    // Numeric keys sort numeric (the cell text is a converter, not a bound string).
    private static readonly Dictionary<string, Func<Song, IComparable?>> SortKeys = new()
    {
        ["Arrangements"] = s => s.Arrangements.Count <= 0
            ? null
            : ((int Count, string Initials))(s.Arrangements.Count, s.ArrangementsInitials),
        ["Year"] = s => Year(s),
        ["Length"] = s => LengthSeconds(s),
        ["Play count"] = s => s.PlayCount,
        ["DD level"] = s => s.Dd <= 0 ? null : s.Dd,
        ["Difficulty"] = s => Difficulty(s),
        ["Folder"] = s => Folder(s),
        ["Song pack"] = s => s.IsPartOfPack ? s.PackSongCount : null,
        ["Showlights"] = s => s.HasShowlights ? 1 : null,
        ["Update available"] = s => s.IsUpdateAvailable() ? 1 : null,
    };

    public static IEnumerable<string> SortedHeaders => SortKeys.Keys;

    /// <summary>
    /// Headers without a sort key get null, so the grid's own sorting applies to them.
    /// </summary>
    public static IComparer? ComparerFor(string header) => SortKeys.TryGetValue(header, out var key)
        ? new KeyComparer(key)
        : null;

    public static void AttachSorting(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            // Columns whose header is not a string are skipped.
            if (column.Header is string header && ComparerFor(header) is { } cmp)
                column.CustomSortComparer = cmp;
        }
    }

    private sealed class KeyComparer(Func<Song, IComparable?> key) : IComparer
    {
        public int Compare(object? x, object? y)
        {
            var a = x is Song sx ? key(sx) : null;
            var b = y is Song sy ? key(sy) : null;
            // Two songs that both lack a value compare as equal.
            if (a is null && b is null) return 0;
            if (a is null) return 1; // unknown values sort after known ones
            if (b is null) return -1;
            // Strings such as Folder compare ordinally, ignoring case. Other keys use their own
            // CompareTo, which works because each header's key function produces one value type;
            // Arrangements tuples compare by count first, then by initials.
            return a is string sa && b is string sb
                ? string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase)
                : a.CompareTo(b);
        }
    }
}

// Binds the cell text to a header key, so the DataGrid columns stay data-driven.
internal sealed class SongColumnTextConverter : Avalonia.Data.Converters.IValueConverter
{
    public static readonly SongColumnTextConverter Instance = new();

    /// <summary>
    /// The binding's parameter carries the header key that Text switches on.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Song s && parameter is string key ? SongColumns.Text(s, key) : string.Empty;

    /// <summary>
    /// The columns only display text, so converting back is not supported.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
