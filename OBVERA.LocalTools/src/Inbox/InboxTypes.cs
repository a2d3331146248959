using OBVERA.Core;

namespace OBVERA.LocalTools.Inbox;

/// <summary>The stage an inbox item is at.</summary>
public enum InboxStage { Check, NeedsDecision, Repair, File, Done, Failed }

/// <summary>How one stage of an inbox item went.</summary>
public enum InboxStageState { Pending, Running, Done, Failed, Skipped }

/// <summary>How an inbox item ended; None while it is under way.</summary>
public enum InboxOutcome
{
    None,
    Filed,
    Replaced,
    KeptBoth,
    DroppedIdentical,
    AlreadyInLibrary,
    Quarantined,
    Skipped,
    Failed,
    /// <summary>A replace the user took back.</summary>
    Undone
}

/// <summary>The user's answer for a download that clashes with a library file.</summary>
public enum InboxDecision { Skip, KeepBoth, ReplaceArchiveOld }

/// <summary>Where the inbox puts files that don't go into the dlc folder.</summary>
public sealed class InboxFolders
{
    /// <summary>Older versions replaced by a download, tagged .org.</summary>
    public string Archive { get; init; } = Path.Combine(Constants.WorkFolder, "Inbox", "Archive");
    /// <summary>Downloads that can't be read.</summary>
    public string Quarantine { get; init; } = Path.Combine(Constants.WorkFolder, "Inbox", "Quarantine");
    /// <summary>Downloads the library already has, tagged .dup.</summary>
    public string Duplicates { get; init; } = Constants.DuplicatesFolder;
}
