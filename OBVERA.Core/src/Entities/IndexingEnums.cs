using System.Xml.Serialization;

namespace OBVERA.Core.Entities;

/// <summary>
/// Stored as a byte, so values must stay within 0 to 255; renumbering an existing member changes
/// how persisted entries read back.
/// </summary>
public enum RepairStatus : byte
{
    NotRepaired = 0, // default value for Entity
    Repaired = 1,
    RepairedDynamicDifficulty = 2,
    RepairedMaxFive = 3,
    RepairedDynamicDifficultyMaxFive = 4,
    OfficialDlc = 5,
    Unknown = 6,
}

/// <summary>
/// None is the implicit default (0), so an unset value reads as None rather than any real status.
/// </summary>
public enum SongDataStatus : byte
{
    None,
    UpToDate,
    OutDated,
    NotFound
}

/// <summary>Severity of a detected song issue</summary>
public enum SongIssueSeverity : byte
{
    None,
    Info,
    Warning,
    Error
}

/// <summary>Kinds of detected song issues</summary>
public enum SongIssueType
{
    NoDynamicDifficulty,
    WrongAppId,
    MissingShowlights,
    OldToolkit,

    /// <summary>
    /// Explicit values leave gaps after 3 and after 7; keep existing numbers fixed so stored issue
    /// types keep their meaning, and add new members at unused values.
    /// </summary>
    InvalidFilename = 5,
    MissingArtist,
    MissingTitle,

    BrokenBassTuning = 11,
    AudioOutOfSync,
    LongSilentIntro
}
/// <summary>
/// Status codes for tracked songs
/// </summary>
public enum IgnitionPublishStatus
{
    Unknown = 0,
    NotPublished = 1,
    Published = 2,
    Outdated = 3
}

/// <summary>
/// XmlEnum maps each member to its digit text, so XML holds "0", "1" or "2" rather than the member
/// names; renaming a member does not change the serialized form.
/// </summary>
public enum SongTaggerStatus : byte
{
    [XmlEnum("0")]
    False = 0,

    [XmlEnum("1")]
    True = 1,

    [XmlEnum("2")]
    OfficialDlc = 2,
}

/// <summary>
/// Order matters: ReplaceKeepBackup is member 0, so an unset rule falls back to replacing with a
/// backup.
/// </summary>
public enum InboxOlderVersionRule
{
    /// <summary>Existing in Library → Replace target (keep backup), else fresh add.</summary>
    ReplaceKeepBackup,
    /// <summary>Always add as a new library entry.</summary>
    KeepBoth,
    /// <summary>Leave the file in the inbox and skip it.</summary>
    Skip,
    /// <summary>Existing in Library → Replace target (no backup).</summary>
    ReplaceNoBackup
}

public enum TagCategory
{
    System,
    User
}
