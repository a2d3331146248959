using OBVERA.Core;

namespace RalvoVo.Services;

/// <summary>
/// What the Notifications card toggles, read the same way the app reads every
/// other setting: a string keyed into UiState, falling back to the default
/// when the key was never written. So a fresh install behaves as if this
/// class didn't exist.
/// </summary>
internal sealed class NotificationPreferences
{
    private readonly AppSettings _settings;

    internal const string PauseKey = "Notifications.PauseWhileRocksmith";

    public NotificationPreferences(AppSettings settings) => _settings = settings;

    /// <summary>
    /// The key holds the enum member's name, so renaming a NotificationKind member makes its saved
    /// choices fall back to the defaults.
    /// </summary>
    internal static string ToastKey(NotificationKind kind) => $"Notifications.{kind}.Toast";
    internal static string BadgeKey(NotificationKind kind) => $"Notifications.{kind}.Badge";

    /// <summary>
    /// Separate defaults: toasts are on except for Ignition activity, the
    /// bell is on except for app activity.
    /// </summary>
    public bool Toast(NotificationKind kind) => Read(ToastKey(kind), kind != NotificationKind.IgnitionActivity);
    public bool Badge(NotificationKind kind) => Read(BadgeKey(kind), kind != NotificationKind.AppActivity);

    /// <summary>
    /// Pausing while the game runs is on unless turned off.
    /// </summary>
    public bool PauseWhileRocksmith => Read(PauseKey, fallback: true);

    /// <summary>
    /// bool.TryParse ignores case, so " True " reads as true. Anything unparsable, including null,
    /// gives the default, not false.
    /// </summary>
    private bool Read(string key, bool fallback) =>
        _settings.UiState.TryGetValue(key, out var raw) && bool.TryParse(raw?.Trim(), out var value)
            ? value
            : fallback;
}
