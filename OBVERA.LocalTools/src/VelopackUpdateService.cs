using Velopack;
using Velopack.Locators;

namespace OBVERA.LocalTools;

/// <summary>Where an app update stands, as the notification center shows it.</summary>
public enum UpdateState
{
    /// <summary>Nothing to show: no check has found an update.</summary>
    Idle,
    Downloading,
    Ready,
    Error,
}

/// <summary>
/// Self-update through Velopack. Only an install made by Velopack can update itself; anywhere
/// else (a build output, a copied folder) <see cref="IsSupported"/> is false and nothing here
/// runs.
/// </summary>
public sealed class VelopackUpdateService
{
    // Velopack knows the install only in a process that ran VelopackApp at its start.
    private readonly UpdateManager? _manager = VelopackLocator.IsCurrentSet ? new(new UpdateOptions()) : null;

    public bool IsSupported => _manager?.IsInstalled == true;

    /// <summary>The newer release on the feed, or null when this one is the latest.</summary>
    public Task<UpdateInfo?> CheckForUpdateAsync() => _manager!.CheckForUpdatesAsync();

    /// <summary>Downloads the release; <paramref name="progress"/> gets the percent done.</summary>
    public Task DownloadAsync(UpdateInfo update, Action<int> progress) =>
        _manager!.DownloadUpdatesAsync(update, progress, CancellationToken.None);

    /// <summary>
    /// Applies a downloaded release and restarts into it. False when there is none (or the app is
    /// not a Velopack install); the caller then restarts by itself.
    /// </summary>
    public bool ApplyAndRestart()
    {
        if (!IsSupported || _manager!.UpdatePendingRestart is not { } pending)
            return false;
        _manager.ApplyUpdatesAndRestart(pending, ["--obvera-restart"]);
        return true;
    }
}
