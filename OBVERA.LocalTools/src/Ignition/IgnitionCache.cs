/*
 * Declares init-only records that System.Text.Json fills from snake_case JSON keys through
 * JsonPropertyName: IgnitionCdlcSync holds one synced entry, and IgnitionSyncMeta holds cursor,
 * server time, page size and truncation fields. No parsing or validation happens here; values stay
 * as received.
 */
namespace OBVERA.LocalTools.Ignition;

using System.Text.Json.Serialization;

/// <summary>
/// Record equality compares the List properties by reference, so two entries with identical list
/// contents still compare unequal unless they share the same list instances.
/// </summary>
public record IgnitionCdlcSync
{
    /// <summary>
    /// A missing "id" key leaves Id at 0, and a JSON null for this or any non-nullable bool or int
    /// property makes deserialization throw.
    /// </summary>
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("title")] public string? Title { get; init; }
    [JsonPropertyName("artist")] public IgnitionRef? Artist { get; init; }
    [JsonPropertyName("album")] public string? Album { get; init; }
    /// <summary>
    /// Nullable, so an absent or null year stays null and is not confused with 0.
    /// </summary>
    [JsonPropertyName("year")] public int? Year { get; init; }
    [JsonPropertyName("author")] public IgnitionRef? Author { get; init; }
    [JsonPropertyName("grouped_project_id")] public int? GroupedProjectId { get; init; }
    /// <summary>
    /// The initializer gives an empty list when the key is absent, but an explicit JSON null
    /// replaces it with null, so callers must still null-check.
    /// </summary>
    [JsonPropertyName("featured_artists")] public List<IgnitionRef>? FeaturedArtists { get; init; } = new();
    [JsonPropertyName("collaborating_artists")] public List<IgnitionRef>? CollaboratingArtists { get; init; } = new();
    [JsonPropertyName("genres")] public List<IgnitionRef>? Genres { get; init; } = new();
    [JsonPropertyName("subgenres")] public List<IgnitionRef>? Subgenres { get; init; } = new();
    [JsonPropertyName("tunings")] public List<IgnitionTuning>? Tunings { get; init; } = new();
    /// <summary>
    /// Kept as the raw string next to DurationSeconds; the two are not reconciled here.
    /// </summary>
    [JsonPropertyName("duration")] public string? Duration { get; init; }
    [JsonPropertyName("duration_seconds")] public int? DurationSeconds { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("audio_type")] public string? AudioType { get; init; }
    [JsonPropertyName("is_official")] public bool IsOfficial { get; init; }
    [JsonPropertyName("downloads")] public int Downloads { get; init; }
    [JsonPropertyName("has_lyrics")] public bool HasLyrics { get; init; }
    [JsonPropertyName("has_lead")] public bool HasLead { get; init; }
    [JsonPropertyName("has_rhythm")] public bool HasRhythm { get; init; }
    [JsonPropertyName("has_bass")] public bool HasBass { get; init; }
    [JsonPropertyName("has_bonus_arrangements")] public bool HasBonusArrangements { get; init; }
    [JsonPropertyName("has_alternate_arrangements")] public bool HasAlternateArrangements { get; init; }
    [JsonPropertyName("file_pc")] public bool FilePc { get; init; }
    [JsonPropertyName("file_mac")] public bool FileMac { get; init; }
    [JsonPropertyName("file_pc_broken")] public bool FilePcBroken { get; init; }
    [JsonPropertyName("file_mac_broken")] public bool FileMacBroken { get; init; }
    [JsonPropertyName("album_art_url")] public string? AlbumArtUrl { get; init; }
    [JsonPropertyName("is_disabled")] public bool IsDisabled { get; init; }
    [JsonPropertyName("abandoned")] public bool Abandoned { get; init; }
    /// <summary>
    /// Timestamps stay strings, so comparing them correctly depends on their format.
    /// </summary>
    [JsonPropertyName("created_at")] public string? CreatedAt { get; init; }
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; init; }
    [JsonPropertyName("sync_changed_at")] public string? SyncChangedAt { get; init; }
}

public record IgnitionSyncMeta
{
    /// <summary>
    /// Null when the key is missing or null.
    /// </summary>
    [JsonPropertyName("next_cursor")] public string? NextCursor { get; init; }
    [JsonPropertyName("server_time")] public string? ServerTime { get; init; }
    [JsonPropertyName("per_page")] public int PerPage { get; init; }
    [JsonPropertyName("deletions_truncated")] public bool DeletionsTruncated { get; init; }
}
