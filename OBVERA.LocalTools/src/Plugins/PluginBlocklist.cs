using System.Text.Json;
using OBVERA.LocalTools.Ignition;

namespace OBVERA.LocalTools.Plugins;

/// <summary>One rule from the catalog's blocked list: a plugin, or some of its versions, that must not load.</summary>
public sealed class PluginBlock
{
    public string Id { get; set; } = "";

    /// <summary>The versions turned off; an empty list turns off every version.</summary>
    public List<string> Versions { get; set; } = new();

    /// <summary>Why, in words for the user; may be empty.</summary>
    public string? Reason { get; set; }
}

/// <summary>
/// The catalog's block rules, kept in the plugins folder so the startup check has them before any
/// catalog is fetched.
/// </summary>
public static class PluginBlocklist
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static string PathFor(string root) => Path.Combine(root, "blocklist.json");

    /// <summary>The saved rules; none when the file is missing or can't be read.</summary>
    public static IReadOnlyList<PluginBlock> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<PluginBlock>>(File.ReadAllText(path), JsonOptions) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return [];
    }

    /// <summary>Replaces the saved rules. IO failures reach the caller.</summary>
    public static void Save(string path, IReadOnlyList<PluginBlock> blocks)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(blocks, JsonOptions));
    }

    /// <summary>
    /// The first rule that turns off this version of the plugin. Ids match ignoring case; versions
    /// match by value, so "1.2" and "1.2.0" are the same. A rule for listed versions never matches
    /// an unknown (null) version.
    /// </summary>
    public static PluginBlock? Find(IReadOnlyList<PluginBlock> blocks, string id, string? version) =>
        blocks.FirstOrDefault(b => b.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
            && (b.Versions is not { Count: > 0 }
                || version is not null && b.Versions.Any(v => IgnitionCollectionComparer.CompareVersions(v, version) == 0)));
}
