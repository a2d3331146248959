/*
 * Mirrors catalog metadata to a JSON file and keeps it current with paged delta syncs. LoadAsync
 * reads the file once into a cached mirror, or uses a new one when the file is missing, unreadable
 * or not schema 2. SyncAsync starts from that cache and pages through the API from the stored
 * server time, merging entries by id. It then applies deletions, writes the file, and swaps the
 * cache. A full sync runs when forced or when the mirror has no entries. _syncLock lets only one
 * sync run at a time, while _cacheLock only guards the cached reference.
 */
namespace OBVERA.LocalTools.Ignition;

using OBVERA.Core;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Keeps a local mirror of every Ignition CDLC's metadata on disk, refreshed by delta syncs against the API.
/// </summary>
public class CatalogSyncService
{
    /// <summary>
    /// The same options serve reading and writing, so a saved mirror reads back with the same
    /// camelCase names; null properties are left out of the file.
    /// </summary>
    static readonly JsonSerializerOptions FileOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Caps the pages one run may fetch, so a server that keeps handing out cursors makes the sync
    /// throw instead of looping forever.
    /// </summary>
    const int MaxPages = 500;

    readonly IgnitionApiClient _api;
    readonly ILoggingService _logger;
    readonly string _path;

    // One sync at a time. Two refreshes racing each other would merge two
    // different "since" windows into one snapshot.
    readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Guards only the _cached reference and is never held across an await, so file I/O happens
    /// outside it.
    /// </summary>
    readonly Lock _cacheLock = new();
    CatalogMirror? _cached;

    /// <summary>
    /// Rows asked for per page, passed to both the sync and the deletions endpoints.
    /// </summary>
    public int PageSize { get; set; } = 5000;

    public CatalogSyncService(IgnitionApiClient api, ILoggingService logger)
        : this(api, logger, Constants.IgnitionCatalogPath) { }

    internal CatalogSyncService(IgnitionApiClient api, ILoggingService logger, string path)
    {
        _api = api;
        _logger = logger;
        _path = path;
    }

    public string StorePath => _path;

    /// <summary>Whether a mirror is loaded with entries or a mirror file exists on disk.</summary>
    public bool HasMirror => _cached?.Entries is { Count: > 0 } || File.Exists(_path);

    /// <summary>
    /// Null until a mirror has been loaded or synced.
    /// </summary>
    public DateTimeOffset? LastSyncedAt => _cached?.LastSyncedAt;

    /// <summary>So the catalog lookup has something to match against before the first background sync lands.</summary>
    public async Task<CatalogMirror> LoadAsync(CancellationToken ct = default)
    {
        // Once something is cached, the file is not read again here; SyncAsync replaces the cache
        // directly after each save.
        using (_cacheLock.EnterScope()) { if (_cached is not null) return _cached; }

        CatalogMirror mirror;
        try
        {
            if (!File.Exists(_path))
                mirror = new CatalogMirror();
            else
            {
                await using var stream = File.OpenRead(_path);
                mirror = await JsonSerializer.DeserializeAsync<CatalogMirror>(stream, FileOptions, ct).ConfigureAwait(false)
                         ?? new CatalogMirror();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.Log(LogLevel.Warning, $"Could not read the Ignition catalog mirror, starting over: {ex.Message}");
            mirror = new CatalogMirror();
        }

        // A file with any other Schema value is thrown away rather than merged, as if no file
        // existed.
        if (mirror.Schema != 2)
            mirror = new CatalogMirror();

        // Two callers can both read the file at once; ??= keeps whichever result landed first, so
        // every caller shares one instance.
        using (_cacheLock.EnterScope()) { return _cached ??= mirror; }
    }

    /// <summary>
    /// Pulls everything created or changed since the last sync, folds in the deletion feed, and writes the
    /// mirror.
    /// </summary>
    public async Task<CatalogSyncResult> SyncAsync(bool forceFull = false, IProgress<CatalogSyncProgress>? progress = null,
                                                   CancellationToken ct = default)
    {
        await _syncLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await LoadAsync(ct).ConfigureAwait(false);

            // The next "since" is the API's clock, not ours - anything created while we were syncing lands back
            // inside the next window instead of falling in the gap between two calls.
            var since = forceFull || current.Entries.Count == 0 ? null : current.ServerTime;
            // A delta sync builds on the current entries, while a full sync starts empty, so
            // anything the server no longer returns drops out.
            var baseline = since is not null
                ? current.Entries.ToDictionary(e => e.Id)
                : new Dictionary<int, CatalogEntry>();
            var seen = new HashSet<int>();
            var deleted = new HashSet<int>();
            var deletionsTruncated = false;
            string? nextTime = null;
            string? cursor = null;
            int added = 0, changed = 0, pages = 0, fetched = 0;

            _logger.Log(LogLevel.Information, since is null
                ? "Ignition catalog: full sync ..."
                : $"Ignition catalog: fetching changes since {since} ...");

            do
            {
                ct.ThrowIfCancellationRequested();
                if (++pages > MaxPages)
                    throw new InvalidOperationException($"Catalog sync passed {MaxPages} pages; stopping.");

                var page = await _api.GetCatalogSyncPageAsync(since, cursor, PageSize, ct).ConfigureAwait(false);
                // Only the first page's server time is kept, marking when this run began on the
                // server's clock.
                nextTime ??= page.Meta?.ServerTime;

                foreach (var ignitionEntry in page.Data)
                {
                    var entry = CatalogEntry.From(ignitionEntry);
                    // In a full sync the baseline starts empty, so every entry counts as added.
                    if (baseline.ContainsKey(entry.Id)) changed++;
                    else added++;

                    baseline[entry.Id] = entry;
                    seen.Add(entry.Id);
                }
                fetched += page.Data.Count;

                // Deletions that come with the data pages are only used in a delta sync.
                if (since is not null)
                {
                    deleted.UnionWith(page.Deletions);
                    deletionsTruncated |= page.Meta?.DeletionsTruncated == true;
                }

                progress?.Report(new CatalogSyncProgress("Catalog", pages, fetched));

                var next = page.Meta?.NextCursor;
                // A null cursor ends the loop; a repeated non-null one would fetch the same page
                // forever.
                if (next is not null && next == cursor)
                    throw new InvalidOperationException("Catalog sync cursor did not advance.");
                cursor = next;
            }
            while (cursor is not null);

            // A full sync already has the truth of what still exists, so only a delta sync collects deletions.
            if (deletionsTruncated && since is not null)
            {
                var deletes = await FetchDeletionsAsync(since, progress, ct).ConfigureAwait(false);
                deleted.UnionWith(deletes);
            }

            var removed = 0;
            // For example, with deleted = {7, 9}, id 7 returned on some page stays, while id 9 is
            // removed and counted if the baseline held it; an id the mirror never had is not
            // counted.
            foreach (var id in deleted)
            {
                // An id that came back in this sync is still live and stays.
                if (!seen.Contains(id) && baseline.Remove(id)) removed++;
            }

            var syncedAt = DateTimeOffset.Now;
            var merged = new CatalogMirror
            {
                ServerTime = nextTime ?? current.ServerTime,
                LastSyncedAt = syncedAt,
                Entries = baseline.Values.OrderBy(e => e.Id).ToList(),
            };

            // Last cancellation point; once saving starts, the write runs to the end without the
            // token.
            ct.ThrowIfCancellationRequested();
            await SaveAsync(merged).ConfigureAwait(false);

            // The cache is swapped only after the file write succeeds, so a failed save leaves the
            // old mirror in place both in memory and on disk.
            using (_cacheLock.EnterScope()) _cached = merged;

            _logger.Log(LogLevel.Information,
                $"Ignition catalog synced: {added} new, {changed} changed, {removed} removed, {merged.Entries.Count} total.");

            return new CatalogSyncResult(FullSync: since is null, Added: added, Updated: changed, Removed: removed,
                                         Total: merged.Entries.Count, SyncedAt: syncedAt);
        }
        finally
        {
            // Released in finally so an exception or a cancellation never blocks later syncs.
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Walks the full deletion feed for the same window and returns the distinct ids, with the same
    /// page cap and cursor check as SyncAsync.
    /// </summary>
    async Task<HashSet<int>> FetchDeletionsAsync(string since, IProgress<CatalogSyncProgress>? progress,
                                                 CancellationToken ct)
    {
        var ids = new HashSet<int>();
        string? cursor = null;
        var pages = 0;
        do
        {
            ct.ThrowIfCancellationRequested();
            if (++pages > MaxPages)
                throw new InvalidOperationException($"Catalog deletions passed {MaxPages} pages; stopping.");

            var page = await _api.GetCatalogDeletionsPageAsync(since, cursor, PageSize, ct).ConfigureAwait(false);
            foreach (var deletion in page.Data) ids.Add(deletion.Id);
            // Progress reports distinct ids collected so far, not rows fetched.
            progress?.Report(new CatalogSyncProgress("Deletions", pages, ids.Count));

            var next = page.Meta?.NextCursor;
            if (next is not null && next == cursor)
                throw new InvalidOperationException("Catalog deletions cursor did not advance.");
            cursor = next;
        }
        while (cursor is not null);
        return ids;
    }

    async Task SaveAsync(CatalogMirror mirror)
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Never overwrite the good mirror with a half-written file.
        var temp = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Writes to a uniquely named temp file beside the target, then moves it over the
            // target, so the mirror on disk is the old file or the new one.
            await using (var stream = File.Create(temp))
                await JsonSerializer.SerializeAsync(stream, mirror, FileOptions).ConfigureAwait(false);
            File.Move(temp, _path, overwrite: true);
        }
        catch
        {
            // Removes the temp file on any failure; an error from that delete is swallowed so the
            // original exception is the one rethrown.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }
}
