namespace OBVERA.Core;

public class ImportMergeResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    /// <summary>
    /// Counts imports with a known path that changed nothing, including paths shared by several
    /// songs with no DlcKey match.
    /// </summary>
    public int Kept { get; set; }

    /// <summary>Imported entries that were official DLC or had no file path.</summary>
    public int Skipped { get; set; }
}
