namespace OBVERA.LocalTools.PsarcTools;

/// <summary>Entry names in a package, without the SDK dependency.</summary>
internal static class PsarcEntryNames
{
    /// <summary>
    /// Manifests are either JSON (per arrangement) or HSAN (the package's list).
    /// </summary>
    public static bool IsManifest(string entryName)
        => entryName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
        || entryName.EndsWith(".hsan", StringComparison.OrdinalIgnoreCase);

}
