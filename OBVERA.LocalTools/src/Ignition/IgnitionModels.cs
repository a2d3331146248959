/*
 * Records that System.Text.Json binds to snake_case user JSON through JsonPropertyName attributes.
 * IgnitionUser holds an IgnitionUserStats under the "stats" key and adds one computed property
 * that turns its role flags into a display colour.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Every counter has a zero default, so building this in code needs no arguments, and a missing
/// count reads as 0 rather than failing.
/// </summary>
public record IgnitionUserStats(
    [property: JsonPropertyName("uploads")] int Uploads = 0,
    [property: JsonPropertyName("comments")] int Comments = 0,
    [property: JsonPropertyName("saved")] int Saved = 0,
    [property: JsonPropertyName("loved")] int Loved = 0,
    [property: JsonPropertyName("collected")] int Collected = 0,
    [property: JsonPropertyName("setlists")] int Setlists = 0,
    [property: JsonPropertyName("following_artists")] int FollowingArtists = 0,
    [property: JsonPropertyName("following_creators")] int FollowingCreators = 0,
    [property: JsonPropertyName("followers")] int Followers = 0
);

/// <summary>
/// Only Id and Name lack defaults, so code that constructs a user must pass both. Gear stays a raw
/// JsonElement whose shape is not read here, and Stats stays null when "stats" is absent.
/// </summary>
public record IgnitionUser(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("email")] string? Email = null,
    [property: JsonPropertyName("avatar")] string? Avatar = null,
    [property: JsonPropertyName("avatar_thumb")] string? AvatarThumb = null,
    [property: JsonPropertyName("cover_photo")] string? CoverPhoto = null,
    [property: JsonPropertyName("group")] int Group = 0,
    [property: JsonPropertyName("groupname")] string? GroupName = null,
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("location")] string? Location = null,
    [property: JsonPropertyName("steam")] string? Steam = null,
    [property: JsonPropertyName("twitch")] string? Twitch = null,
    [property: JsonPropertyName("discord")] string? Discord = null,
    [property: JsonPropertyName("twitter")] string? Twitter = null,
    [property: JsonPropertyName("website_url")] string? WebsiteUrl = null,
    [property: JsonPropertyName("gear")] JsonElement? Gear = null,
    [property: JsonPropertyName("is_admin")] bool IsAdmin = false,
    [property: JsonPropertyName("is_mod")] bool IsMod = false,
    [property: JsonPropertyName("is_dev")] bool IsDev = false,
    [property: JsonPropertyName("is_online")] bool IsOnline = false,
    [property: JsonPropertyName("last_visited")] string? LastVisited = null,
    [property: JsonPropertyName("created_at")] string? CreatedAt = null,
    [property: JsonPropertyName("stats")] IgnitionUserStats? Stats = null
) {
    // The flags are checked in order admin, mod, dev, so the first true one wins. A user with both
    // IsMod and IsDev set gets "#FFE91E63". With no flag set, the last value is the fallback.
    // Values use #AARRGGBB form with an opaque alpha.
    public string GroupColor => 
        IsAdmin ? "#FFE53935" : 
        IsMod ? "#FFE91E63" : 
        IsDev ? "#FFFF9800" : 
        "#FF4CAF50";
}
