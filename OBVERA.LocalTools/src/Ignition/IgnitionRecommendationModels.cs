/*
 * Defines the shape of a recommendations JSON payload. A response holds a list of recommendations,
 * and each one has a score, some reason strings and a nested song entry whose artist and author
 * are IgnitionRef values. Attributes map snake_case JSON keys onto the C# properties.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace OBVERA.LocalTools.Ignition
{
    /// <summary>
    /// The attributes target the properties generated from the positional parameters, so
    /// System.Text.Json uses these snake_case names when reading and writing.
    /// </summary>
    public record IgnitionRecommendationCdlc(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] int Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("title")] string Title,
        [property: System.Text.Json.Serialization.JsonPropertyName("artist")] IgnitionRef Artist,
        [property: System.Text.Json.Serialization.JsonPropertyName("album")] string Album,
        [property: System.Text.Json.Serialization.JsonPropertyName("album_art_url")] string AlbumArtUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("author")] IgnitionRef Author,
        [property: System.Text.Json.Serialization.JsonPropertyName("downloads")] int Downloads,
        [property: System.Text.Json.Serialization.JsonPropertyName("is_saved")] bool IsSaved);

    public record IgnitionRecommendation(
        [property: System.Text.Json.Serialization.JsonPropertyName("cdlc_id")] int CdlcId,
        [property: System.Text.Json.Serialization.JsonPropertyName("score")] double Score,
        [property: System.Text.Json.Serialization.JsonPropertyName("reasons")] List<string> Reasons,
        [property: System.Text.Json.Serialization.JsonPropertyName("cdlc")] IgnitionRecommendationCdlc Cdlc);

    public record IgnitionRecommendationsResponse
    {
        /// <summary>
        /// This starts as an empty list, so a payload without this key still gives a non-null list.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("recommendations")]
        public List<IgnitionRecommendation> Recommendations { get; init; } = new();
        /// <summary>
        /// This is kept as the raw string, with no date parsing done here.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("last_generated_at")]
        public string? LastGeneratedAt { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("error")]
        public string? Error { get; init; }
    }

}
