/*
 * Builds smart lists by filtering songs with rules, picking one arrangement per song, then
 * ordering and capping the result. Match splits the rules into song-level and arrangement-level
 * groups. It keeps the first passing song per DlcKey and pairs it with its lowest-sorting
 * non-vocal arrangement. Evaluate chains Match, Order and Take in that order. The remaining
 * helpers classify arrangements, turn mastery into a percentage and format how long ago something
 * was played.
 */
using System.Globalization;
using OBVERA.Core.Entities;

namespace OBVERA.Core.Utils;

public static class SmartListRules
{
    public const int MaxSongsPerList = 500;
    public const int DefaultLimit = 30;

    public static List<SmartListMatch> Match(
        IEnumerable<Song> songs, IReadOnlyList<SmartRule> rules, DateTime now,
        Func<Song, int>? ratingOf = null, Func<Song, IReadOnlyList<string>>? tagsOf = null,
        SmartListOrder order = SmartListOrder.LowestMasteryFirst)
    {
        // Callers may pass their own rating and tag sources; without them the song's own Rating
        // and TagNames are read.
        ratingOf ??= s => s.Rating;
        tagsOf ??= s => s.TagNames;
        var songRules = rules.Where(r => !r.IsArrangementRule).ToList();
        var arrRules = rules.Where(r => r.IsArrangementRule).ToList();
        // A key is recorded only after a song produces a match, so a later song with the same key
        // (compared case-insensitively) can still match if an earlier one failed the rules.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<SmartListMatch>();
        foreach (Song song in songs)
        {
            if (string.IsNullOrWhiteSpace(song.DlcKey) || seen.Contains(song.DlcKey)) continue;
            if (!songRules.All(r => SongPasses(song, r, ratingOf, tagsOf))) continue;

            // The winner is the lowest SortKey: the lowest mastery, or for LeastRecentlyPlayed a
            // never-played arrangement first. Random order also picks by mastery here, since
            // SortKey treats every order except LeastRecentlyPlayed that way.
            Arrangement? best = song.Arrangements
                .Where(a => !a.IsVocals && arrRules.All(r => ArrangementPasses(a, r, now)))
                .OrderBy(a => SortKey(a, order))
                .FirstOrDefault();
            // Songs where every non-vocal arrangement fails the arrangement rules are dropped and
            // their key stays free.
            if (best == null) continue;

            seen.Add(song.DlcKey);
            results.Add(new SmartListMatch(song, best));
        }
        return results;
    }

    public static List<SmartListMatch> Evaluate(
        IEnumerable<Song> songs, IReadOnlyList<SmartRule> rules, SmartListOrder order,
        int limit, DateTime now, Func<Song, int>? ratingOf = null,
        Func<Song, IReadOnlyList<string>>? tagsOf = null, Random? random = null)
        => Take(Order(Match(songs, rules, now, ratingOf, tagsOf, order), order, random), limit);

    public static List<SmartListMatch> Order(
        IEnumerable<SmartListMatch> matches, SmartListOrder order,
        Random? random = null)
    {
        // Fisher–Yates shuffle of a copy; passing a seeded Random makes the order repeatable.
        if (order == SmartListOrder.Random)
        {
            var shuffled = matches.ToList();
            Random rng = random ?? Random.Shared;
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
            }
            return shuffled;
        }
        // Ties on the sort key fall back to artist, then title, both case-insensitive.
        return matches
            .OrderBy(m => SortKey(m.Arrangement, order))
            .ThenBy(m => m.Song.ArtistName.Value, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.Song.Title.Value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static List<SmartListMatch> Take(IEnumerable<SmartListMatch> matches, int limit)
        => matches.Take(ClampLimit(limit)).ToList();

    /// <summary>
    /// A limit of 0 becomes 1 and 1000 becomes 500, so a non-empty match set always yields at least
    /// one song.
    /// </summary>
    public static int ClampLimit(int limit) => Math.Clamp(limit, 1, MaxSongsPerList);

    /// <summary>
    /// Rule types not listed here pass. The mastery range includes both ends. LastPlayed with
    /// MoreThan counts never-played arrangements as matching, and without it excludes them. Both
    /// day comparisons are strict, so with Days = 30 an arrangement played exactly 30 days ago
    /// fails either way.
    /// </summary>
    public static bool ArrangementPasses(Arrangement arr, SmartRule rule, DateTime now)
        => rule switch
        {
            ArrangementIsRule r   => PartOf(arr) == r.Part,
            TuningFamilyRule r    => TuningCategory.Classify(arr) == r.Family,
            PlaysFromRule r       => TuningCategory.CanPlayWithoutRetuning(r.Tuning, arr.TuningOffsets, TuningCategory.IsBass(arr)),
            MasteryBetweenRule r  => MasteryPercent(arr) >= r.MinPercent && MasteryPercent(arr) <= r.MaxPercent,
            LastPlayedRule r      => r.MoreThan
                                        ? !arr.LastPlayed.HasValue || (now - arr.LastPlayed.Value).TotalDays > r.Days
                                        : arr.LastPlayed.HasValue && (now - arr.LastPlayed.Value).TotalDays < r.Days,
            PlaysAtLeastRule r    => arr.PlayCount >= r.Plays,
            _                     => true,
        };

    /// <summary>
    /// Tag rules trim the rule's tag and compare case-insensitively; unlisted rule types pass.
    /// </summary>
    private static bool SongPasses(Song song, SmartRule rule, Func<Song, int> ratingOf, Func<Song, IReadOnlyList<string>> tagsOf)
        => rule switch
        {
            RatingAtLeastRule r => ratingOf(song) >= r.Rating,
            TagIsRule r         => tagsOf(song).Contains(r.Tag.Trim(), StringComparer.OrdinalIgnoreCase),
            _                   => true,
        };

    /// <summary>
    /// Only badge letters L, R and B map to a part; any other letter gives null.
    /// </summary>
    public static ArrangementPart? PartOf(Arrangement arr) => arr.BadgeLetter switch
    {
        "L" => ArrangementPart.Lead,
        "R" => ArrangementPart.Rhythm,
        "B" => ArrangementPart.Bass,
        _   => null,
    };

    /// <summary>
    /// Missing mastery counts as 0. Rounding to six places absorbs floating error: 0.29 × 100 is
    /// 28.999999999999996 as a double and rounds to 29, so a bound of 29 still matches.
    /// </summary>
    public static double MasteryPercent(Arrangement arr)
        => Math.Round((arr.Mastery ?? 0) * 100.0, 6);

    /// <summary>
    /// Never-played arrangements get long.MinValue ticks and sort ahead of every played one.
    /// </summary>
    private static double SortKey(Arrangement arr, SmartListOrder order)
        => order == SmartListOrder.LeastRecentlyPlayed
            ? arr.LastPlayed?.Ticks ?? long.MinValue
            : arr.Mastery ?? 0;

    /// <summary>
    /// Thresholds in days: under 1 gives "Today" (future times too, since their span is negative),
    /// under 2 "Yesterday", then whole days up to 13. Weeks apply from 14 to 59 days (45 days gives
    /// "6 weeks ago"). Months, counted as 30 days, apply up to 364 days. After that, years of 365
    /// days: 365 gives "1 year ago".
    /// </summary>
    public static string Ago(DateTime? when, DateTime now)
    {
        string Plural(int n, string unit) => n == 1 ? $"1 {unit} ago" : $"{n} {unit}s ago";

        if (when == null) return "Never";
        double days = (now - when.Value).TotalDays;
        if (days < 1) return "Today";
        if (days < 2) return "Yesterday";
        if (days < 14) return $"{(int)days} days ago";
        if (days < 60) return Plural((int)(days / 7.0), "week");
        if (days < 365) return Plural((int)(days / 30.0), "month");
        return Plural((int)(days / 365.0), "year");
    }

    /// <summary>
    /// Each entry pairs a tuning name with six per-string offsets, listed in a fixed string order.
    /// </summary>
    public static IReadOnlyList<(string Name, short[] Offsets)> CommonTunings { get; } =
    [
        ("E Standard",  new short[] { 0,  0,  0,  0,  0,  0 }),
        ("Eb Standard", new short[] {-1, -1, -1, -1, -1, -1 }),
        ("D Standard",  new short[] {-2, -2, -2, -2, -2, -2 }),
        ("C# Standard", new short[] {-3, -3, -3, -3, -3, -3 }),
        ("C Standard",  new short[] {-4, -4, -4, -4, -4, -4 }),
        ("Drop D",      new short[] {-2,  0,  0,  0,  0,  0 }),
        ("Drop C#",     new short[] {-3, -1, -1, -1, -1, -1 }),
        ("Drop C",      new short[] {-4, -2, -2, -2, -2, -2 }),
        ("Drop B",      new short[] {-5, -3, -3, -3, -3, -3 }),
        ("Open G",      new short[] {-2, -2,  0,  0,  0, -2 }),
        ("Open D",      new short[] {-2,  0,  0, -1, -2, -2 }),
        ("DADGAD",      new short[] {-2,  0,  0,  0, -2, -2 }),
    ];
}
