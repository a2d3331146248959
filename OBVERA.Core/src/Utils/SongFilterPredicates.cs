/*
 * Decides whether a song passes the song manager's filter state and search text. Apply filters
 * lazily through Matches, which runs each active filter as a rejection check in turn. Only the
 * lead, rhythm and bass flags combine with OR among themselves; everything else must hold
 * together. The small public predicates are shared by Matches and can be called on their own.
 * TopFolder works out which first-level folder under the DLC folder a song's file sits in.
 */
using OBVERA.Core.Entities;

namespace OBVERA.Core.Utils;

public static class SongFilterPredicates
{
    public static IEnumerable<Song> Apply(
        IEnumerable<Song> songs, SongManagerFilterState filter,
        string? charterName = null, string? dlcFolder = null)
        => songs.Where(s => Matches(s, filter, charterName, dlcFolder));

    public static bool Matches(
        Song song, SongManagerFilterState filter,
        string? charterName = null, string? dlcFolder = null)
    {
        // Author comparison is exact and case-sensitive; with no charter name, only songs whose
        // PackageAuthor is also null pass.
        if (filter.OnlyMyCdlc && song.PackageAuthor != charterName)
            return false;

        if (filter.ShowOutdatedOnly && !IsUpdateAvailable(song))
            return false;

        // With lead and bass both checked, a song having either one passes.
        if (filter.HasLeadOnly || filter.HasRhythmOnly || filter.HasBassOnly)
        {
            bool match = (filter.HasLeadOnly && song.HasLead)
                      || (filter.HasRhythmOnly && song.HasRhythm)
                      || (filter.HasBassOnly && song.HasBass);
            if (!match) return false;
        }

        if (filter.HasVocalsOnly && !song.HasVocals) return false;
        if (filter.SongsWithIssuesOnly && !HasIssues(song)) return false;
        if (filter.SongPacksOnly && !song.IsSongPack) return false;

        // Enabled is compared as the text "No". Setting DisabledOnly and HideDisabled together
        // rejects every song.
        if (filter.DisabledOnly && song.Enabled != "No") return false;
        if (filter.HideDisabled && song.Enabled == "No") return false;

        if (filter.HideSongPacks && song.IsSongPack) return false;
        if (filter.HideSongsWithoutDD && song.Dd <= 0) return false;

        // A null or empty selection leaves the tuning, tag and tuning-offset filters off.
        var tuningFamilies = filter.TuningFamilies;
        if (tuningFamilies is { Count: > 0 } && !MatchesTuningFamily(song, tuningFamilies))
            return false;

        var tagNames = filter.TagNames;
        if (tagNames is { Count: > 0 } && !HasAnyTag(song, tagNames))
            return false;

        if (filter.MinRating > 0 && !MeetsMinRating(song, filter.MinRating))
            return false;

        // The bass argument defaults to false, so only guitar arrangements are checked against the
        // chosen tuning.
        var playableFromTuning = filter.PlayableFromTuning;
        if (playableFromTuning is { Length: > 0 } && !PlayableWithoutRetuning(song, playableFromTuning))
            return false;

        // The folder filter is skipped without a DLC folder. A Folder of "" selects files directly
        // in the root, because TopFolder returns "" for them. Files outside the root give null,
        // which never equals a non-null Folder.
        if (filter.Folder is not null
            && !string.IsNullOrEmpty(dlcFolder)
            && !string.Equals(TopFolder(song.FilePath, dlcFolder), filter.Folder, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Plain search looks only at ArtistTitleAlbum; advanced search also checks arrangements,
    /// author, year, path and the status values. The year match is ordinal.
    /// </summary>
    public static bool MatchesSearch(Song song, string criteria, bool advanced)
    {
        if (string.IsNullOrEmpty(criteria))
            return true;

        if (song.ArtistTitleAlbum.Contains(criteria, StringComparison.OrdinalIgnoreCase))
            return true;

        if (!advanced)
            return false;

        return song.ArrangementList.Contains(criteria, StringComparison.OrdinalIgnoreCase)
            || song.PackageAuthor.Contains(criteria, StringComparison.OrdinalIgnoreCase)
            || song.Year.ToString().Contains(criteria)
            || song.FilePath.Contains(criteria, StringComparison.OrdinalIgnoreCase)
            || song.Status.ToString().Contains(criteria, StringComparison.OrdinalIgnoreCase)
            || song.Tagged.ToString().Contains(criteria, StringComparison.OrdinalIgnoreCase)
            || song.RepairStatus.ToString().Contains(criteria, StringComparison.OrdinalIgnoreCase);
    }

    public static bool MatchesTuningFamily(Song song, IReadOnlyCollection<TuningFamily> families)
        => families.Count == 0 || families.Contains(song.TuningFamily);

    public static bool HasAnyTag(Song song, IReadOnlyCollection<string> tagNames)
        => tagNames.Count == 0 || song.TagNames.Any(t => tagNames.Contains(t, StringComparer.OrdinalIgnoreCase));

    public static bool MeetsMinRating(Song song, int minRating)
        => song.Rating >= minRating;

    public static string? TopFolder(string? filePath, string? dlcFolder)
    {
        if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(dlcFolder))
            return null;

        // With root /dlc, /dlc/Rock/a.psarc gives Rock/a.psarc and then Rock, /dlc/a.psarc gives
        // "", and /other/x gives ../other/x and so null. A rooted result, such as another drive on
        // Windows, is also null.
        var relative = Path.GetRelativePath(dlcFolder, filePath);
        if (Path.IsPathRooted(relative)
            || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return null;

        int sep = relative.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        return sep < 0 ? "" : relative[..sep];
    }

    public static bool IsUpdateAvailable(Song song)
        => song.InIgnitionCollection == "Outdated" || song.UpdateAvailable;

    public static bool HasIssues(Song song)
        => song.ActiveIssueCount > 0;

    /// <summary>
    /// True if any non-vocal arrangement of the requested instrument can be played from the given
    /// tuning.
    /// </summary>
    public static bool PlayableWithoutRetuning(Song song, IReadOnlyList<short> tuning, bool bass = false)
        => song.Arrangements.Any(a => !a.IsVocals && TuningCategory.IsBass(a) == bass
                                      && TuningCategory.CanPlayWithoutRetuning(tuning, a.TuningOffsets, bass));
}
