using OBVERA.Core;

namespace OBVERA.LocalTools.Migration;

/// <summary>
/// What one folder of an old install holds.
/// </summary>
public class OldInstallInfo
{
    /// <summary>The folder that was looked at.</summary>
    public string Path { get; init; } = "";

    public bool HasSettings { get; init; }
    public bool HasSongCollection { get; init; }
    public bool HasAudioCache { get; init; }
    public bool HasBackups { get; init; }
    public bool HasProfileBackups { get; init; }

    /// <summary>
    /// Everything else in the folder, which would otherwise move silently.
    /// </summary>
    public int StrayEntryCount { get; init; }
    /// <summary>
    /// Total size of the stray entries counted in StrayEntryCount.
    /// </summary>
    public long StrayBytes { get; init; }

    /// <summary>True when the folder holds anything worth moving.</summary>
    public bool HasAnything =>
        HasSettings || HasSongCollection || HasAudioCache || HasBackups ||
        HasProfileBackups || StrayEntryCount > 0;
}

public class MigrationSummary
{
    public int SettingsCount { get; init; }
    public int SongCount { get; init; }
    public int AudioCacheFiles { get; init; }
    public int BackupFiles { get; init; }

    /// <summary>
    /// Anything else the old install kept in its folder, counted so the
    /// messages can say it came along rather than staying silent about it.
    /// </summary>
    public int StrayEntryCount { get; init; }
    /// <summary>
    /// Total size of the stray entries, reported with the count in the messages.
    /// </summary>
    public long StrayBytes { get; init; }

    /// <summary>
    /// Counts only; Message text alone does not make a summary worth acting on.
    /// </summary>
    public bool HasAnything =>
        SettingsCount > 0 || SongCount > 0 || AudioCacheFiles > 0 || BackupFiles > 0 ||
        StrayEntryCount > 0;
    public string Message { get; init; } = "";
}

public class MoveResult
{
    public int FilesMoved { get; init; }
    /// <summary>
    /// Files left behind in the old folder because the destination already had them.
    /// </summary>
    public int DuplicatesDiscarded { get; init; }
    public int Failed { get; init; }
    /// <summary>
    /// True only when the old folder was deleted after the move.
    /// </summary>
    public bool LegacyFolderRemoved { get; init; }
}

public class SongImportResult
{
    public ImportMergeResult? Merge { get; init; }
    /// <summary>
    /// True when the song import was refused, as opposed to having failed.
    /// </summary>
    public bool Blocked { get; init; }
    public bool Saved { get; init; }
    public string Message { get; init; } = "";
}
