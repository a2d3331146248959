namespace OBVERA.Core.Entities;

/// <summary>The wording and severity shown for one kind of song issue.</summary>
public sealed record SongIssueInfo(SongIssueType Type, string Title, SongIssueSeverity Severity);

/// <summary>
/// The issues the program knows how to describe. A stored issue number with no entry here (from
/// another version) is unknown and left out of counts and chips.
/// </summary>
public static class SongIssueCatalog
{
    private static readonly Dictionary<SongIssueType, SongIssueInfo> Entries = new SongIssueInfo[]
    {
        new(SongIssueType.NoDynamicDifficulty, "No dynamic difficulty", SongIssueSeverity.Warning),
        new(SongIssueType.WrongAppId, "Wrong app ID", SongIssueSeverity.Warning),
        new(SongIssueType.MissingShowlights, "No showlights", SongIssueSeverity.Info),
        new(SongIssueType.OldToolkit, "Built with an old toolkit", SongIssueSeverity.Warning),
        new(SongIssueType.InvalidFilename, "File name the game may not load", SongIssueSeverity.Warning),
        new(SongIssueType.MissingArtist, "No artist name", SongIssueSeverity.Warning),
        new(SongIssueType.MissingTitle, "No song title", SongIssueSeverity.Warning),
        new(SongIssueType.BrokenBassTuning, "Bass tuning is broken", SongIssueSeverity.Error),
        new(SongIssueType.AudioOutOfSync, "Audio out of sync with the notes", SongIssueSeverity.Error),
        new(SongIssueType.LongSilentIntro, "Long silence before the music starts", SongIssueSeverity.Info),
    }.ToDictionary(e => e.Type);

    public static bool IsKnown(SongIssueType type) => Entries.ContainsKey(type);

    /// <summary>Throws KeyNotFoundException for an unknown issue; check IsKnown first.</summary>
    public static SongIssueInfo Get(SongIssueType type) => Entries[type];
}
