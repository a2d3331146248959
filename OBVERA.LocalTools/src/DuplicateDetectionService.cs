/*
 * Groups songs that look like copies of one another by three separate keys: DLC key, arrangement
 * persistent ID, and a cleaned artist;title;album string. Official DLC and RS comp pack songs are
 * left out of every pass. Each key produces DuplicateGroup records that hold the matching songs
 * and three flags from shared helpers, which mark differing tunings, differing pitch shifts and
 * signs of separate builds. FindAllDuplicates runs all three passes over one materialized list, so
 * a song can appear in groups from more than one pass.
 */
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;

namespace OBVERA.LocalTools;

/// <summary>
/// Service for detecting duplicate songs in the library.
/// </summary>
public class DuplicateDetectionService
{
    /// <summary>
    /// Finds duplicates based on DlcKey.
    /// </summary>
    public List<DuplicateGroup> FindDuplicatesByDlcKey(IEnumerable<Song> songs)
    {
        // Keys are compared ignoring case, so "ABC" and "abc" form one group, and groups holding a
        // single song are dropped.
        return FilterSongs(songs)
            .GroupBy(s => s.DlcKey, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g =>
            {
                // Materialized once so the group and the three flag helpers all work on the same
                // list.
                var songList = g.ToList();
                return new DuplicateGroup
                {
                    Type = DuplicateType.DlcKey,
                    Key = g.Key,
                    Songs = songList,
                    HasTuningVariations = DetectTuningVariations(songList),
                    HasPitchVariations = DetectPitchVariations(songList),
                    LikelyDifferentVersions = DetectLikelyDifferentVersions(songList)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Finds duplicates based on the arrangements' PersistentId.
    /// </summary>
    public List<DuplicateGroup> FindDuplicatesByPersistentId(IEnumerable<Song> songs)
    {
        var songList = FilterSongs(songs);

        // Build a dictionary from PersistentId -> List<Song>
        var persistentIdToSongs = new Dictionary<string, List<Song>>(StringComparer.OrdinalIgnoreCase);

        // A song goes into one bag for each distinct persistent ID it carries, so a song with
        // several arrangements can belong to several groups.
        foreach (var song in songList)
        {
            // A song with no arrangement list cannot share an ID, so it is skipped.
            if (song.Arrangements == null) continue;

            foreach (var arr in song.Arrangements)
            {
                if (string.IsNullOrWhiteSpace(arr.PersistentId))
                    continue;

                // Example: if songs A and B each have an arrangement with ID X, bag X becomes [A,
                // B] and forms a group. If song A alone has two arrangements with ID Y, the
                // Contains check keeps bag Y at [A], so no group forms.
                if (!persistentIdToSongs.TryGetValue(arr.PersistentId, out var bag))
                {
                    bag = [];
                    persistentIdToSongs[arr.PersistentId] = bag;
                }

                // Store song once per PersistentId
                if (!bag.Contains(song))
                    bag.Add(song);
            }
        }

        // Only IDs shared by at least two distinct songs become groups.
        return persistentIdToSongs
            .Where(kvp => kvp.Value.Count > 1)
            .Select(kvp =>
            {
                var songs = kvp.Value;
                return new DuplicateGroup
                {
                    Type = DuplicateType.PersistentId,
                    Key = kvp.Key,
                    Songs = songs,
                    HasTuningVariations = DetectTuningVariations(songs),
                    HasPitchVariations = DetectPitchVariations(songs),
                    LikelyDifferentVersions = DetectLikelyDifferentVersions(songs)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Finds duplicates based on normalized ArtistName + Title + AlbumName.
    /// </summary>
    public List<DuplicateGroup> FindDuplicatesByArtistTitleAlbum(IEnumerable<Song> songs)
    {
        return FilterSongs(songs)
            .GroupBy(NormalizeArtistTitleAlbum, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g =>
            {
                var songList = g.ToList();
                return new DuplicateGroup
                {
                    Type = DuplicateType.ArtistTitleAlbum,
                    Key = g.Key,
                    Songs = songList,
                    HasTuningVariations = DetectTuningVariations(songList),
                    HasPitchVariations = DetectPitchVariations(songList),
                    LikelyDifferentVersions = DetectLikelyDifferentVersions(songList)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Finds all duplicates using all detection methods.
    /// </summary>
    public DuplicateResults FindAllDuplicates(IEnumerable<Song> songs, bool includeDisabled = true)
    {
        // Materialized once so all three passes read the same sequence.
        var songList = songs.ToList();

        if (!includeDisabled)
        {
            // Only the exact text "No" excludes a song; any other value, including null, keeps it.
            songList = songList.Where(s => s.Enabled != "No").ToList();
        }

        return new DuplicateResults
        {
            DlcKey = FindDuplicatesByDlcKey(songList),
            PersistentId = FindDuplicatesByPersistentId(songList),
            ArtistTitleAlbum = FindDuplicatesByArtistTitleAlbum(songList)
        };
    }

    // =========================
    // Helper methods
    // =========================

    private static List<Song> FilterSongs(IEnumerable<Song> songs) =>
        songs.Where(s => !s.IsOfficialDlc)
             .Where(s => !s.IsRsCompPack)
             .ToList();

    /// <summary>
    /// Null names become empty before cleaning. With artist "A", title "T" and no album the key is
    /// "A;T;", which still groups with another album-less song that has the same artist and title.
    /// </summary>
    private static string NormalizeArtistTitleAlbum(Song song)
    {
        // Use normalized values for comparison
        var artist = (song.ArtistName?.Value ?? string.Empty).CleanString();
        var title = (song.Title?.Value ?? string.Empty).CleanString();
        var album = (song.AlbumName?.Value ?? string.Empty).CleanString();
        return $"{artist};{title};{album}";
    }

    /// <summary>
    /// Builds one signature per song from its non-Vocals arrangements sorted by name, such as
    /// "Bass:x|Lead:y", and returns true if more than one distinct signature exists. Songs with a
    /// null arrangement list are left out. A song that lacks an arrangement the others have also
    /// gives a different signature.
    /// </summary>
    private static bool DetectTuningVariations(List<Song> songs)
    {
        // A single song cannot vary from itself.
        if (songs.Count < 2) return false;

        // Check if tunings differ between songs on corresponding arrangements
        // (excluding Vocals which don't have tunings)
        var tuningSets = songs
            .Where(s => s.Arrangements != null)
            .Select(s => string.Join("|",
                s.Arrangements
                    .Where(a => !string.Equals(a.ArrangementName, "Vocals", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(a => a.ArrangementName, StringComparer.OrdinalIgnoreCase)
                    .Select(a => $"{a.ArrangementName}:{a.Tuning}")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return tuningSets.Count > 1;
    }

    private static bool DetectPitchVariations(List<Song> songs)
    {
        if (songs.Count < 2) return false;

        // A null pitch shift counts as 0, so null and 0 are not treated as a difference.
        var pitchShifts = songs
            .Select(s => s.PitchShift ?? 0)
            .Distinct()
            .ToList();

        return pitchShifts.Count > 1;
    }

    /// <summary>
    /// Returns true when at least two distinct versions occur, or at least two distinct trimmed,
    /// non-empty package authors (compared ignoring case). Songs with no version or a blank author
    /// add nothing to either check.
    /// </summary>
    private static bool DetectLikelyDifferentVersions(List<Song> songs)
    {
        if (songs.Count < 2) return false;

        // Different version numbers suggest different builds
        var versions = songs
            .Where(s => s.Version != null)
            .Select(s => s.Version!.Value)
            .Distinct()
            .ToList();

        if (versions.Count > 1) return true;

        // Different authors suggest different sources
        var authors = songs
            .Select(s => s.PackageAuthor?.Trim() ?? "")
            .Where(a => !string.IsNullOrEmpty(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (authors.Count > 1) return true;

        return false;
    }
}
