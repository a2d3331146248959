/*
 * Adapts the Ignition library, catalog, user and auth services into the calls the Ignition page
 * makes, keeping catalog and matching work off the UI thread. Songs are taken from SharedData as a
 * copied list and handed to building or matching on the thread pool. Matches are then written back
 * through the Avalonia UI thread. Sign-in state comes from the optional user service.
 * SignedInChanged is raised after each sign-in attempt and whenever the user service reports a
 * change to its User property.
 */
using System.ComponentModel;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Ignition;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.Ignition;

internal sealed class IgnitionPageBackend : IIgnitionPageBackend
{
    private readonly IgnitionLibraryService _library;
    private readonly SharedData _sharedData;
    /// <summary>
    /// Both the user and auth services may be null; members that need them then report signed out
    /// or return false instead of calling them.
    /// </summary>
    private readonly IgnitionUserService? _user;
    private readonly IgnitionAuthService? _auth;
    private readonly ILoggingService _logger;

    public IgnitionPageBackend(IgnitionLibraryService library, SharedData sharedData, ILoggingService logger,
                               IgnitionUserService? user, IgnitionAuthService? auth)
    {
        _library = library;
        _sharedData = sharedData;
        _logger = logger;
        _user = user;
        _auth = auth;

        // Subscribing here means a sign-in or sign-out made elsewhere still reaches the page
        // through SignedInChanged.
        if (_user is not null)
            _user.PropertyChanged += OnUserChanged;
    }

    public bool IsSignedIn => _user?.IsLoggedIn == true;
    public event EventHandler? SignedInChanged;

    public bool HasCatalog => _library.Catalog.HasMirror;

    /// <summary>
    /// ToList copies the collection inside ReadCollection, so callers get their own list to pass to
    /// background work.
    /// </summary>
    public IReadOnlyList<Song> SnapshotSongs()
        => _sharedData.ReadCollection(collection => collection.ToList());

    /// <summary>
    /// The token also goes to Task.Run, so a cancellation before the pool starts the work cancels
    /// the task without running the build.
    /// </summary>
    public Task<IgnitionLibrarySnapshot> BuildAsync(IReadOnlyList<Song> songs, bool includeAccountLists, CancellationToken ct)
        => Task.Run(() => _library.BuildAsync(songs, includeAccountLists, ct), ct);

    public Task<CatalogSyncResult> SyncAsync(IProgress<CatalogSyncProgress> progress, CancellationToken ct)
        => Task.Run(() => _library.Catalog.SyncAsync(forceFull: false, progress, ct), ct);

    public async Task ApplyMatchesAsync(IReadOnlyList<Song> songs, CancellationToken ct)
    {
        // Matching is pure catalog work, so it runs off the UI thread; the
        // write-back and the save must mutate library objects ON it.
        var matches = await Task.Run(() => _library.MatchLibraryAsync(songs, ct), ct);
        // A null result ends the call with nothing applied and nothing logged.
        if (matches is null)
            return;

        var updates = await Dispatcher.UIThread.InvokeAsync(() => _library.ApplyToSongs(matches));

        _logger.Log(LogLevel.Information, $"Ignition catalog: {updates} song(s) have a newer version.");
    }

    public Task<bool> ConfirmMatchAsync(Song song, int ignitionId)
        => _library.ConfirmMatchAsync(song, ignitionId);

    public Task IgnoreVersionsAsync(IReadOnlyList<IgnoredVersion> versions)
        => _library.IgnoreVersionsAsync(versions);

    public Task UnignoreVersionsAsync(IReadOnlyList<int> ignitionIds)
        => _library.UnignoreVersionsAsync(ignitionIds);

    public async Task<IReadOnlyList<IgnoredRow>> ListIgnoredAsync()
    {
        var ignored = _library.IgnoredVersions;

        // With no ignored versions the catalog is never loaded.
        if (ignored.Count == 0)
            return Array.Empty<IgnoredRow>();

        // A name is a nicety, not something to fail over: an unsynced
        // catalog still lists the songs by their ID.
        var names = new Dictionary<int, string>();

        try
        {
            var catalog = await _library.Catalog.LoadAsync();

            // A duplicate Id keeps the name of the last entry that has it.
            foreach (var entry in catalog.Entries)
                names[entry.Id] = $"{entry.Artist} - {entry.Title}";
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Warning, $"Couldn't read the catalog to name ignored versions: {e.Message}");
        }

        // Rows are sorted by display name ignoring case, so fallback names such as "Ignition song
        // 42" sort among the real names.
        return ignored
            .Select(i => new IgnoredRow(i.IgnitionId, i.Version,
                                        names.GetValueOrDefault(i.IgnitionId) ?? $"Ignition song {i.IgnitionId}"))
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<bool> SignInAsync(CancellationToken ct)
    {
        if (_auth is null)
            return false;

        var ok = await _auth.LoginAsync(ct);

        if (ok && _user is not null)
            await _user.RefreshAsync();

        // Raised after every attempt, whether the login worked or not.
        SignedInChanged?.Invoke(this, EventArgs.Empty);

        // Success needs both the login and the refreshed user state. With no user service
        // IsSignedIn is false, so this returns false even after a good login.
        return ok && IsSignedIn;
    }

    public void OpenUrl(string url)
    {
        try
        {
            // A failure to launch is logged, not thrown, so callers need no handling.
            ProcessHelper.OpenUrl(url);
        }
        catch (Exception e)
        {
            _logger.Log(LogLevel.Error, $"Failed to open Ignition URL: {e.Message}");
        }
    }

    private void OnUserChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IgnitionUserService.User))
            SignedInChanged?.Invoke(this, EventArgs.Empty);
    }
}
