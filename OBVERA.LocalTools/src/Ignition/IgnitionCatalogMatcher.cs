using System.Text.RegularExpressions;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;

namespace OBVERA.LocalTools.Ignition;

/// <summary>One local song's verdict: the Ignition catalog entry it is, and whether that
/// entry offers a newer version. <see cref="Entry"/> is null when nothing clears the threshold.</summary>
public sealed record CatalogMatch
{
    public required Song Song { get; init; }

    public CatalogEntry? Entry { get; init; }

    public CatalogMatchMethod Method { get; init; } = CatalogMatchMethod.None;

    /// <summary>Percentage, 100 = id match or decisive artist+title equality.</summary>
    public int Confidence { get; init; }

    /// <summary>The best local version string the song offers.</summary>
    public string? LocalVersion { get; init; }

    /// <summary>Ignition's version string is strictly newer than <see cref="LocalVersion"/>.</summary>
    public bool UpdateAvailable { get; init; }

    public bool IsMatched => Entry is not null;

    /// <summary>Matched, but below full confidence: the user should confirm the pairing.</summary>
    public bool NeedsConfirmation => IsMatched && Confidence < 100;

    // Forwarded convenience accessors for the view layer's bindings.
    public int? CatalogId => Entry?.Id;

    public string? LatestVersion => Entry?.Version;

    public string? Charter => Entry?.Author;

    public DateTimeOffset? LastUpdated => Entry?.LastUpdated;
}

/// <summary>
/// Matches local songs to rows of Ignition's DLC catalog.
///
/// Matching is by Ignition id when one is known, else by artist + title: normalized
/// equality first, then a weighted edit-distance similarity over the same normalized
/// fields (artist 40%, title 60%). Artist and title indexes serve as blocking keys,
/// so only a small candidate set is scored per song.
/// <para/>
/// The catalog is not unique per artist+title; such buckets go through
/// <see cref="PickBest"/>.
/// </summary>
public sealed partial class IgnitionCatalogMatcher
{
    public const int DefaultThreshold = 85;

    private const double ArtistWeight = 0.4;
    private const double TitleWeight = 0.6;

    private readonly Dictionary<int, CatalogEntry> _byId = new();
    private readonly Dictionary<string, List<CatalogEntry>> _byArtistTitle = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<CatalogEntry>> _byArtist = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<CatalogEntry>> _byTitle = new(StringComparer.Ordinal);
    private readonly Dictionary<char, List<string>> _artistsByFirstChar = new();
    private readonly Dictionary<int, (string Artist, string Title, string BareTitle)> _keys = new();

    public IgnitionCatalogMatcher(IEnumerable<CatalogEntry> catalog, int threshold = DefaultThreshold)
    {
        // Clamping keeps a threshold of 0 or less from accepting every fuzzy pairing.
        Threshold = Math.Clamp(threshold, 1, 100);

        foreach (CatalogEntry entry in catalog)
        {
            // With duplicate ids, the last row wins in the id and key maps, while the name indexes
            // keep every row.
            _byId[entry.Id] = entry;

            string artist = Clean(entry.Artist);
            string title = Clean(entry.Title);
            string bare = Clean(BareTitle(entry.Title));
            _keys[entry.Id] = (artist, title, bare);

            // The key is built even when artist or title is empty. Match never looks those keys
            // up, because it returns early on an empty side.
            Add(_byArtistTitle, artist + "|" + title, entry);
            // Add returns true only for the first row of an artist, so each distinct artist is
            // listed once under its first character.
            if (artist.Length > 0 && Add(_byArtist, artist, entry))
            {
                if (!_artistsByFirstChar.TryGetValue(artist[0], out List<string>? artists))
                {
                    _artistsByFirstChar[artist[0]] = artists = [];
                }

                artists.Add(artist);
            }

            if (title.Length > 0)
            {
                Add(_byTitle, title, entry);
            }
            // The bare title is indexed as a second title key only when it differs, so "Song
            // (Live)" is also found under "song".
            if (bare.Length > 0 && bare != title)
            {
                Add(_byTitle, bare, entry);
            }
        }
    }

    /// <summary>The confidence cutoff below which a fuzzy pairing counts as a miss.</summary>
    public int Threshold { get; }

    public int Count => _byId.Count;

    /// <summary>Direct catalog row by Ignition id.</summary>
    public CatalogEntry? Find(int id) => _byId.GetValueOrDefault(id);

    /// <summary>
    /// Matches a whole collection in one pass. <paramref name="knownIdsByDlcKey"/> are ids
    /// the caller already resolved out of band.
    /// </summary>
    public List<CatalogMatch> MatchAll(
        IEnumerable<Song> songs,
        IReadOnlyDictionary<string, int>? knownIdsByDlcKey = null)
        => songs.Select(s => Match(s, knownIdsByDlcKey?.GetValueOrDefault(s.DlcKey ?? ""))).ToList();

    public CatalogMatch Match(Song song, int? knownId = null)
    {
        string? localVersion = IgnitionCollectionComparer.BestLocalVersion(song);

        // 1. The song already carries an Ignition id, or the caller knows one.
        int? id = song.IgnitionId > 0 ? song.IgnitionId : knownId;
        // An id that is absent from the catalog falls through to name matching instead of failing.
        if (id is > 0 && _byId.TryGetValue(id.Value, out CatalogEntry? byId))
        {
            return Result(byId, CatalogMatchMethod.Id, 100, song, localVersion);
        }

        string artist = Clean(song.ArtistName?.Value);
        string title = Clean(song.Title?.Value);
        // Without both artist and title there is nothing to block or score on. This also
        // guarantees artist[0] exists in Candidates.
        if (artist.Length == 0 || title.Length == 0)
        {
            return Result(null, CatalogMatchMethod.None, 0, song, localVersion);
        }

        // 2. Normalized-equality index: many rows per key when the catalog holds duplicates;
        // a decisive pick scores 100, any other pick 90.
        if (_byArtistTitle.TryGetValue(artist + "|" + title, out List<CatalogEntry>? bucket))
        {
            (CatalogEntry pick, bool decisive) = PickBest(bucket, song);
            // The confidence is 90, not 100, when the bucket had no single author agreement, so
            // NeedsConfirmation stays true.
            return Result(pick, CatalogMatchMethod.Exact, decisive ? 100 : 90, song, localVersion);
        }

        // 3. Fuzzy similarity over the blocking candidate set.
        string bare = Clean(BareTitle(song.Title?.Value));
        CatalogEntry? best = null;
        int bestScore = 0;
        foreach (CatalogEntry entry in Candidates(artist, title, bare))
        {
            (string cArtist, string cTitle, string cBareTitle) = _keys[entry.Id];
            int score = Score(artist, title, bare, (cArtist, cTitle, cBareTitle));
            // On equal scores, the better Rank wins. The first candidate met keeps its place when
            // ranks also tie.
            if (score > bestScore || (score == bestScore && best is not null &&
                Rank(entry, song) > Rank(best, song)))
            {
                bestScore = score;
                best = entry;
            }
        }

        // A fuzzy pairing is capped below 100, so it always asks for confirmation.
        return bestScore >= Threshold
            ? Result(best, CatalogMatchMethod.Fuzzy, Math.Min(bestScore, 99), song, localVersion)
            : Result(null, CatalogMatchMethod.None, 0, song, localVersion);
    }

    /// <summary>Similarity percentage (0-100) between two already cleaned strings,
    /// based on the Levenshtein distance relative to the longer one.</summary>
    public static int Similarity(string a, string b)
    {
        // An empty side scores 0, even against another empty string.
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }
        if (a == b)
        {
            return 100;
        }

        int[] prev = new int[b.Length + 1];
        int[] curr = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++)
        {
            prev[j] = j;
        }

        for (int i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Each cell takes the cheapest of insertion, deletion and substitution. Only two
                // rows are kept, so memory is O(|b|).
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }

            (prev, curr) = (curr, prev);
        }

        // After the final swap, prev holds the last computed row.
        int distance = prev[b.Length];
        // Example: "kitten" against "sitting" has distance 3 over length 7, so the score is
        // round(100 × 4/7) = 57.
        return (int)Math.Round(100.0 * (1 - (double)distance / Math.Max(a.Length, b.Length)));
    }

    /// <summary>Whether an Ignition version string is newer than a local one; an empty
    /// side is never newer.</summary>
    public static bool IsNewer(string? catalogVersion, string? localVersion) =>
        !string.IsNullOrWhiteSpace(catalogVersion) &&
        !string.IsNullOrWhiteSpace(localVersion) &&
        IgnitionCollectionComparer.CompareVersions(catalogVersion, localVersion) > 0;

    /// <summary>
    /// Null and whitespace collapse to "", so callers can test Length == 0.
    /// </summary>
    internal static string Clean(string? s) => string.IsNullOrWhiteSpace(s) ? "" : s.CleanString();

    /// <summary>Title with bracketed/parenthesized parts removed, so "Song (Live)"
    /// and "Song" block together.</summary>
    internal static string BareTitle(string? title) =>
        string.IsNullOrEmpty(title) ? "" : BracketRegex().Replace(title, " ").Trim();

    private static int Score(string artist, string title, string bareTitle,
        (string Artist, string Title, string BareTitle) keys)
    {
        int artistScore = Similarity(artist, keys.Artist);
        int titleScore = Similarity(title, keys.Title);
        // A bare-title hit scores 3 points below the same full-title hit.
        int bareScore = Similarity(bareTitle, keys.BareTitle) - 3;
        // Example: artist 100 and title 80 give 0.4 × 100 + 0.6 × 80 = 88, which passes the
        // default threshold of 85.
        return (int)Math.Round(ArtistWeight * artistScore + TitleWeight * Math.Max(titleScore, bareScore));
    }

    /// <summary>Blocking: catalog entries whose artist starts with the same character and
    /// has similarity >= 70 with this song's artist, plus entries sharing its title or
    /// bare title.</summary>
    private IEnumerable<CatalogEntry> Candidates(string artist, string title, string bareTitle)
    {
        var seen = new HashSet<int>();

        // Blocking on the first character means an artist whose first letter differs is reached
        // only through a title key.
        if (_artistsByFirstChar.TryGetValue(artist[0], out List<string>? artists))
        {
            foreach (string catalogArtist in artists)
            {
                // Lengths too far apart cannot reach the similarity cutoff; skip them
                // before computing the distance.
                if (Math.Abs(catalogArtist.Length - artist.Length) >
                    Math.Max(catalogArtist.Length, artist.Length) * 0.3)
                {
                    continue;
                }

                if (catalogArtist == artist || Similarity(catalogArtist, artist) >= 70)
                {
                    foreach (CatalogEntry entry in _byArtist[catalogArtist])
                    {
                        // The shared seen set keeps a row reached by both artist and title from
                        // being scored twice.
                        if (seen.Add(entry.Id))
                        {
                            yield return entry;
                        }
                    }
                }
            }
        }

        foreach (string key in new[] { title, bareTitle })
        {
            if (key.Length > 0 && _byTitle.TryGetValue(key, out List<CatalogEntry>? entries))
            {
                foreach (CatalogEntry entry in entries)
                {
                    if (seen.Add(entry.Id))
                    {
                        yield return entry;
                    }
                }
            }
        }
    }

    /// <summary>Picks from an artist+title bucket: the row whose author matches the
    /// song's package author if exactly one does (decisive), else the best-ranked row
    /// (<see cref="Rank"/>, ties to the newest UpdatedAt) with decisive=false so the UI
    /// asks for confirmation.</summary>
    private static (CatalogEntry Pick, bool Decisive) PickBest(List<CatalogEntry> candidates, Song song)
    {
        List<CatalogEntry> sameCharter = candidates
            .Where(c => SameCharter(song.PackageAuthor, c.Author))
            .ToList();
        // Two or more author matches are not decisive, so they fall through to ranking.
        if (sameCharter.Count == 1)
        {
            return (sameCharter[0], true);
        }

        // A single row is returned without ranking, but it is still not decisive.
        if (candidates.Count == 1)
        {
            return (candidates[0], false);
        }

        CatalogEntry pick = candidates
            .OrderByDescending(c => Rank(c, song))
            .ThenByDescending(c => c.UpdatedAt)
            .First();
        return (pick, false);
    }

    /// <summary>Author comparison over cleaned strings: equality, containment when the
    /// shorter side has at least 3 characters, or similarity >= 80 when both have at
    /// least 5. An empty side is never a match.</summary>
    internal static bool SameCharter(string? localAuthor, string? ignitionAuthor)
    {
        string a = Clean(localAuthor);
        string b = Clean(ignitionAuthor);
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }

        if (a == b)
        {
            return true;
        }

        // Containment needs at least 3 characters on the shorter side, so one- or two-letter names
        // do not match inside longer ones.
        if (Math.Min(a.Length, b.Length) >= 3 &&
            (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal)))
        {
            return true;
        }

        return Math.Min(a.Length, b.Length) >= 5 && Similarity(a, b) >= 80;
    }

    /// <summary>Ranking of a catalog entry for a song: not disabled (+4), author agreeing
    /// with the package author (+2), same album (+1).</summary>
    private static int Rank(CatalogEntry entry, Song song)
    {
        int rank = 0;
        // The not-disabled bonus of 4 outweighs author (2) plus album (1), so an enabled row
        // always outranks a disabled one.
        if (!entry.IsDisabled)
        {
            rank += 4;
        }

        if (SameCharter(song.PackageAuthor, entry.Author))
        {
            rank += 2;
        }

        string album = Clean(song.AlbumName?.Value);
        if (album.Length > 0 && Clean(entry.Album) == album)
        {
            rank += 1;
        }

        return rank;
    }

    private static CatalogMatch Result(CatalogEntry? entry, CatalogMatchMethod method, int confidence,
        Song song, string? localVersion) =>
        new()
        {
            Song = song,
            Entry = entry,
            Method = entry is null ? CatalogMatchMethod.None : method,
            Confidence = entry is null ? 0 : confidence,
            LocalVersion = localVersion,
            UpdateAvailable = entry is not null && IsNewer(entry.Version, localVersion),
        };

    private static bool Add(Dictionary<string, List<CatalogEntry>> map, string key, CatalogEntry entry)
    {
        if (map.TryGetValue(key, out List<CatalogEntry>? list))
        {
            list.Add(entry);
            // The return value is true only when the key is new. The constructor relies on this to
            // list each artist once.
            return false;
        }

        map[key] = [entry];
        return true;
    }

    /// <summary>
    /// The regex removes one bracketed group and the whitespace before it. "(" may close with "]",
    /// and nested brackets are not handled.
    /// </summary>
    [GeneratedRegex(@"\s*[\(\[][^\)\]]*[\)\]]")]
    private static partial Regex BracketRegex();
}
