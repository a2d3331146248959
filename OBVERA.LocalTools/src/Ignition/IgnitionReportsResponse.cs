using System.Text.Json.Serialization;

namespace OBVERA.LocalTools.Ignition;

/// <summary>User reports returned by the Ignition API.</summary>
internal sealed record IgnitionReportsResponse
{
    /// <summary>
    /// Defaults to an empty list when the field is absent.
    /// </summary>
    [JsonPropertyName("data")]
    public List<IgnitionReport> Data { get; init; } = new();

    [JsonPropertyName("open_count")]
    public int OpenCount { get; init; }
}
