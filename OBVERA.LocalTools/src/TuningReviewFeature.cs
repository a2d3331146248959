/*
 * Holds the data for reviewing bass tuning problems. Each TuningIssue ties one arrangement of a
 * Song to an issue kind, its current tuning, an optional suggested tuning and a Selected flag,
 * while TuningFixResult reports the outcome of fixing a song.
 */
using OBVERA.Core.Entities;

namespace OBVERA.LocalTools;

/// <summary>What is wrong with a bass arrangement's tuning or flags, or that the user edited it.</summary>
public enum TuningIssueType
{
    BrokenStandardBassTuning,
    BrokenDropBassTuning,
    WildErBassTuning,
    ErBassNotBonusRhythm,
    ManualEdit
}

public class TuningIssue
{
    public Song Song { get; init; } = null!;
    public string ArrangementName { get; init; } = string.Empty;
    public string PersistentId { get; init; } = string.Empty;
    public TuningIssueType IssueType { get; init; }
    public short[] CurrentTuning { get; init; } = [];
    /// <summary>
    /// Null when no tuning is suggested, in which case SuggestedTuningDisplay shows "N/A".
    /// </summary>
    public short[]? SuggestedTuning { get; init; }
    public string CurrentTuningName { get; init; } = string.Empty;
    public string? SuggestedTuningName { get; init; }
    public double? SuggestedCentOffset { get; init; }

    /// <summary>
    /// User can toggle this to skip specific fixes
    /// </summary>
    public bool Selected { get; set; } = true;

    /// <summary>
    /// Values are joined with commas and no spaces, so [-2,0,0,0,0,0] becomes "-2,0,0,0,0,0".
    /// </summary>
    public string CurrentTuningDisplay => string.Join(",", CurrentTuning);
    public string SuggestedTuningDisplay => SuggestedTuning != null ? string.Join(",", SuggestedTuning) : "N/A";

    /// <summary>
    /// Any value outside the five declared kinds falls back to a generic text.
    /// </summary>
    public string IssueDescription => IssueType switch
    {
        TuningIssueType.BrokenStandardBassTuning => "Bass strings 5-6 don't match Standard pattern",
        TuningIssueType.BrokenDropBassTuning => "Bass strings 5-6 don't match Drop pattern",
        TuningIssueType.WildErBassTuning => "ER bass has inconsistent/extreme strings 5-6",
        TuningIssueType.ErBassNotBonusRhythm => "ER bass arrangement should be Bonus Rhythm",
        TuningIssueType.ManualEdit => "Tuning edited by hand",
        _ => "Unknown tuning issue"
    };
}

public class TuningFixResult
{
    public Song Song { get; set; } = null!;
    /// <summary>
    /// Success, Failed and Skipped are separate flags, and nothing here keeps them mutually
    /// exclusive.
    /// </summary>
    public bool Success { get; set; }
    public bool Failed { get; set; }
    public bool Skipped { get; set; }
    public int FixCount { get; set; }
    public string Message { get; set; } = string.Empty;
}
