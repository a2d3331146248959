using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Record used for serializing the sync response to CDLCs by the pantry.
/// </summary>
public record IgnitionCdlcSyncPage
{   
    /// <summary>
    /// Information about changed CDLCs to download and create/update.
    /// </summary>
    [JsonPropertyName("data")]
    public List<IgnitionCdlcSync> Data { get; init; } = new();

    /// <summary>
    /// List of IDs for CDLCs in Ignition's database which are to be removed from the user's library.
    /// </summary>
    [JsonPropertyName("deletions")]
    public List<int> Deletions { get; init; } = new();

    /// <summary>
    /// Metadata about the response, including pagination information.
    /// </summary>
    [JsonPropertyName("meta")]
    public IgnitionSyncMeta Meta { get; init; } = null!;
}

/// <summary>
/// Record used for deserializing a CDLC deletion from a Pantry response.
/// </summary>
public record IgnitionCdlcDeletion(
    [property: JsonPropertyName("id")]
    int Id,
    [property: JsonPropertyName("deleted_at")]
    string DeletedAt);

/// <summary>
/// The structure of the JSON response when requesting the open CDLC Deletions.
/// </summary>
public record IgnitionCdlcDeletionsPage
{
    /// <summary>
    /// The deletions returned with this response.
    /// </summary>
    [JsonPropertyName("data")]
    public List<IgnitionCdlcDeletion> Data { get; init; } = new();

    /// <summary>
    /// Metadata about the response, including pagination information.
    /// </summary>
    [JsonPropertyName("meta")]
    public IgnitionSyncMeta Meta { get; init; } = null!;
}

/// <summary>
/// Record used for deserializing a collection's update from the Pantry.
/// </summary>
public record IgnitionCollectionUpdate : IgnitionCDLC
{
    /// <summary>
    /// The user's specified version when deploying this collection.
    /// </summary>
    [JsonPropertyName("collected_version")]
    public string CollectedVersion { get; init; } = null!;

    /// <summary>
    /// The latest version uploaded to the Pantry.
    /// </summary>
    [JsonPropertyName("current_version")]
    public string CurrentVersion { get; init; } = null!;

    /// <summary>
    /// If this collection's update is disabled.
    /// </summary>
    [JsonPropertyName("is_disabled")]
    public bool IsDisabled { get; init; } = false;

    /// <summary>
    /// If this collection's update is abandoned.
    /// </summary>
    [JsonPropertyName("abandoned")]
    public bool Abandoned { get; init; } = false;
}

/// <summary>Outcome of a pane poll, classified from the HTTP status.</summary>
internal sealed record PaneResult<T>(T? Value, PaneStatus Status)
{
    /// <summary>
    /// Classifies an HTTP status: 2xx Ready, 401 SignedOut, 403 NeedsSignIn,
    /// 404 Unavailable, everything else Failed.
    /// </summary>
    internal static PaneStatus StatusFor(int status) => status switch
    {
        >= 200 and < 300 => PaneStatus.Ready,
        401 => PaneStatus.SignedOut,
        403 => PaneStatus.NeedsSignIn,
        404 => PaneStatus.Unavailable,
        _ => PaneStatus.Failed
    };

    /// <summary>
    /// Builds a result with no payload, so Value is default here even when the status classifies as
    /// Ready; callers holding a parsed body must construct the record directly.
    /// </summary>
    public static PaneResult<T> From(int status) => new(default, StatusFor(status));
}

/// <summary>Subject of a report or feed entry (CDLC/Song or WishlistItem).</summary>
internal sealed record IgnitionReportSubject
{
    /// <summary>
    /// The id of the song or wishlist entry itself, not of the report that refers to it.
    /// </summary>
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("title")] public string Title { get; init; } = null!;
    [JsonPropertyName("artist")] public string Artist { get; init; } = null!;
}

/// <summary>A report record (Feed/Reports). Unknown reason values are kept verbatim.</summary>
internal sealed record IgnitionReport
{
    [JsonPropertyName("id")] public int Id { get; init; }
    /// <summary>
    /// At most one of the song and wishlist subjects is expected per report; both are nullable so
    /// either may be absent from the JSON.
    /// </summary>
    [JsonPropertyName("cdlc")] public IgnitionReportSubject? Cdlc { get; init; }
    [JsonPropertyName("wishlist")] public IgnitionReportSubject? Wishlist { get; init; }
    /// <summary>
    /// Kept as a raw string rather than an enum so a reason value the client does not know still
    /// deserializes instead of failing the whole report.
    /// </summary>
    [JsonPropertyName("reason")] public string Reason { get; init; } = null!;
    [JsonPropertyName("explanation")] public string? Explanation { get; init; }
    [JsonPropertyName("url")] public string Url { get; init; } = null!;
    /// <summary>
    /// Nullable so a report missing the timestamp still deserializes; a present value must be an
    /// ISO 8601 date that System.Text.Json can read as a DateTimeOffset.
    /// </summary>
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; init; }
    [JsonPropertyName("closes_at")] public DateTimeOffset? ClosesAt { get; init; }

    /// <summary>
    /// Prefers the song subject: when a report carries both a song and a wishlist entry, the
    /// wishlist entry is ignored, and the result is null only when neither is present.
    /// </summary>
    public IgnitionReportSubject? Subject => Cdlc ?? Wishlist;
}
