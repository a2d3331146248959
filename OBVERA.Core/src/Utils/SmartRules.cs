using OBVERA.Core.Entities;

namespace OBVERA.Core.Utils;

/// <summary>
/// A single composable filter predicate for a Smart Playlist rule tree.
/// </summary>
public abstract record SmartRule
{
    /// <summary>False for song-context rules that must not filter arrangements.</summary>
    public virtual bool IsArrangementRule => true;
}

/// <summary>Matches arrangements of the given part type.</summary>
public sealed record ArrangementIsRule(ArrangementPart Part) : SmartRule;

/// <summary>Matches arrangements in the given tuning family.</summary>
public sealed record TuningFamilyRule(TuningFamily Family) : SmartRule;

/// <summary>Matches arrangements played from the specified tuning (by name and string values).</summary>
public sealed record PlaysFromRule(string TuningName, short[] Tuning) : SmartRule;

/// <summary>Matches arrangements within a mastery progress range (inclusive).</summary>
public sealed record MasteryBetweenRule(double MinPercent, double MaxPercent) : SmartRule;

/// <summary>Matches song when it was last played more than (or less than) <c>Days</c> ago.</summary>
public sealed record LastPlayedRule(bool MoreThan, int Days) : SmartRule;

/// <summary>Matches song when its total play count is at least <c>Plays</c>.</summary>
public sealed record PlaysAtLeastRule(int Plays) : SmartRule;

/// <summary>Matches song when its rating is at least <c>Rating</c>.</summary>
public sealed record RatingAtLeastRule(int Rating) : SmartRule
{
    /// <summary>
    /// Rating belongs to the song, so applying it to arrangements would filter every arrangement of
    /// a song the same way.
    /// </summary>
    public override bool IsArrangementRule => false;
}

/// <summary>Matches song when it has the given tag.</summary>
public sealed record TagIsRule(string Tag) : SmartRule
{
    /// <summary>
    /// Tags are song-level; like the rating rule, this is excluded from arrangement filtering.
    /// </summary>
    public override bool IsArrangementRule => false;
}

/// <summary>
/// Pairs a matching song with one of its arrangements.
/// </summary>
public sealed record SmartListMatch(Song Song, Arrangement Arrangement);
