using OBVERA.Core.Entities;

namespace OBVERA.LocalTools;

/// <summary>What the songs of a duplicate group have in common.</summary>
public enum DuplicateType
{
    DlcKey,
    PersistentId,
    ArtistTitleAlbum
}

/// <summary>Two or more songs that share one key.</summary>
public class DuplicateGroup
{
    public DuplicateType Type { get; init; }
    /// <summary>The shared DLC key, persistent id or cleaned "artist;title;album".</summary>
    public string Key { get; init; } = string.Empty;
    public List<Song> Songs { get; init; } = new();
    public bool HasTuningVariations { get; init; }
    public bool HasPitchVariations { get; init; }
    /// <summary>The songs differ in version or package author.</summary>
    public bool LikelyDifferentVersions { get; init; }
}

/// <summary>The duplicate groups found by each kind of key.</summary>
public class DuplicateResults
{
    public List<DuplicateGroup> DlcKey { get; init; } = new();
    public List<DuplicateGroup> PersistentId { get; init; } = new();
    public List<DuplicateGroup> ArtistTitleAlbum { get; init; } = new();
}
