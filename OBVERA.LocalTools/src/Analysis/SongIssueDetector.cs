using OBVERA.Core.Entities;
using OBVERA.Core.Utils;

namespace OBVERA.LocalTools.Analysis;

/// <summary>
/// Works out a song's quality issues from what the song holds. The app id is not kept on the song,
/// so a WrongAppId found when the package was read is carried over.
/// </summary>
public class SongIssueDetector
{
    /// <summary>The chart may start this much earlier than the audio before it counts as out of sync.</summary>
    public const double SyncTolerance = 0.5;

    /// <summary>Seconds of silence before the music that count as a long silent intro.</summary>
    public const double LongIntroSeconds = 10;

    /// <summary>Replaces the song's QualityIssues with the issues found now.</summary>
    public void Detect(Song song)
    {
        var issues = new List<SongIssueType>();
        if (!song.IsOfficialDlc)
        {
            var playable = song.Arrangements.Where(a => !a.IsVocals).ToList();
            if (playable.Count > 0 && song.Dd == 0)
                issues.Add(SongIssueType.NoDynamicDifficulty);
            if (song.QualityIssues.Contains(SongIssueType.WrongAppId))
                issues.Add(SongIssueType.WrongAppId);
            if (playable.Count > 0 && !song.HasShowlights)
                issues.Add(SongIssueType.MissingShowlights);
            // Packages built with anything but DLC Builder count as old, as the inbox treats them.
            if (!(song.ToolkitVersion?.Contains("DLC Builder", StringComparison.OrdinalIgnoreCase) ?? false))
                issues.Add(SongIssueType.OldToolkit);
            if (song.FileName.Any(c => c > 127))
                issues.Add(SongIssueType.InvalidFilename);
            if (string.IsNullOrWhiteSpace(song.ArtistName.Value))
                issues.Add(SongIssueType.MissingArtist);
            if (string.IsNullOrWhiteSpace(song.Title.Value))
                issues.Add(SongIssueType.MissingTitle);
            if (playable.Any(a => TuningCategory.IsBass(a) && IsBrokenBassTuning(a.TuningOffsets)))
                issues.Add(SongIssueType.BrokenBassTuning);
        }

        // Notes that come before the audio can be heard can't be in time with it.
        if (song is { LeadingSilence: { } silence, FirstNoteTime: { } firstNote } && firstNote + SyncTolerance < silence)
            issues.Add(SongIssueType.AudioOutOfSync);
        if (song.LeadingSilence >= LongIntroSeconds)
            issues.Add(SongIssueType.LongSilentIntro);

        song.QualityIssues = issues;
    }

    /// <summary>
    /// The two unused strings of a six-string bass tuning should follow the four played ones: the
    /// same value for a standard or drop tuning, and within three semitones of them otherwise.
    /// </summary>
    private static bool IsBrokenBassTuning(short[]? offsets)
    {
        if (offsets is not { Length: 6 })
            return false;
        bool upperEqual = offsets[1] == offsets[2] && offsets[2] == offsets[3];
        if (upperEqual && (offsets[0] == offsets[1] || offsets[0] == offsets[1] - 2))
            return offsets[4] != offsets[1] || offsets[5] != offsets[1];
        int min = offsets[..4].Min(), max = offsets[..4].Max();
        return offsets[4..].Any(o => o < min - 3 || o > max + 3);
    }
}
