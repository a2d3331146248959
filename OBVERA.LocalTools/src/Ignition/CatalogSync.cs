/*
 * Defines the flat catalog entry, the serializable mirror that holds a list of those entries with
 * sync timestamps and a schema number, and records for reporting sync outcomes and progress.
 * CatalogEntry.From converts a sync row into the flat entry form that the mirror's Entries list
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBVERA.LocalTools.Ignition;

public sealed record CatalogEntry
{
    public int Id { get; init; }

    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";

    public int? ArtistId { get; init; }

    public string? Album { get; init; }
    public string? Author { get; init; }

    public int? AuthorId { get; init; }

    public int? Year { get; init; }
    public string? Version { get; init; }
    public string? AlbumArtUrl { get; init; }
    public string? Genres { get; init; }
    public bool IsOfficial { get; init; }
    public bool IsDisabled { get; init; }
    public bool Abandoned { get; init; }
    public bool FilePcBroken { get; init; }

    public string? UpdatedAt { get; init; }

    public string? SyncChangedAt { get; init; }

    /// <summary>
    /// This value is derived from UpdatedAt and kept out of JSON. It is null when UpdatedAt is null
    /// or unparsable, and a time without an offset is read as UTC.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? LastUpdated =>
        DateTimeOffset.TryParse(UpdatedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var d) ? d : null;

    /// <summary>
    /// Artist and author objects are reduced to a name and an id. A missing title or artist name
    /// becomes an empty string. Genre names are joined with ", " (Rock and Pop give "Rock, Pop"),
    /// and a null or empty genre list gives null.
    /// </summary>
    public static CatalogEntry From(IgnitionCdlcSync row) => new()
    {
        Id = row.Id,
        Title = row.Title ?? "",
        Artist = row.Artist?.Name ?? "",
        ArtistId = row.Artist?.Id,
        Album = row.Album,
        Author = row.Author?.Name,
        AuthorId = row.Author?.Id,
        Year = row.Year,
        Version = row.Version,
        AlbumArtUrl = row.AlbumArtUrl,
        Genres = row.Genres is not { Count: > 0 } ? null : string.Join(", ", row.Genres.Select(g => g.Name)),
        IsOfficial = row.IsOfficial,
        IsDisabled = row.IsDisabled,
        Abandoned = row.Abandoned,
        FilePcBroken = row.FilePcBroken,
        UpdatedAt = row.UpdatedAt,
        SyncChangedAt = row.SyncChangedAt,
    };
}

public sealed class CatalogMirror
{
    /// <summary>
    /// A new mirror starts at the same value as CurrentSchema, 2.
    /// </summary>
    public int Schema { get; set; } = 2;
    public const int CurrentSchema = 2;

    public string? ServerTime { get; set; }

    public DateTimeOffset? LastSyncedAt { get; set; }

    public List<CatalogEntry> Entries { get; set; } = new();
}

public sealed record CatalogSyncResult(
    bool FullSync,
    int Added,
    int Updated,
    int Removed,
    int Total,
    DateTimeOffset SyncedAt);

public sealed record CatalogSyncProgress(
    string Stage,
    int Pages,
    int RowsReceived);
