/*
 * JSON-mapped records for the achievements reply from the Ignition API. The reply holds a list of
 * achievement entries plus a count of unseen ones. Each entry carries an id, a name, optional
 * description, icon, rarity and unlock-time fields, and an unseen flag.
 */
using System.Text.Json.Serialization;

namespace OBVERA.LocalTools.Ignition;

/// <summary>Achievement summary returned by the Ignition API.</summary>
internal sealed record IgnitionAchievementsResponse
{
    /// <summary>
    /// Starts as an empty list, so a reply that leaves out the data field still gives a non-null
    /// list.
    /// </summary>
    [JsonPropertyName("data")]
    public List<IgnitionAchievement> Data { get; init; } = new();

    [JsonPropertyName("unseen_count")]
    public int UnseenCount { get; init; }
}

internal sealed record IgnitionAchievement
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("icon_url")]
    public string? IconUrl { get; init; }

    [JsonPropertyName("rarity")]
    public string? Rarity { get; init; }

    /// <summary>
    /// Null when the reply omits the field or sends null for it.
    /// </summary>
    [JsonPropertyName("unlocked_at")]
    public DateTimeOffset? UnlockedAt { get; init; }

    [JsonPropertyName("unseen")]
    public bool Unseen { get; init; }
}
