using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OBVERA.Core.Entities;
using OBVERA.LocalTools.Ignition;

namespace OBVERA.Plugins.Ignition;

/// <summary>
/// Abstraction over the Ignition backend used by the plugin's page.
/// </summary>
internal interface IIgnitionPageBackend
{
    bool IsSignedIn { get; }
    event EventHandler? SignedInChanged;

    bool HasCatalog { get; }

    /// <summary>
    /// The returned list matches the input type of BuildAsync and ApplyMatchesAsync.
    /// </summary>
    IReadOnlyList<Song> SnapshotSongs();
    Task<IgnitionLibrarySnapshot> BuildAsync(IReadOnlyList<Song> songs, bool includeAccountLists, CancellationToken ct);
    /// <summary>
    /// Progress may be null, so implementations must work when the caller wants no progress
    /// reports.
    /// </summary>
    Task<CatalogSyncResult> SyncAsync(IProgress<CatalogSyncProgress>? progress, CancellationToken ct);
    Task ApplyMatchesAsync(IReadOnlyList<Song> songs, CancellationToken ct);
    /// <summary>
    /// Takes no cancellation token, so a caller cannot cancel a confirmation once it has started.
    /// </summary>
    Task<bool> ConfirmMatchAsync(Song song, int ignitionId);
    Task IgnoreVersionsAsync(IReadOnlyList<IgnoredVersion> versions);
    Task<bool> SignInAsync(CancellationToken ct);
    void OpenUrl(string url);

    /// <summary>Reverse bulk ignore. Default no-op for simpler backends.</summary>
    Task UnignoreVersionsAsync(IReadOnlyList<int> ignitionIds) => Task.CompletedTask;

    /// <summary>List this account's ignored version rows.</summary>
    Task<IReadOnlyList<IgnoredRow>> ListIgnoredAsync() => Task.FromResult<IReadOnlyList<IgnoredRow>>(System.Array.Empty<IgnoredRow>());
}
