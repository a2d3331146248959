using System.Text.Json;
using OBVERA.Core.Utils;

namespace OBVERA.Core.Entities;

/// <summary>
/// The Song Manager's filter choices, kept in AppSettings.SongManagerFilter as JSON.
/// </summary>
public class SongManagerFilterState
{
    public bool OnlyMyCdlc { get; set; }
    public bool ShowOutdatedOnly { get; set; }
    public bool HasLeadOnly { get; set; }
    public bool HasRhythmOnly { get; set; }
    public bool HasBassOnly { get; set; }
    public bool HasVocalsOnly { get; set; }
    public bool SongsWithIssuesOnly { get; set; }
    public bool SongPacksOnly { get; set; }
    public bool DisabledOnly { get; set; }
    public bool HideDisabled { get; set; }
    public bool HideSongPacks { get; set; }
    public bool HideSongsWithoutDD { get; set; }
    public List<TuningFamily>? TuningFamilies { get; set; }
    public List<string>? TagNames { get; set; }
    public short[]? PlayableFromTuning { get; set; }
    public int MinRating { get; set; }
    /// <summary>Top folder under the dlc folder; "" is the dlc folder itself, null is no filter.</summary>
    public string? Folder { get; set; }

    /// <summary>
    /// How many filters are on: each ticked toggle counts one, and so does each set list, tuning,
    /// rating and folder filter however many entries it holds.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int ActiveFilterCount =>
        new[]
        {
            OnlyMyCdlc, ShowOutdatedOnly, HasLeadOnly, HasRhythmOnly, HasBassOnly, HasVocalsOnly,
            SongsWithIssuesOnly, SongPacksOnly, DisabledOnly, HideDisabled, HideSongPacks, HideSongsWithoutDD,
            TuningFamilies is { Count: > 0 },
            TagNames is { Count: > 0 },
            PlayableFromTuning is { Length: > 0 },
            MinRating > 0,
            Folder is not null,
        }.Count(on => on);

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Empty, missing or unreadable text gives a state with every filter off.</summary>
    public static SongManagerFilterState Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new SongManagerFilterState();
        try
        {
            return JsonSerializer.Deserialize<SongManagerFilterState>(json) ?? new SongManagerFilterState();
        }
        catch (JsonException)
        {
            return new SongManagerFilterState();
        }
    }
}
