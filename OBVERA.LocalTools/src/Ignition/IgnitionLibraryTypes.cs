/*
 * Immutable records that carry the results of comparing the local song library with the Ignition
 * catalog: one for an installed song that has a newer remote version, one for a remote song with
 * its local status, and a snapshot that groups lists of these with flags for which parts loaded.
 * Both item records build their Url from IgnitionId through IgnitionLibraryService.CdlcUrl instead
 * of storing it.
 */
using OBVERA.Core.Entities;

namespace OBVERA.LocalTools.Ignition;

/// <summary>An installed song with a newer CDLC version on Ignition.</summary>
public sealed record IgnitionUpdateItem
{
    /// <summary>
    /// Defaults to null with the compiler warning suppressed, so every creator has to set Song in
    /// its initializer.
    /// </summary>
    public Song Song { get; init; } = null!;
    public int IgnitionId { get; init; }
    public string Artist { get; init; } = "";
    public string Title { get; init; } = "";
    public string Charter { get; init; } = "";
    public string LocalVersion { get; init; } = "";
    public string LatestVersion { get; init; } = "";
    public DateTimeOffset? LastUpdated { get; init; }
    public string? AlbumArtUrl { get; init; }
    public CatalogMatchMethod Method { get; init; }
    public int Confidence { get; init; }
    /// <summary>
    /// Only a Confidence of 100 or more skips confirmation; for example, 99 gives true.
    /// </summary>
    public bool NeedsConfirmation => Confidence < 100;
    public UpdateSource Source { get; init; }
    public string Url => IgnitionLibraryService.CdlcUrl(IgnitionId);
}

/// <summary>A song on Ignition, with its local library status.</summary>
public sealed record IgnitionRemoteItem
{
    public int IgnitionId { get; init; }
    public string Artist { get; init; } = "";
    public string Title { get; init; } = "";
    public string Album { get; init; } = "";
    public string Charter { get; init; } = "";
    public string Version { get; init; } = "";
    public string? AlbumArtUrl { get; init; }
    public bool InLibrary { get; init; }
    public Song? LocalSong { get; init; }
    public bool IsSaved { get; init; }
    public bool IsLoved { get; init; }
    public double? Score { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
    public string Url => IgnitionLibraryService.CdlcUrl(IgnitionId);
}

/// <summary>Aggregated Ignition view of your library.</summary>
public sealed record IgnitionLibrarySnapshot
{
    /// <summary>
    /// Each list starts empty rather than null.
    /// </summary>
    public List<IgnitionUpdateItem> Updates { get; init; } = new();
    public List<IgnitionRemoteItem> SavedNotDownloaded { get; init; } = new();
    public List<IgnitionRemoteItem> Recommended { get; init; } = new();
    public List<Song> OnlyInLibrary { get; init; } = new();
    public List<CatalogMatch> Matched { get; init; } = new();
    public bool HasCatalog { get; init; }
    public DateTimeOffset? CatalogSyncedAt { get; init; }
    public bool FavoritesLoaded { get; init; }
    public bool RecommendationsLoaded { get; init; }
    public bool RecommendationsEmpty { get; init; }
    public string? RecommendationsMessage { get; init; }
    /// <summary>
    /// These two are internal, so they are visible only inside this assembly.
    /// </summary>
    internal bool UpdatesIncomplete { get; init; }
    internal int UpdatesNotInLibrary { get; init; }
}
