using OBVERA.Core.Entities;

namespace OBVERA.LocalTools.Tags;

/// <summary>
/// A tag on a song: a system tag built from the song's own data, or a user tag the user made.
/// </summary>
public class Tag
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public TagCategory Category { get; set; }
    /// <summary>What the tag says something about, e.g. "platform", "tuning" or "user".</summary>
    public string Group { get; set; } = string.Empty;
    /// <summary>Colour as #AARRGGBB.</summary>
    public string Color { get; set; } = string.Empty;
    public string? Icon { get; set; }
}

/// <summary>What tagStore.json holds: the user tags and which songs carry them.</summary>
public class TagStore
{
    public List<Tag> UserTags { get; set; } = new();
    /// <summary>Tag ids by song DLC key.</summary>
    public Dictionary<string, List<string>> SongTagAssignments { get; set; } = new();
}

/// <summary>A user tag and the number of songs it is assigned to.</summary>
public sealed record TagUsage(Tag Tag, int SongCount);

/// <summary>Ids of the system tags that are built from a value rather than listed.</summary>
public static class SystemTags
{
    /// <summary>The id of the tag for one song issue, e.g. "sys:issue:wrongappid".</summary>
    public static string IssueTag(SongIssueType issue) => "sys:issue:" + issue.ToString().ToLowerInvariant();
}
