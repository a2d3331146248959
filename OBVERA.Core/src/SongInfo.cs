using System.Text.Json.Serialization;
using OBVERA.Core.Entities;

namespace OBVERA.Core;

/// <summary>
/// The songs-info file: the song cache's data version and every song.
/// </summary>
public class SongInfo
{
    /// <summary>The version of the song data layout the file was written with.</summary>
    public string SongDataVersion { get; set; } = string.Empty;
    /// <summary>Null (missing from the file) marks the file as unreadable.</summary>
    public List<Song>? Songs { get; set; }
}

/// <summary>Null values are left out of the file; they read back as null.</summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SongInfo))]
public partial class SongInfoJsonContext : JsonSerializerContext;
