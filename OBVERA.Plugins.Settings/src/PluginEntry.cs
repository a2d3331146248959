using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using OBVERA.LocalTools.Plugins;
using OBVERA.UserInterface;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// One row in the Plugins list. Lives here, not in LocalTools, because the checkbox binding
/// needs CommunityToolkit.Mvvm, which LocalTools doesn't reference.
/// </summary>
public partial class PluginEntry : ObservableObject
{
    public required IPlugin Plugin { get; init; }
    public required bool IsBuiltIn { get; init; }

    /// <summary>False for the core tabs, which would make the config unusable if switched off.</summary>
    public bool CanToggle => Plugin.Label is not ("Settings" or "Song Manager" or "Plugins");

    /// <summary>The plugin assembly's name, "" when it has none.</summary>
    public string Id => Plugin.GetType().Assembly.GetName().Name ?? "";
    public string Version => Plugin.Version;
    public string Description => Plugin.Description;
    public StreamGeometry? Icon => Plugin.Icon;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private int _displayOrder;

    /// <summary>Marked for removal, takes effect on the next restart.</summary>
    public bool IsRemoved { get; set; }

    /// <summary>
    /// Every property derived from the catalog item is re-raised here, since none of them are
    /// stored and the view would otherwise keep showing the old values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate), nameof(UpdateLabel), nameof(Notes), nameof(HasNotes), nameof(BlockedText), nameof(IsBlocked))]
    private PluginCatalogItem? _catalog;

    /// <summary>
    /// Once set, the update button and the remove action both go away until the restart, so one
    /// entry can't queue a second change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate), nameof(CanRemove))]
    private bool _restartPending;

    public bool HasUpdate => !RestartPending && Catalog?.Availability == PluginAvailability.UpdateAvailable;

    /// <summary>
    /// What happens at the next startup when this plugin is sitting in the refusal list.
    /// </summary>
    public string? BlockedText => Catalog?.Availability == PluginAvailability.Blocked
        ? Capitalize(Catalog.RefusedReason ?? "turned off by CalbeTor") + ". It won't load after a restart."
        : null;

    /// <summary>
    /// Blocked state follows BlockedText, which is null for anything other than Blocked.
    /// </summary>
    public bool IsBlocked => BlockedText is not null;

    /// <summary>
    /// Only the first character changes, so "turned off by CalbeTor" becomes "Turned off by
    /// CalbeTor"; an empty reason passes through unchanged.
    /// </summary>
    internal static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    public string UpdateLabel => $"Update to {Catalog?.OfferedVersion}";

    /// <summary>
    /// A built-in isn't loaded from the plugins folder,
    /// so there's nothing on disk to remove; an entry that's already gone can't be removed again.
    /// </summary>
    public bool CanRemove => !IsBuiltIn && !RestartPending;

    public string Notes => PluginNotes.Format(Catalog?.NewReleases);
    /// <summary>
    /// Notes are only shown alongside an available update; with RestartPending set, HasUpdate is
    /// false and the notes hide too.
    /// </summary>
    public bool HasNotes => HasUpdate && Notes.Length > 0;
}

/// <summary>
/// One plugin in the catalog, for the Available list.
/// Not a PluginEntry (that needs a loaded IPlugin), hence the separate type.
/// </summary>
public class CatalogRow(PluginCatalogItem item, bool restartPending) : ObservableObject
{
    public PluginCatalogItem Item { get; } = item;
    public bool RestartPending { get; } = restartPending;

    public string Name => Item.Name;
    public string Description => Item.Entry.Description;

    /// <summary>
    /// With no offered version, the row falls back to the first listed release, then the entry's
    /// own version, then "".
    /// </summary>
    public string Version => Item.OfferedVersion ?? PluginNotes.AllReleasesVersion(Item.Entry);
    /// <summary>What changed between the version installed and the one offered.</summary>
    public string Notes => PluginNotes.Format(Item.NewReleases);
    public bool HasNotes => Notes.Length > 0;

    /// <summary>Disabled once an install has gone in, until the restart that loads it.</summary>
    public bool CanInstall => !RestartPending && Item.CanInstall;

    /// <summary>"Update" when there's an installed copy to replace.</summary>
    public string ActionLabel => Item.InstalledIsIncompatible ? "Update" : "Install";

    /// <summary>Why this row can't be installed. Empty when it can.</summary>
    public string Status => RestartPending ? "Restart OBVERA to finish"
        : Item.Availability switch
        {
            PluginAvailability.Blocked => PluginEntry.Capitalize(Item.RefusedReason ?? "turned off by CalbeTor"),
            PluginAvailability.RequiresNewerApp => "Needs a newer OBVERA",
            _ when Item.RefusedReason is not null => $"Installed {Item.InstalledVersion} won't load: {Item.RefusedReason}",
            _ when Item.InstalledIsIncompatible => $"Installed {Item.InstalledVersion} doesn't work with this OBVERA",
            _ => "",
        };

    /// <summary>False for "nothing to do here", which isn't a problem to flag.</summary>
    public bool IsWarning => Item.RefusedReason is not null && !RestartPending;

    /// <summary>
    /// Status is "" both for an installable row and for one whose availability falls through every
    /// case, so neither shows a status line.
    /// </summary>
    public bool HasStatus => Status.Length > 0;
}

/// <summary>
/// Renders the catalog's release history for display.
/// </summary>
internal static class PluginNotes
{
    /// <summary>The first listed release's version, else the entry's own version, else "".</summary>
    public static string AllReleasesVersion(this PluginCatalogEntry entry) =>
        entry.Versions.Select(v => v.Version).FirstOrDefault() ?? entry.Version ?? "";

    /// <summary>Point releases with nothing to say aren't listed.</summary>
    public static string Format(IReadOnlyList<PluginRelease>? releases)
    {
        if (releases is null)
            return "";

        var sb = new System.Text.StringBuilder();
        // Releases whose notes are null, empty or only whitespace are dropped here, so a list of
        // only such releases formats to "" and HasNotes stays false.
        foreach (var r in releases.Where(r => !string.IsNullOrWhiteSpace(r.Notes)))
        {
            // A blank line goes between releases but not before the first, so the text never
            // starts with an empty line.
            if (sb.Length > 0)
                sb.AppendLine().AppendLine();
            sb.Append(r.Version);
            if (!string.IsNullOrWhiteSpace(r.Released))
                sb.Append($" ({r.Released})");
            // Notes are trimmed so trailing newlines from the catalog don't widen the gap before
            // the next release.
            sb.AppendLine().Append(r.Notes.Trim());
        }
        return sb.ToString();
    }
}
