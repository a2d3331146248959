namespace OBVERA.LocalTools.Ignition;

/// <summary>A single (Ignition ID, version) pair that the user has decided to keep out of CDLC generation.</summary>
public sealed record IgnoredVersion(int IgnitionId, string Version);

/// <summary>
/// Persisted user decisions about Ignition library matches.
/// </summary>
public sealed class IgnitionLibraryState
{
    /// <summary>
    /// (Ignition ID, version) pairs the user has chosen to permanently exclude
    /// from CDLC generation. The same Ignition ID can have multiple entries with
    /// different versions.
    /// </summary>
    public List<IgnoredVersion> IgnoredVersions { get; set; } = new();

    /// <summary>
    /// Filename → Ignition ID mappings the user has explicitly confirmed as
    /// correct.
    /// </summary>
    public Dictionary<string, int> ConfirmedMatches { get; set; } = new();
}
