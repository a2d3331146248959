// Stand-in for the Ignition online catalogue service: the data it serves (CDLCs with their artists,
// authors and versions, one user with favourites, collection, notifications, reports, achievements and
// recommendations, announcements and the plug-in catalogue), read from its data file and changed in
// memory by the requests that record something.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IgnitionServer;

public sealed class NamedRef
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class StandInCdlc
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>Id into <see cref="StandInData.Artists"/>.</summary>
    public int Artist { get; set; }
    public string? Album { get; set; }
    public int? Year { get; set; }
    /// <summary>Id into <see cref="StandInData.Authors"/>.</summary>
    public int Author { get; set; }
    public List<int> Genres { get; set; } = [];
    public List<string> Tunings { get; set; } = [];
    public string Version { get; set; } = "1.0";
    public int Downloads { get; set; }
    public int Views { get; set; }
    public int? DurationSeconds { get; set; }
    public bool IsOfficial { get; set; }
    public bool HasLyrics { get; set; }
    public bool HasLead { get; set; } = true;
    public bool HasRhythm { get; set; } = true;
    public bool HasBass { get; set; } = true;
    public bool IsDisabled { get; set; }
    public bool Abandoned { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>When the sync feed last saw a change; the data file's UpdatedAt until a change lands.</summary>
    public DateTimeOffset? SyncChangedAt { get; set; }
}

public sealed class Deletion
{
    public int Id { get; set; }
    public DateTimeOffset DeletedAt { get; set; }
}

public sealed class CollectedCdlc
{
    public int Id { get; set; }
    /// <summary>The version the user collected.</summary>
    public string Version { get; set; } = "";
}

public sealed class StandInNotification
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Message { get; set; }
    public string? Link { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ReadAt { get; set; }
    public string? Group { get; set; }
    public string? Category { get; set; }
}

public sealed class StandInReport
{
    public int Id { get; set; }
    /// <summary>Id of the reported CDLC.</summary>
    public int Cdlc { get; set; }
    public string Reason { get; set; } = "";
    public string? Explanation { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ClosesAt { get; set; }
}

public sealed class StandInAchievement
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Rarity { get; set; }
    public DateTimeOffset? UnlockedAt { get; set; }
    public bool Unseen { get; set; }
}

public sealed class StandInRecommendation
{
    public int Cdlc { get; set; }
    public double Score { get; set; }
    public List<string> Reasons { get; set; } = [];
}

public sealed class StandInUser
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public int Group { get; set; }
    public string? Groupname { get; set; }
    public string? Title { get; set; }
    public string? Location { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public List<int> Saved { get; set; } = [];
    public List<int> Loved { get; set; } = [];
    /// <summary>Followed artists (ids into Artists) and creators (ids into Authors).</summary>
    public List<int> Artists { get; set; } = [];
    public List<int> Creators { get; set; } = [];
    public List<CollectedCdlc> Collection { get; set; } = [];
    public List<StandInNotification> Notifications { get; set; } = [];
    public List<StandInReport> Reports { get; set; } = [];
    public List<StandInAchievement> Achievements { get; set; } = [];
    public List<StandInRecommendation> Recommendations { get; set; } = [];
}

public sealed class UploadedDiagnostics
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string Description { get; set; } = "";
    public DateTimeOffset ReceivedAt { get; set; }
}

public sealed class StandInData
{
    internal static readonly JsonSerializerOptions FileOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public List<NamedRef> Artists { get; set; } = [];
    public List<NamedRef> Authors { get; set; } = [];
    public List<NamedRef> Genres { get; set; } = [];
    public List<StandInCdlc> Cdlcs { get; set; } = [];
    public List<Deletion> Deleted { get; set; } = [];
    public StandInUser User { get; set; } = new();
    /// <summary>Served as they stand in the file (the client reads these two in camelCase).</summary>
    public JsonArray Announcements { get; set; } = [];
    public JsonObject Plugins { get; set; } = new() { ["schemaVersion"] = 2, ["plugins"] = new JsonArray() };

    /// <summary>Diagnostics bundles received, kept in memory.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<UploadedDiagnostics> Diagnostics { get; } = [];

    /// <summary>Guards every read and change; requests come in on several threads.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Lock Gate { get; } = new();

    public static StandInData Load(string path) =>
        JsonSerializer.Deserialize<StandInData>(File.ReadAllText(path), FileOptions)
        ?? throw new InvalidDataException($"{path} holds no data.");

    public StandInCdlc? Cdlc(int id) => Cdlcs.Find(c => c.Id == id);

    public string ArtistName(int id) => Artists.Find(a => a.Id == id)?.Name ?? "";

    public string AuthorName(int id) => Authors.Find(a => a.Id == id)?.Name ?? "";

    /// <summary>Changes a CDLC the way an upload of a new version does: the sync feed lists it again.</summary>
    public void ChangeCdlc(int id, Action<StandInCdlc> change)
    {
        using (Gate.EnterScope())
        {
            var cdlc = Cdlc(id) ?? throw new KeyNotFoundException($"No CDLC {id}.");
            change(cdlc);
            cdlc.SyncChangedAt = cdlc.UpdatedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Removes a CDLC; the sync feed reports it as a deletion from then on.</summary>
    public void DeleteCdlc(int id)
    {
        using (Gate.EnterScope())
        {
            if (Cdlcs.RemoveAll(c => c.Id == id) > 0)
                Deleted.Add(new Deletion { Id = id, DeletedAt = DateTimeOffset.UtcNow });
        }
    }
}
