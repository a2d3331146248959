using System;
using System.Collections.Generic;
using System.Linq;
using OBVERA.Core;

namespace OBVERA.Plugins.Settings;

/// <summary>How a notification kind reports: a transient toast and/or a persistent badge.</summary>
/// <remarks>
/// Both channels live in <see cref="AppSettings.UiState"/> (the loose key/value store, which
/// <see cref="AppSettings"/> persists), under <c>Notifications.{Kind}.{Toast|Badge}</c>. There is deliberately no
/// master "off" switch: it would be redundant with two per-kind toggles.
/// </remarks>
internal static class NotificationPreferences
{
    internal const string Prefix = "Notifications.";

    /// <summary>Whether OBVERA holds its own notifications while Rocksmith is running.</summary>
    /// <remarks>It sits next to the per-kind booleans so one "Clear" wipes everything.</remarks>
    internal const string PauseWhileRocksmithKey = Prefix + "PauseWhileRocksmith";

    internal const bool PauseWhileRocksmithDefault = true;

    /// <summary>
    /// For kind "Reports" this gives "Notifications.Reports.Toast", which Clear matches through
    /// Prefix.
    /// </summary>
    internal static string ToastKey(string kind) => Prefix + kind + ".Toast";
    internal static string BadgeKey(string kind) => Prefix + kind + ".Badge";

    /// <summary>
    /// A missing key or a value that does not parse as a boolean yields the fallback, so callers
    /// pass the kind's ToastDefault or BadgeDefault here.
    /// </summary>
    internal static bool Get(AppSettings settings, string key, bool fallback) =>
        settings.UiState.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value) ? value : fallback;

    /// <summary>
    /// Writes lowercase literals; bool.TryParse in Get reads them back case-insensitively.
    /// </summary>
    internal static void Set(AppSettings settings, string key, bool value) =>
        settings.UiState[key] = value ? "true" : "false";

    internal static void Clear(AppSettings settings)
    {
        // ToList snapshots the matching keys first, since removing from UiState while enumerating
        // its Keys would invalidate the enumeration. The ordinal prefix match also removes the
        // pause option and any stale kinds no longer listed.
        foreach (var key in settings.UiState.Keys.Where(k => k.StartsWith(Prefix, StringComparison.Ordinal)).ToList())
            settings.UiState.Remove(key);
    }

    /// <summary>The notification kinds the pane lists.</summary>
    internal static readonly IReadOnlyList<Kind> Kinds =
    [
        new("AppUpdates", "App updates", "Downloaded, ready to install, or failed", ToastDefault: true, BadgeDefault: true),
        new("Announcements", "Announcements", "News from CalbeTor", ToastDefault: true, BadgeDefault: true),
        new("AppActivity", "App activity", "Scans, repairs, files sent to Download Repair", ToastDefault: true, BadgeDefault: false),
        new("Reports", "Reports", "On your CDLC, and reports you filed", ToastDefault: true, BadgeDefault: true),
        new("Achievements", "Achievements", "When you earn one", ToastDefault: true, BadgeDefault: true),
        new("IgnitionActivity", "Ignition activity", "Comments, follows, setlists, new CDLC", ToastDefault: false, BadgeDefault: true),
    ];

    /// <summary>
    /// Id forms the storage key, so renaming it drops any saved choice for that kind.
    /// </summary>
    internal sealed record Kind(string Id, string Title, string Help, bool ToastDefault, bool BadgeDefault);
}
