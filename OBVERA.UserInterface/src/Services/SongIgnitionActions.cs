/*
 * Wraps the Ignition library and API services to report which song ids the user has saved or
 * loved, and to toggle those marks. GetFavoriteIdsAsync serves a cached copy for ten minutes,
 * shares one in-flight load among its callers, and answers null for thirty seconds after a failed
 * fetch. The toggles update the cached sets in place, so later reads match the server without a
 * refetch. A sign-in or user change clears the cache and bumps a generation counter, so a load
 * started before the change cannot write its result into the new state.
 */
using OBVERA.LocalTools.Ignition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBVERA.UserInterface.Models;

namespace OBVERA.UserInterface.Services;

/// <inheritdoc />
public sealed class SongIgnitionActions : ISongIgnitionActions
{
    // Favourites are cached for a limited time. After a failed fetch the cached sets
    // are kept, but lookups answer null for a short while instead of retrying at once.
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan FailureLifetime = TimeSpan.FromSeconds(30);

    private readonly IgnitionLibraryService library;
    private readonly IgnitionApiClient api;
    private readonly IgnitionUserService users;

    public SongIgnitionActions(IgnitionLibraryService library,
        IgnitionApiClient api, IgnitionUserService users)
    {
        this.library = library;
        this.api = api;
        this.users = users;

        // When sign-in state or the user changes, the cached favourites are dropped, so ids loaded
        // for one account are not served after the switch.
        users.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IgnitionUserService.IsLoggedIn) or nameof(IgnitionUserService.User))
                Forget();
        };
    }

    public bool IsSignedIn => users.IsLoggedIn;

    private readonly Lock _sync = new();

    private HashSet<int>? _saved;
    private HashSet<int>? _loved;
    private DateTime _loadedAt;
    /// <summary>
    /// MinValue keeps the failure-window test false until a real failure is recorded.
    /// </summary>
    private DateTime _failedAt = DateTime.MinValue;
    private Task<IgnitionFavoriteIds?>? _loading;
    /// <summary>
    /// Forget increments this counter. A load compares the value it captured against it to tell
    /// whether its result is stale.
    /// </summary>
    private int _generation;

    private void Forget()
    {
        lock (_sync)
        {
            _saved = null;
            _loved = null;
            _loading = null;
            _generation++;
            _failedAt = DateTime.MinValue;
        }
    }

    public Task<IgnitionFavoriteIds?> GetFavoriteIdsAsync(CancellationToken ct = default)
    {
        lock (_sync)
        {
            // The caller gets copies of the sets, so it can hold or change them without touching
            // the cache that Remember mutates under the lock.
            if (_saved != null && _loved != null && DateTime.UtcNow - _loadedAt < CacheLifetime)
                return Task.FromResult<IgnitionFavoriteIds?>(
                    new IgnitionFavoriteIds(_saved.ToHashSet(), _loved.ToHashSet()));

            // A fetch that fails at time t makes every call before t+30s return null without
            // contacting the API.
            if (DateTime.UtcNow - _failedAt < FailureLifetime)
                return Task.FromResult<IgnitionFavoriteIds?>(null);

            // Concurrent callers share the pending task instead of starting a second fetch.
            if (_loading is { IsCompleted: false } pending)
                return pending;

            // LoadAsync reads the generation before its first await, so that read happens while
            // this lock is held.
            return _loading = LoadAsync();
        }
    }

    private async Task<IgnitionFavoriteIds?> LoadAsync()
    {
        // Runs synchronously under the caller's lock up to the first await.
        var generation = _generation;
        try
        {
            var result = await api.GetFavoritesAsync().ConfigureAwait(false);
            // A null response counts as a failure. The failure time is recorded only if no sign-in
            // change happened during the fetch.
            if (result == null)
            {
                lock (_sync)
                    if (generation == _generation)
                        _failedAt = DateTime.UtcNow;
                return null;
            }

            var saved = result.Saved.Select(c => c.Id).ToHashSet();
            var loved = result.Loved.Select(c => c.Id).ToHashSet();

            lock (_sync)
            {
                // If sign-in changed during the fetch, the result is discarded and this caller
                // gets null instead of the previous user's data.
                if (generation != _generation)
                    return null;
                _saved = saved;
                _loved = loved;
                _loadedAt = DateTime.UtcNow;
            }

            return new IgnitionFavoriteIds(saved.ToHashSet(), loved.ToHashSet());
        }
        finally
        {
            // The slot is cleared only if it still belongs to this generation, so an older load
            // that finishes late cannot clear a load started after Forget.
            lock (_sync)
                if (generation == _generation)
                    _loading = null;
        }
    }

    public async Task<bool?> ToggleSaveAsync(int ignitionId, CancellationToken ct = default)
    {
        var result = await library.ToggleSaveAsync(ignitionId, ct).ConfigureAwait(false);
        // Only a successful result updates the cache. A null or failed result returns null and
        // leaves the cached sets untouched.
        if (result is not { Success: true })
            return null;

        Remember(saved: true, ignitionId, result.NowSaved);
        return result.NowSaved;
    }

    public async Task<bool?> ToggleLoveAsync(int ignitionId, CancellationToken ct = default)
    {
        var result = await library.ToggleLoveAsync(ignitionId, ct).ConfigureAwait(false);
        if (result == null)
            return null;

        Remember(saved: false, ignitionId, result.IsLoved);
        return result.IsLoved;
    }

    /// <summary>
    /// The saved flag picks which set changes, and on adds the id while off removes it. HashSet Add
    /// and Remove ignore an id that is already present or already absent.
    /// </summary>
    private void Remember(bool saved, int id, bool on)
    {
        lock (_sync)
        {
            var set = saved ? _saved : _loved;
            // With nothing cached there is nothing to keep in step, and the next load fetches the
            // current state anyway.
            if (set == null)
                return;

            if (on)
                set.Add(id);
            else
                set.Remove(id);
        }
    }
}
