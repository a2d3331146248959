namespace OBVERA.LocalTools;

/// <summary>
/// What ProfileService reads from a profile: its lists, stats and custom tones. Serialised as
/// JSON to the local profile cache.
/// </summary>
public class ProfileData
{
    public ulong ProfileId { get; set; }
    /// <summary>The profile's JSON as it was read.</summary>
    public string? RawJson { get; set; }
    public List<string> Favorites { get; set; } = new();
    public List<string> SongList1 { get; set; } = new();
    public List<string> SongList2 { get; set; } = new();
    public List<string> SongList3 { get; set; } = new();
    public List<string> SongList4 { get; set; } = new();
    public List<string> SongList5 { get; set; } = new();
    public List<string> SongList6 { get; set; } = new();
    public ProfileStats Stats { get; set; } = new();
    public List<ProfileCustomTone> CustomTones { get; set; } = new();
    /// <summary>Guitarcade high scores keyed by game title.</summary>
    public Dictionary<string, double> GuitarcadeScores { get; set; } = new();
}

public class ProfileCustomTone
{
    public string Name { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
}

/// <summary>The favourites list and the six song lists of a profile.</summary>
public enum ProfileListType
{
    Favorites,
    SongList1,
    SongList2,
    SongList3,
    SongList4,
    SongList5,
    SongList6
}

/// <summary>How a song list write into a profile ended.</summary>
public enum SongListWriteResult
{
    Succeeded,
    GameRunning,
    BackupFailed,
    ReadFailed,
    SaveFailed
}
