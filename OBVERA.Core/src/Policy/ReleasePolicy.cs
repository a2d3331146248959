namespace OBVERA.Core.Policy;

/// <summary>
/// Release-policy switches, kept in one place so a build can harden without
/// touching feature code.
/// </summary>
public static class ReleasePolicy
{
    /// <summary>Login is required. On by default.</summary>
    public static bool RequireLogin { get; } = true;

    /// <summary>Forced (never opt-out) auto-update. On by default.</summary>
    public static bool ForceAutoUpdate { get; } = true;

    /// <summary>Forced plugin auto-update. On by default.</summary>
    public static bool ForcePluginAutoUpdate { get; } = true;

    /// <summary>
    /// External-tool integrations are hidden from end users. Off by default.
    /// </summary>
    public static bool ShowExternalToolIntegrations { get; } = false;

    /// <summary>The agreement version an install must have accepted.</summary>
    public static int AgreementVersion => UserAgreement.Version;

    /// <summary>
    /// True when the acceptance dialog must be shown: the current agreement has not
    /// been accepted, regardless of login. A fresh install therefore shows it even
    /// before login.
    /// </summary>
    public static bool NeedsAgreement(AppSettings settings) =>
        settings.AcceptedAgreementVersion < AgreementVersion;

    /// <summary>
    /// True when the startup gate must be shown for this install: the current agreement
    /// not yet accepted, and/or login required and not logged in (the two are
    /// one combined dialog).
    /// </summary>
    public static bool NeedsGate(AppSettings settings, bool isLoggedIn) =>
        NeedsAgreement(settings) || (RequireLogin && !isLoggedIn);
}
