namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// Where a catalog plugin stands for this app, as the resolver works it out from the catalog, the
/// plugins folder and this run's load record.
/// </summary>
public enum PluginAvailability
{
    /// <summary>Not installed, and a release this app can load is offered.</summary>
    Available,

    /// <summary>Installed, and a newer release (or a good copy of a refused one) is offered.</summary>
    UpdateAvailable,

    /// <summary>Installed or built in, with nothing newer this app can load.</summary>
    Installed,

    /// <summary>The releases that would be offered all need a newer OBVERA.</summary>
    RequiresNewerApp,

    /// <summary>A new copy is staged and goes into place at the next start.</summary>
    PendingRestart,

    /// <summary>CalbeTor has turned off the installed version, or every release this app could load.</summary>
    Blocked,

    /// <summary>Not installed, and the catalog lists no release this app could ever load.</summary>
    NotInstalled
}
