using OBVERA.Core.Entities;

namespace OBVERA.Plugins.Duplicates;

internal static class DuplicateSelectionRules
{
    // Newer version first; ties are broken by file date, newest first.
    public static Comparison<Song> NewerByVersion(Func<Song, string?> versionOf) =>
        (a, b) =>
        {
            // Arguments are swapped so the higher version sorts first: "2.1" ranks ahead of "2.0".
            var cmp = CompareVersions(versionOf(b), versionOf(a));
            return cmp != 0 ? cmp : b.FileDate.CompareTo(a.FileDate);
        };

    // Newer file date first; ties are broken by the song version.
    public static int NewerByDate(Song a, Song b)
    {
        int cmp = b.FileDate.CompareTo(a.FileDate);

        return cmp != 0 ? cmp : CompareVersions(Version(b), Version(a));
    }

    /// <summary>
    /// The invariant culture keeps the decimal separator a dot whatever the user's locale.
    /// </summary>
    static string? Version(Song s) => s.Version?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // Dotted-numeric compare: 9.0 == 9.0.0, 9.10 > 9.5, unparseable parts count as 0.
    public static int CompareVersions(string? a, string? b)
    {
        var left = ParseVersion(a);
        var right = ParseVersion(b);

        // The shorter list is padded with zeros, so "9.0" equals "9.0.0" and both equal "9".
        for (int i = 0; i < Math.Max(left.Count, right.Count); i++) {
            long l = i < left.Count ? left[i] : 0;
            long r = i < right.Count ? right[i] : 0;

            if (l != r)
                return l.CompareTo(r);
        }

        return 0;
    }

    static List<long> ParseVersion(string? version)
    {
        var parts = new List<long>();

        // Null or blank gives an empty list, which compares equal to "0" or "0.0".
        if (string.IsNullOrWhiteSpace(version))
            return parts;

        // A leading "v" is dropped and commas count as dots, so "v1,2" parses as 1.2.
        foreach (var part in version.Trim().TrimStart('v', 'V').Replace(',', '.').Split('.')) {
            // Only leading digits count: "10b" gives 10, "rc1" gives 0, and a part too long for a
            // long also gives 0.
            var digits = new string(part.Trim().TakeWhile(char.IsDigit).ToArray());

            parts.Add(digits.Length > 0 && long.TryParse(digits, out long n)
                ? n
                : 0);
        }

        return parts;
    }

    public static HashSet<Song> SelectAllButNewest(
        IEnumerable<IReadOnlyCollection<Song>> groups, Comparison<Song> newerFirst)
    {
        // Reference equality keeps two equal-looking Song objects apart as separate copies.
        var selected = new HashSet<Song>(ReferenceEqualityComparer.Instance);
        // A group with one song has nothing to delete.
        var actionable = groups.Where(g => g.Count > 1).ToList();

        foreach (var group in actionable) {
            // A song listed twice in a group is ranked only once.
            var songs = group.Distinct(ReferenceEqualityComparer.Instance).Cast<Song>().ToList();
            songs.Sort(newerFirst);
            var keeper = songs[0];

            foreach (var song in songs)
                if (!ReferenceEquals(song, keeper) && !IsPackRow(song))
                    selected.Add(song);
        }

        // Guard: never leave a group with nothing to keep. Whatever the ranking,
        // the newest of that group always survives.
        foreach (var group in actionable)
            if (group.All(selected.Contains)) {
                var songs = group.ToList();
                songs.Sort(newerFirst);
                selected.Remove(songs[0]);
            }

        return selected;
    }

    // Pack rows are never selected.
    public static bool IsPackRow(Song song) =>
        song.IsPartOfPack || song.IsSongPack || song.IsSongsPsarc || song.IsRsCompPack;

    // Groups in which every song is selected, leaving nothing to keep.
    public static List<IReadOnlyCollection<Song>> GroupsLeftEmpty(
        IEnumerable<IReadOnlyCollection<Song>> groups, IReadOnlySet<Song> selected) =>
        groups.Where(g => g.Count > 0 && g.All(selected.Contains)).ToList();
}
