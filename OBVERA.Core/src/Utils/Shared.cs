using Microsoft.Extensions.Logging;
using System;

namespace OBVERA.Core.Utils;

/// <summary>
/// Random is the only order with no tie-break rules; the other two end with a random step, so equal
/// entries can come out in a different order on each run.
/// </summary>
public enum SmartListOrder
{
    /// <summary>
    /// Lowest mastery first, then oldest time played, then by random
    /// </summary>
    LowestMasteryFirst,

    /// <summary>
    /// Least recently played first, then lowest mastery, then by random
    /// </summary>
    LeastRecentlyPlayed,
    Random
}


/// <summary>
/// Broad tuning category, serialized by name
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<TuningFamily>))]
public enum TuningFamily
{
    Unknown,

    Standard,

    Drop,

    Alternate,

    Custom
}
