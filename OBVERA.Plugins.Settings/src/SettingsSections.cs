using System.Collections.Generic;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// Built-in sections of the app-settings page, flattened as one page + nav. Sections are keyed
/// by <see cref="SettingsNavItem.Id"/>.
/// </summary>
internal static class SettingsSections
{
    /// <summary>General app behaviour (theme, window, start-up).</summary>
    public const string General = "general";
    /// <summary>System notifications: which toasts appear, and the Test button.</summary>
    public const string Notifications = "notifications";
    /// <summary>Application updates + plugin catalog refresh and version.</summary>
    public const string Updates = "updates";
    /// <summary>Rocksmith install location + the three working folders ("Rocksmith and folders").</summary>
    public const string Folders = "folders";
    /// <summary>Download monitoring: On/Off, folder + interval inline editing.</summary>
    public const string Downloads = "downloads";
    /// <summary>Tool paths + Extra tools ("Tools and paths").</summary>
    public const string Tools = "tools";
    /// <summary>Ignition cookies (plugin credentials; precondition for working update-status checks).</summary>
    public const string Account = "account";

    /// <summary>Storage overview + the app's own backups ("Back up now", list, restore, prune).</summary>
    public const string Storage = "storage";

    /// <summary>Help and diagnostics: where logs live, recent log tail, copy runtime info.</summary>
    public const string Help = "help";
    /// <summary>What this app is (writes only its own files; v1.0.0 scope), triad, built with Avalonia, project page.</summary>
    public const string About = "about";
    /// <summary>Per-plugin settings section prefix; the full id is <c>$"{PluginPrefix}{Id}"</c>.</summary>
    public const string PluginPrefix = "plugin:";

    /// <summary>Flattened one-level nav: group headers followed by their sections.</summary>
    public static IEnumerable<SettingsNavItem> BuiltIn()
    {
        // Header ids use an "h-" prefix so they can never collide with the section constants or
        // the "plugin:" prefix.
        yield return new SettingsNavItem("h-app", "App", isHeader: true);
        yield return new SettingsNavItem(General, "General");
        yield return new SettingsNavItem(Notifications, "Notifications");
        yield return new SettingsNavItem(Updates, "Updates and plugins");
        // Order matters: each header is followed by the sections of its group, and the list is
        // flat with no nesting.
        yield return new SettingsNavItem("h-library", "Library", isHeader: true);
        yield return new SettingsNavItem(Folders, "Rocksmith and folders");
        yield return new SettingsNavItem(Downloads, "Download monitoring");
        yield return new SettingsNavItem(Tools, "Tools and paths");
        yield return new SettingsNavItem("h-account", "Account", isHeader: true);
        // The nav title differs from the constant name; lookups must use the Id, not the Title.
        yield return new SettingsNavItem(Account, "Ignition");
        yield return new SettingsNavItem("h-data", "Data", isHeader: true);
        yield return new SettingsNavItem(Storage, "Storage and backups");
        yield return new SettingsNavItem(Help, "Help and diagnostics");
        // Per-plugin sections are not yielded here; their ids are built from PluginPrefix.
        yield return new SettingsNavItem(About, "About");
    }
}
