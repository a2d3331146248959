namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// One plugin as seen locally: catalog entry + installed version + evaluated availability.
/// </summary>
public class PluginCatalogItem
{
    public required PluginCatalogEntry Entry { get; init; }
    public required PluginAvailability Availability { get; init; }

    /// <summary>The release offered for this plugin.</summary>
    public PluginRelease? Release { get; init; }

    /// <summary>Version on disk, when installed (null when not installed).</summary>
    public string? InstalledVersion { get; init; }

    /// <summary>True when an installed build exists but targets another host API.</summary>
    public bool InstalledIsIncompatible { get; init; }

    /// <summary>Recorded refusal cause for this entry.</summary>
    public string? RefusedReason { get; init; }

    /// <summary>The offered version, for UI binding.</summary>
    public string? OfferedVersion => this.Release?.Version;

    /// <summary>Releases newer than the installed version (update changelog); empty without a baseline.</summary>
    public IReadOnlyList<PluginRelease> NewReleases { get; init; } = Array.Empty<PluginRelease>();

    public string DownloadUrl { get; init; } = "";

    /// <summary>
    /// Falls back to the ID without the "OBVERA.Plugins." prefix when the catalog leaves the name
    /// blank.
    /// </summary>
    public string Name =>
        !string.IsNullOrWhiteSpace(this.Entry.Name)
            ? this.Entry.Name
            : this.Entry.Id.Replace("OBVERA.Plugins.", "");

    /// <summary>
    /// Only these two states allow install; everything else, including pending or refused, blocks
    /// it.
    /// </summary>
    public bool CanInstall =>
        this.Availability is PluginAvailability.Available
            or PluginAvailability.UpdateAvailable;

    /// <summary>
    /// Relies on the rule that InstalledVersion is null exactly when the plugin is not on disk.
    /// </summary>
    public bool IsInstalled => this.InstalledVersion != null;
}
