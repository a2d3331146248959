using OBVERA.Core;

namespace RalvoVo.Services;

/// <summary>
/// Logs a saved Ignition account out once. The version this was done for is
/// recorded in UiState, so it happens exactly once. Nothing is done when the
/// settings failed to load.
/// </summary>
internal static class IgnitionRelogin
{
    /// <summary>
    /// Raising Version logs every saved account out once more, because any stored value below it no
    /// longer counts as done.
    /// </summary>
    internal const int Version = 1;
    internal const string StateKey = "Ignition.LoginVersion";

    internal static bool Apply(AppSettings settings, Func<bool> hasToken, Action clearToken)
    {
        if (settings.LoadFailed) return false;

        // A missing or non-numeric value counts as never done, so the logout runs.
        if (settings.UiState.TryGetValue(StateKey, out var recorded) && int.TryParse(recorded, out var v) && v >= Version)
            return false;

        // The return says whether a token was actually cleared, not whether the record was
        // written.
        var cleared = hasToken();
        if (cleared) clearToken();

        // Record it for everyone, not only whoever was signed in: the next
        // person to save an account must not be the first one logged out.
        settings.UiState[StateKey] = Version.ToString();
        settings.SaveSettingsToFile();

        return cleared;
    }
}
