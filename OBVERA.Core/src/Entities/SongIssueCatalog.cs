namespace OBVERA.Core.Entities;

/// <summary>The wording and severity shown for one kind of song issue.</summary>
public sealed record SongIssueInfo(SongIssueType Type, string Title, SongIssueSeverity Severity, string Body = "", bool IsResolvable = false)
{
    public string SeverityLabel => Severity.ToString();
}

/// <summary>
/// The issues the program knows how to describe. A stored issue number with no entry here (from
/// another version) is unknown and left out of counts and chips.
/// </summary>
public static class SongIssueCatalog
{
    private static readonly Dictionary<SongIssueType, SongIssueInfo> Entries = new SongIssueInfo[]
    {
        new(SongIssueType.NoDynamicDifficulty, "No dynamic difficulty", SongIssueSeverity.Warning,
            "The arrangements have one difficulty level, so the game can't adapt them to your playing.", true),
        new(SongIssueType.WrongAppId, "Wrong app ID", SongIssueSeverity.Warning,
            "The package names an app ID the game may not accept.", true),
        new(SongIssueType.MissingShowlights, "No showlights", SongIssueSeverity.Info,
            "The package has no showlights file, so the stage lights stay still."),
        new(SongIssueType.OldToolkit, "Built with an old toolkit", SongIssueSeverity.Warning,
            "The package was built with something other than DLC Builder."),
        new(SongIssueType.InvalidFilename, "File name the game may not load", SongIssueSeverity.Warning,
            "The file name has characters outside plain ASCII, which the game may not load."),
        new(SongIssueType.MissingArtist, "No artist name", SongIssueSeverity.Warning,
            "The manifest gives no artist; Edit song info can set one."),
        new(SongIssueType.MissingTitle, "No song title", SongIssueSeverity.Warning,
            "The manifest gives no title; Edit song info can set one."),
        new(SongIssueType.BrokenBassTuning, "Bass tuning is broken", SongIssueSeverity.Error,
            "The two unused strings of the bass tuning don't follow the four played ones.", true),
        new(SongIssueType.AudioOutOfSync, "Audio out of sync with the notes", SongIssueSeverity.Error,
            "Notes come before the audio can be heard, so they can't be in time with it."),
        new(SongIssueType.LongSilentIntro, "Long silence before the music starts", SongIssueSeverity.Info,
            "The audio is silent for a long time before the music starts."),
    }.ToDictionary(e => e.Type);

    public static bool IsKnown(SongIssueType type) => Entries.ContainsKey(type);

    /// <summary>Throws KeyNotFoundException for an unknown issue; check IsKnown first.</summary>
    public static SongIssueInfo Get(SongIssueType type) => Entries[type];
}
