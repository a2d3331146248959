namespace OBVERA.Core.Entities;

/// <summary>
/// What kind of Rocksmith creator project a folder contains.
/// </summary>
public enum CreatorProjectType
{
    /// <summary>Ignition DLC Builder project (.dlcproj).</summary>
    DlcBuilder,

    /// <summary>RS Tool Kit project (project.rs1conf).</summary>
    Legacy,

    /// <summary>Folder only carries .eof files — no companion toolchain.</summary>
    EofOnly
}

/// <summary>
/// One arrangement (or the showlights chart) recorded in a project file.
/// </summary>
/// <param name="Name">Arrangement name as the toolchain spells it (Lead, Rhythm, Bass, Vocals…).</param>
/// <param name="Priority">Toolchain priority flag; non-zero means a companion/alternate path.</param>
/// <param name="XmlFile">Source XML path relative to the project folder, when recorded.</param>
/// <param name="CustomFont">Custom vocals font path relative to the project folder, when recorded.</param>
public record ProjectArrangementInfo(string Name, int Priority = 0, string? XmlFile = null, string? CustomFont = null)
{
    /// <summary>
    /// Both the standard and the Japanese vocals names count as vocals, matched without case.
    /// </summary>
    public bool IsVocals =>
        Name.Equals("Vocals", StringComparison.OrdinalIgnoreCase) ||
        Name.Equals("JVocals", StringComparison.OrdinalIgnoreCase);

    public bool IsJapaneseVocals => Name.Equals("JVocals", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A Rocksmith creator project folder discovered under the user's projects roots.
/// Distinct from a compiled .psarc OBVERA package: this is source, not yet packed.
/// </summary>
public class CreatorProject
{
    public string Artist { get; set; } = "";
    public string SongName { get; set; } = "";
    public string Album { get; set; } = "";
    public int? Year { get; set; }

    public CreatorProjectType ProjectType { get; set; }

    /// <summary>Folder containing the project file and its arrangement XMLs.</summary>
    public string FolderPath { get; set; } = "";

    /// <summary>Value the toolchain stamps into appID (and often dlcName) when this folder was created.</summary>
    public string FolderName { get; set; } = "";

    /// <summary>
    /// Author/collection folder the project lives under, relative to its projects
    /// root; empty when the project sits directly under a root.
    /// </summary>
    public string ArtistFolder { get; set; } = "";

    public bool HasEofProject { get; set; }
    public bool HasDlcBuilderProject { get; set; }
    public bool HasLegacyProject { get; set; }

    public bool HasSongIni { get; set; }
    public bool HasAudio { get; set; }
    public bool HasAlbumArt { get; set; }
    public bool HasLyrics { get; set; }
    public bool HasBuiltPsarc { get; set; }
    public bool HasGuitarProFile { get; set; }
    public bool HasShowlights { get; set; }

    /// <summary>Recorded arrangements, Showlights excluded.</summary>
    public int ArrangementCount => Arrangements.Count(a => !a.Name.Equals("Showlights", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The recorded vocals arrangement with a source XML — preferring the English
    /// "Vocals" arrangement over Japanese "JVocals" when both exist. Null when the
    /// project recorded none.
    /// </summary>
    public ProjectArrangementInfo? VocalsArrangement =>
        Arrangements
            .Where(a => a.IsVocals && !string.IsNullOrWhiteSpace(a.XmlFile))
            .OrderBy(a => a.IsJapaneseVocals ? 1 : 0)
            .FirstOrDefault();

    /// <summary>
    /// The resolved path of the recorded vocals arrangement's XML source, or null
    /// when no vocals XML is recorded.
    /// </summary>
    public string? VocalsXmlPath => ResolvePath(VocalsArrangement?.XmlFile);

    /// <summary>
    /// The resolved path of the vocals arrangement's recorded custom font, or null.
    /// </summary>
    public string? VocalsCustomFontPath => ResolvePath(VocalsArrangement?.CustomFont);

    /// <summary>Relative paths in a project file are relative to the project folder.</summary>
    private string? ResolvePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        // Rooted paths are returned unchanged, and so is a relative path when no folder is known,
        // in which case it stays relative.
        if (Path.IsPathRooted(path) || string.IsNullOrEmpty(FolderPath))
            return path;
        // GetFullPath collapses ".." segments, e.g. "../a.xml" under "C:\p\song" becomes
        // "C:\p\a.xml".
        return Path.GetFullPath(Path.Combine(FolderPath, path));
    }

    /// <summary>True when a vocals arrangement with an XML source is recorded.</summary>
    public bool HasVocalsXml => VocalsXmlPath != null;

    public long FolderSizeBytes { get; set; }
    public DateTime LastModified { get; set; }

    public int? IgnitionCdlcId { get; set; }
    public IgnitionPublishStatus IgnitionStatus { get; set; }
    public string? IgnitionVersion { get; set; }
    public int? IgnitionDownloads { get; set; }
    public int? IgnitionViews { get; set; }

    /// <summary>
    /// Binary units, e.g. 1536 bytes gives "1.5 KB"; only the GB tier shows two decimals.
    /// </summary>
    public string FolderSizeDisplay => FolderSizeBytes switch
    {
        < 1024L => $"{FolderSizeBytes} B",
        < 1024L * 1024 => $"{FolderSizeBytes / 1024.0:F1} KB",
        < 1024L * 1024 * 1024 => $"{FolderSizeBytes / (1024.0 * 1024):F1} MB",
        _ => $"{FolderSizeBytes / (1024.0 * 1024 * 1024):F2} GB"
    };

    /// <summary>
    /// Any positive Priority is tagged "(alt)", e.g. "Lead, Lead(alt), Bass". Showlights are left
    /// out, the same way ArrangementCount leaves them out.
    /// </summary>
    public string ArrangementsDisplay => string.Join(", ",
        Arrangements
            .Where(a => !a.Name.Equals("Showlights", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Priority > 0 ? $"{a.Name}(alt)" : a.Name));

    public string ProjectTypeDisplay => ProjectType switch
    {
        CreatorProjectType.DlcBuilder => "DLC Builder",
        CreatorProjectType.Legacy => "RS Toolkit",
        CreatorProjectType.EofOnly => "EOF",
        _ => "Unknown"
    };

    /// <summary>
    /// Any status not listed here shows as empty text.
    /// </summary>
    public string IgnitionStatusDisplay => IgnitionStatus switch
    {
        IgnitionPublishStatus.Published => "Published",
        IgnitionPublishStatus.Outdated => "Outdated",
        IgnitionPublishStatus.NotPublished => "Not Published",
        _ => ""
    };

    public List<ProjectArrangementInfo> Arrangements { get; set; } = new();

    /// <summary>Guitar tuning names of tuned arrangements, comma separated (from project tuning fields).</summary>
    public string GuitarTuning { get; set; } = "";

    public string BassTuning { get; set; } = "";

    /// <summary>Absolute path of the .eof project file, when HasEofProject.</summary>
    public string? EofFilePath { get; set; }

    /// <summary>Absolute path of the .dlcproj project file, when HasDlcBuilderProject.</summary>
    public string? DlcBuilderFilePath { get; set; }

    /// <summary>Absolute path of the project.rs1conf project file, when HasLegacyProject.</summary>
    public string? LegacyProjectFilePath { get; set; }
}
