/*
 * Immutable record shapes for a JSON-mapped creator, a grouping of favorite lists, and a
 * local-versus-remote collection comparison split into matched, missing and outdated entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// JsonPropertyName maps these positional properties to keys such as avatar_thumb under
/// System.Text.Json; both avatar fields default to null.
/// </summary>
public record IgnitionFavoriteCreator(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("avatar")] string? Avatar = null,
    [property: JsonPropertyName("avatar_thumb")] string? AvatarThumb = null
);

public record IgnitionFavoritesResult
{
    /// <summary>
    /// Each list starts empty, so it reads as empty rather than null when an initializer leaves it
    /// unset.
    /// </summary>
    public List<IgnitionCDLC> Saved { get; init; } = new();
    public List<IgnitionCDLC> Loved { get; init; } = new();
    public List<IgnitionFavoriteArtist> Artists { get; init; } = new();
    public List<IgnitionFavoriteCreator> Creators { get; init; } = new();
}

public record CollectionComparisonResult
{
    /// <summary>
    /// The counts are set separately, so nothing here ties them to list lengths.
    /// </summary>
    public int LocalSongs { get; init; }
    public int IgnitionSongs { get; init; }

    public List<MatchedItem> Matched { get; init; } = new();
    public List<IgnitionCDLC> MissingInLocal { get; init; } = new();
    public List<MissingInIgnitionItem> MissingInIgnition { get; init; } = new();
    public List<OutdatedItem> Outdated { get; init; } = new();

    public bool Truncated { get; init; }
}

public record MatchedItem(
    string Local,
    IgnitionCDLC Ignition,
    bool IsUpToDate,
    string LocalVersion,
    string IgnitionVersion
);

public record MissingInIgnitionItem(
    string FilePath,
    string Artist,
    string Title,
    string Album,
    string Author,
    string Version
);
