namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// One concrete plugin build from the catalog. Entries written as version+file
/// deserialize as a single synthesized release; versions[] entries are full records.
/// </summary>
public class PluginRelease
{
    public string Version { get; set; } = "";
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string? MinAppVersion { get; set; }
    public int? ApiVersion { get; set; }

    public string? Released { get; set; }

    /// <summary>Release notes for this build.</summary>
    public string? Notes { get; set; }

    public string? DownloadUrl { get; set; }
}

public class PluginCatalogEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";

    /// <summary>Intended audience of the entry.</summary>
    public string? Audience { get; set; }

    // Legacy flat shape (v1): id/version/file/sha256/size/minAppVersion.
    public string? Version { get; set; }
    public string? File { get; set; }
    public string? Sha256 { get; set; }
    public long Size { get; set; }
    public string? MinAppVersion { get; set; }

    // v2 shape: release list.
    public List<PluginRelease> Versions { get; set; } = new();

    /// <summary>Every offerable release — flat shape first, then versions[].</summary>
    internal IEnumerable<PluginRelease> AllReleases()
    {
        // A flat entry is offered only when it has both version and file and versions[] does not
        // already list that version, so no release appears twice.
        if (!string.IsNullOrWhiteSpace(this.Version)
            && !string.IsNullOrWhiteSpace(this.File)
            && this.Versions.All(v => v.Version != this.Version))
        {
            // Synthesized releases carry no API version, date, notes or download URL.
            yield return new PluginRelease
            {
                Version = this.Version,
                File = this.File,
                Sha256 = this.Sha256 ?? "",
                Size = this.Size,
                MinAppVersion = this.MinAppVersion
            };
        }

        // versions[] entries are yielded as stored, with no sorting or deduplication among
        // themselves.
        foreach (var release in this.Versions)
        {
            yield return release;
        }
    }
}

/// <summary>
/// Root of the catalog document; new catalogs default to schema 2.
/// </summary>
public class PluginCatalog
{
    /// <summary>1 = flat entries; 2 = entries with versions[].</summary>
    public int SchemaVersion { get; set; } = 2;

    public List<PluginCatalogEntry> Plugins { get; set; } = new();

    /// <summary>Per-plugin block rules.</summary>
    public List<PluginBlock> Blocked { get; set; } = new();
}
