using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OBVERA.LocalTools.Ignition;

/// <summary>A named thing a CDLC points at: its artist, its author, a genre.</summary>
public record IgnitionRef(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name
);

/// <summary>
/// One entry of a sync row's tunings list. Nothing reads its fields, so none are bound.
/// </summary>
public record IgnitionTuning;

/// <summary>
/// A CDLC as the search, favourites and collection lists return it. Not sealed:
/// <see cref="IgnitionCollectionUpdate"/> adds the collection's version fields.
/// </summary>
public record IgnitionCDLC
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("title")] public string? Title { get; init; }
    [JsonPropertyName("artist")] public IgnitionRef? Artist { get; init; }
    [JsonPropertyName("album")] public string? Album { get; init; }
    [JsonPropertyName("author")] public IgnitionRef? Author { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("downloads")] public int Downloads { get; init; }
    [JsonPropertyName("views")] public int Views { get; init; }
    [JsonPropertyName("album_art_url")] public string? AlbumArtUrl { get; init; }
    /// <summary>Kept as the raw string; readers parse it when they need a date.</summary>
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; init; }
}

/// <summary>
/// One page of a paged list. A missing last_page or per_page reads as 0, which the walks take as
/// "not stated".
/// </summary>
public record IgnitionPage<T>
{
    [JsonPropertyName("data")] public List<T>? Data { get; init; }
    [JsonPropertyName("last_page")] public int LastPage { get; init; }
    [JsonPropertyName("per_page")] public int PerPage { get; init; }
}

/// <summary>
/// Avatar fields default to null when the JSON omits them; id and name carry no default.
/// </summary>
public record IgnitionFavoriteArtist(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("avatar")] string? Avatar = null,
    [property: JsonPropertyName("avatar_thumb")] string? AvatarThumb = null
);

/// <summary>One entry of the account's notification list.</summary>
public record IgnitionNotification
{
    /// <summary>Ignition's ids are strings.</summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("title")] public string? Title { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("link")] public string? Link { get; init; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; init; }
    /// <summary>Null while the notification is unread.</summary>
    [JsonPropertyName("read_at")] public string? ReadAt { get; init; }
    [JsonPropertyName("group")] public string? Group { get; init; }
    [JsonPropertyName("category")] public string? Category { get; init; }

    [JsonIgnore] public bool IsUnread => ReadAt is null;
}

/// <summary>The notification list with the server's own unread count.</summary>
public record IgnitionNotificationsResponse
{
    [JsonPropertyName("data")] public List<IgnitionNotification> Data { get; init; } = new();
    [JsonPropertyName("unread_count")] public int UnreadCount { get; init; }
}

/// <summary>Answer to toggling a CDLC on the saved list: the state it is in now.</summary>
public record ToggleSaveResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("now_saved")] bool NowSaved
);

/// <summary>Answer to toggling a CDLC on the loved list: the state it is in now.</summary>
public record ToggleLoveResult(
    [property: JsonPropertyName("is_loved")] bool IsLoved
);

/// <summary>A local song whose version is older than the one in the Ignition collection.</summary>
public record OutdatedItem(
    string FilePath,
    IgnitionCDLC Ignition,
    string LocalVersion,
    string IgnitionVersion
);
