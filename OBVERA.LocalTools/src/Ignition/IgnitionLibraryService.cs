/*
 * Matches local songs against a cached catalog mirror. It turns those matches into update flags
 * and update lists, and merges account lists from the API into one Library snapshot. BuildAsync is
 * the main path: it matches through a matcher that is rebuilt when the mirror or threshold
 * changes, runs the favorites, recommendations and collection-feed calls at the same time, then
 * uses LibraryIndex to see which remote items are already local. Confirmed matches and ignored
 * versions live in a lazily loaded state object guarded by _stateLock and written to JSON through
 * a temp file. ApplyToSongs never saves, while ConfirmMatchAsync saves the song collection itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Ignition4 cloud-library features: matching the user's library to the CDLC catalog, update
/// detection, and the signed-in account lists (saved and loved CDLC, personal recommendations).
/// Confirmed matches and ignored versions are kept in a local state file.
/// </summary>
public class IgnitionLibraryService
{
    /// <summary>
    /// Shown when recommendations load but yield no items and the response carries no error text of
    /// its own.
    /// </summary>
    public const string NoRecommendationsMessage = "No recommendations yet. Download more songs and check back tomorrow.";

    private readonly IgnitionApiClient _api;
    private readonly CatalogSyncService _catalog;
    private readonly SharedData _sharedData;
    private readonly ILoggingService _logger;
    /// <summary>
    /// Location of the JSON state file; the public constructor uses
    /// Constants.IgnitionLibraryStatePath, and the internal one accepts any path.
    /// </summary>
    private readonly string _statePath;

    public IgnitionLibraryService(IgnitionApiClient api, CatalogSyncService catalog, SharedData sharedData, ILoggingService logger)
        : this(api, catalog, sharedData, logger, Constants.IgnitionLibraryStatePath) { }

    internal IgnitionLibraryService(IgnitionApiClient api, CatalogSyncService catalog, SharedData sharedData, ILoggingService logger, string statePath)
    {
        _api = api;
        _catalog = catalog;
        _sharedData = sharedData;
        _logger = logger;
        _statePath = statePath;
    }

    /// <summary>
    /// Guards _state and the three matcher cache fields; every State read or write in this class
    /// happens inside it, and it is never held across an await.
    /// </summary>
    private readonly Lock _stateLock = new();
    /// <summary>
    /// Null until State is first read, then loaded from disk once and kept for the object's
    /// lifetime.
    /// </summary>
    private IgnitionLibraryState _state;
    /// <summary>
    /// The mirror instance and threshold the cached _matcher was built from, compared on each
    /// GetMatcherAsync call to decide whether to rebuild.
    /// </summary>
    private CatalogMirror _matcherSource;
    private IgnitionCatalogMatcher _matcher;
    private int _matcherThreshold;

    /// <summary>Minimum fuzzy score (0-100).</summary>
    public int FuzzyThreshold { get; set; } = 85;

    public CatalogSyncService Catalog => _catalog;

    /// <summary>Ignition4 page for a CDLC — the right-click target for "open in Ignition4".</summary>
    public static string CdlcUrl(int id) => $"{IgnitionApiClient.BaseUrl}cdlc/{id}";

    /// <summary>Matches every song against the catalog mirror.</summary>
    public async Task<IReadOnlyList<CatalogMatch>> MatchLibraryAsync(IReadOnlyList<Song> songs, CancellationToken ct = default)
    {
        // Null when there is no mirror or it has no entries; the null result, not an empty list,
        // is how BuildAsync tells "no catalog" apart.
        var matcher = await GetMatcherAsync(ct).ConfigureAwait(false);
        if (matcher is null)
        {
            return null;
        }
        Dictionary<string, int> confirmed;
        using (_stateLock.EnterScope())
        {
            // Copies the confirmed map under the lock so MatchAll runs outside it on a snapshot
            // that concurrent ConfirmMatchAsync writes cannot change.
            confirmed = new(State.ConfirmedMatches, StringComparer.OrdinalIgnoreCase);
        }
        return matcher.MatchAll(songs, confirmed);
    }

    /// <summary>
    /// Applies match results to the songs in place: sets update availability and records the matched
    /// catalog CDLC's genres on the song. Does not save — run a scan afterwards (or call
    /// <see cref="SharedData.SaveSongCollectionToFileAsync"/>) to persist.
    /// </summary>
    public int ApplyToSongs(IEnumerable<CatalogMatch> matches)
    {
        var updates = 0;
        foreach (var match in matches)
        {
            var song = match.Song;
            // The method is recorded only for matched results; an unmatched result clears any
            // earlier value.
            song.IgnitionMatchMethod = match.IsMatched ? match.Method.ToString() : null;
            song.IgnitionMatchConfidence = match.Confidence;
            song.LatestIgnitionVersion = match.LatestVersion;
            // Overwritten for every result, so a song whose match has no Entry ends up with a null
            // Genre.
            song.Genre = match.Entry?.Genres;
            // Short-circuiting means CatalogId.Value is read only once UpdateAvailable is true and
            // no confirmation is pending. Example: local 2.0, catalog 2.1, with 2.1 ignored gives
            // false, while ignoring only 2.0 would not suppress it.
            song.UpdateAvailable = match.UpdateAvailable && !match.NeedsConfirmation && !IsVersionIgnored(match.CatalogId.Value, match.LatestVersion);
            if (song.UpdateAvailable)
            {
                updates++;
            }
        }
        return updates;
    }

    /// <summary>
    /// Links a song to a specific catalog CDLC (by Ignition id) — for matches the app couldn't make
    /// confidently — and remembers it under the song's key so the next scan resolves it at once.
    /// Returns the result of saving the song collection.
    /// </summary>
    public async Task<bool> ConfirmMatchAsync(Song song, int ignitionId, CancellationToken ct = default)
    {
        // Zero or negative ids throw before the song or state is touched.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ignitionId);

        song.IgnitionId = ignitionId;
        // A song without a DlcKey still gets IgnitionId set, but nothing is persisted in
        // ConfirmedMatches for it.
        if (!string.IsNullOrEmpty(song.DlcKey))
        {
            using (_stateLock.EnterScope())
            {
                State.ConfirmedMatches[song.DlcKey] = ignitionId;
            }
            // Saved before re-matching; save failures are logged inside SaveStateAsync rather than
            // thrown.
            await SaveStateAsync().ConfigureAwait(false);
        }

        // Re-matches just this song so its flags reflect the link at once; without a usable mirror
        // the flags stay as they were, though the collection is still saved.
        var matcher = await GetMatcherAsync(ct).ConfigureAwait(false);
        if (matcher is not null)
        {
            ApplyToSongs([matcher.Match(song)]);
        }
        return await _sharedData.SaveSongCollectionToFileAsync().ConfigureAwait(false);
    }

    /// <summary>What's ignored, for picker pre-selection.</summary>
    public IReadOnlyList<IgnoredVersion> IgnoredVersions
    {
        get
        {
            using (_stateLock.EnterScope())
            {
                // Returns a copy so callers can enumerate it without holding the lock.
                return State.IgnoredVersions.ToList();
            }
        }
    }

    /// <summary>Whether this version of this CDLC has been dismissed.</summary>
    public bool IsVersionIgnored(int ignitionId, string version)
    {
        // A blank version never counts as ignored.
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }
        using (_stateLock.EnterScope())
        {
            // Equality goes through CompareVersions rather than string equality, so versions that
            // compare as 0 are treated as the same.
            return State.IgnoredVersions.Any(v => v.IgnitionId == ignitionId && SameVersion(v.Version, version));
        }
    }

    /// <summary>Records that a CDLC's version shouldn't be offered as an update.</summary>
    public Task IgnoreVersionAsync(int ignitionId, string version) =>
        IgnoreVersionsAsync([new IgnoredVersion(ignitionId, version)]);

    internal async Task IgnoreVersionsAsync(IReadOnlyList<IgnoredVersion> versions)
    {
        var changed = false;
        using (_stateLock.EnterScope())
        {
            foreach (var (ignitionId, version) in versions)
            {
                // Skips blank versions and pairs already ignored, so repeated calls cause no
                // write.
                if (!string.IsNullOrWhiteSpace(version) &&
                    !State.IgnoredVersions.Any(v => v.IgnitionId == ignitionId && SameVersion(v.Version, version)))
                {
                    // Keeps at most one ignored version per id. Example: ignoring 1.2 then 1.3 for
                    // id 42 leaves only 42/1.3.
                    State.IgnoredVersions.RemoveAll(v => v.IgnitionId == ignitionId);
                    State.IgnoredVersions.Add(new IgnoredVersion(ignitionId, version.Trim()));
                    changed = true;
                }
            }
        }
        // Writes only when something changed, and after leaving the lock, because SaveStateAsync
        // takes the lock itself.
        if (changed)
        {
            await SaveStateAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Removes whatever version was dismissed for this CDLC, so its update is offered again.</summary>
    public Task UnignoreVersionAsync(int ignitionId) => UnignoreVersionsAsync([ignitionId]);

    internal async Task UnignoreVersionsAsync(IReadOnlyList<int> ignitionIds)
    {
        // Duplicate ids collapse, and lookups inside RemoveAll stay constant-time.
        var ids = ignitionIds.ToHashSet();
        using (_stateLock.EnterScope())
        {
            // Returns without writing when none of the ids had an ignored entry.
            if (State.IgnoredVersions.RemoveAll(v => ids.Contains(v.IgnitionId)) == 0)
            {
                return;
            }
        }
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <inheritdoc cref="IgnitionApiClient.ToggleSaveCdlcAsync"/>
    public Task<ToggleSaveResult> ToggleSaveAsync(int ignitionId, CancellationToken ct = default) =>
        _api.ToggleSaveCdlcAsync(ignitionId, ct);

    /// <inheritdoc cref="IgnitionApiClient.ToggleLoveCdlcAsync"/>
    public Task<ToggleLoveResult> ToggleLoveAsync(int ignitionId, CancellationToken ct = default) =>
        _api.ToggleLoveCdlcAsync(ignitionId, ct);

    /// <summary>
    /// Builds the Library-view snapshot. Updates come from matching against the mirror; without a
    /// mirror they come from the account's collection feed. The account lists are loaded only when
    /// requested.
    /// </summary>
    public async Task<IgnitionLibrarySnapshot> BuildAsync(IReadOnlyList<Song> songs, bool includeAccountLists = true, CancellationToken ct = default)
    {
        // Null here means no usable mirror, which switches update detection to the collection
        // feed.
        var matches = await MatchLibraryAsync(songs, ct).ConfigureAwait(false);
        var hasCatalog = matches is not null;

        // All three tasks start before any await so the requests run concurrently; skipped ones
        // are already-completed placeholders.
        var favoritesTask = includeAccountLists
            ? _api.GetSavedAndLovedAsync(ct)
            : Task.FromResult<IgnitionFavoritesResult>(null);
        var recommendationsTask = includeAccountLists
            ? _api.GetRecommendationsAsync(ct)
            : Task.FromResult<IgnitionRecommendationsResponse>(null);
        // The feed is fetched only for account lists without a catalog; otherwise the placeholder
        // is an empty list marked complete.
        Task<(List<IgnitionCollectionUpdate>, bool)> collectionTask = includeAccountLists && !hasCatalog
            ? _api.GetCollectionUpdatesAsync(ct)
            : Task.FromResult<(List<IgnitionCollectionUpdate>, bool)>((new List<IgnitionCollectionUpdate>(), true));

        // Any faulted request propagates from here, so one failing call fails the whole build.
        await Task.WhenAll(favoritesTask, recommendationsTask, collectionTask).ConfigureAwait(false);

        // Built after matching so songs matched without pending confirmation can also be found by
        // their catalog id.
        var library = new LibraryIndex(songs, matches);
        var notInLibrary = 0;
        List<IgnitionUpdateItem> updates;
        if (hasCatalog)
        {
            updates = UpdatesFromCatalog(matches);
        }
        else
        {
            // The task has already finished, so this await only unpacks the feed.
            var (feed, _) = await collectionTask;
            updates = UpdatesFromCollection(feed, library, out notInLibrary);
        }

        var favorites = await favoritesTask;
        var recommendations = await recommendationsTask;
        var (recommended, recommendationsEmpty, recommendationsMessage) =
            BuildRecommendations(recommendations, favorites, library, includeAccountLists);

        // Only the collection feed can be partial; catalog-based updates are never flagged
        // incomplete. Example: a feed reporting complete = false sets UpdatesIncomplete to true.
        var updatesIncomplete = includeAccountLists && !hasCatalog;
        if (updatesIncomplete)
        {
            var (_, complete) = await collectionTask;
            updatesIncomplete = !complete;
        }

        return new IgnitionLibrarySnapshot
        {
            Updates = updates,
            SavedNotDownloaded = favorites is null ? [] : BuildSavedNotDownloaded(favorites, library),
            Recommended = recommended,
            RecommendationsEmpty = recommendationsEmpty,
            RecommendationsMessage = recommendationsMessage,
            RecommendationsLoaded = recommendations is not null,
            FavoritesLoaded = favorites is not null,
            UpdatesIncomplete = updatesIncomplete,
            UpdatesNotInLibrary = notInLibrary,
            OnlyInLibrary = matches?.Where(m => !m.IsMatched).Select(m => m.Song).ToList() ?? [],
            Matched = matches?.Where(m => m.IsMatched).ToList() ?? [],
            HasCatalog = hasCatalog,
            CatalogSyncedAt = _catalog.LastSyncedAt,
        };
    }

    /// <summary>
    /// Unlike ApplyToSongs, matches that still need confirmation are not excluded here; results are
    /// sorted by artist then title, ignoring case.
    /// </summary>
    internal List<IgnitionUpdateItem> UpdatesFromCatalog(IEnumerable<CatalogMatch> matches) =>
        matches
            .Where(m => m.IsMatched && m.UpdateAvailable && !IsVersionIgnored(m.CatalogId.Value, m.LatestVersion))
            .Select(m => new IgnitionUpdateItem
            {
                Song = m.Song,
                IgnitionId = m.Entry.Id,
                Artist = m.Entry.Artist,
                Title = m.Entry.Title,
                Charter = m.Entry.Author,
                LocalVersion = m.LocalVersion,
                LatestVersion = m.Entry.Version ?? "",
                LastUpdated = m.Entry.LastUpdated,
                AlbumArtUrl = m.Entry.AlbumArtUrl,
                Method = m.Method,
                Confidence = m.Confidence,
                Source = UpdateSource.Catalog,
            })
            .OrderBy(u => u.Artist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(u => u.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Keeps feed order; items that are blank or ignored are skipped without being counted in
    /// notInLibrary.
    /// </summary>
    internal List<IgnitionUpdateItem> UpdatesFromCollection(List<IgnitionCollectionUpdate> feed, LibraryIndex library, out int notInLibrary)
    {
        var updates = new List<IgnitionUpdateItem>();
        notInLibrary = 0;
        foreach (var item in feed)
        {
            // Prefers CurrentVersion and falls back to Version.
            var latest = item.CurrentVersion ?? item.Version;
            if (string.IsNullOrWhiteSpace(latest) || IsVersionIgnored(item.Id, latest))
            {
                continue;
            }

            // Looks up by id first, then by the cleaned artist and title key.
            var song = library.Find(item.Id, item.Artist?.Name, item.Title);
            if (song is null)
            {
                notInLibrary++;
                continue;
            }

            // Compared against the best local version, and skipped unless the feed version is
            // newer.
            var local = IgnitionCollectionComparer.BestLocalVersion(song);
            if (!IgnitionCatalogMatcher.IsNewer(latest, local))
            {
                continue;
            }

            var sameId = song.IgnitionId == item.Id;
            // Confidence is 100 for the same id or the same charter, else 90, while Method is
            // Exact only for the same id. Example: different id with a matching charter gives
            // Fuzzy at 100.
            var confidence = sameId || IgnitionCatalogMatcher.SameCharter(song.PackageAuthor, item.Author?.Name) ? 100 : 90;
            updates.Add(new()
            {
                Song = song,
                IgnitionId = item.Id,
                Artist = item.Artist?.Name ?? "",
                Title = item.Title ?? "",
                Charter = item.Author?.Name,
                LocalVersion = local,
                LatestVersion = latest,
                LastUpdated = ParseDate(item.UpdatedAt),
                AlbumArtUrl = item.AlbumArtUrl,
                Method = sameId ? CatalogMatchMethod.Exact : CatalogMatchMethod.Fuzzy,
                Confidence = confidence,
                Source = UpdateSource.Collection,
            });
        }
        return updates;
    }

    private static List<IgnitionRemoteItem> BuildSavedNotDownloaded(IgnitionFavoritesResult favorites, LibraryIndex library)
    {
        // Id sets used to flag each item as saved, loved or both.
        var loved = favorites.Loved.Select(c => c.Id).ToHashSet();
        var saved = favorites.Saved.Select(c => c.Id).ToHashSet();
        // Saved comes first and DistinctBy keeps the first occurrence, so an item in both lists is
        // taken from Saved; items already found locally are dropped.
        return favorites.Saved
            .Concat(favorites.Loved)
            .DistinctBy(c => c.Id)
            .Where(c => library.Find(c.Id, c.Artist?.Name, c.Title) is null)
            .Select(c => new IgnitionRemoteItem
            {
                IgnitionId = c.Id,
                Artist = c.Artist?.Name ?? "",
                Title = c.Title ?? "",
                Album = c.Album,
                Charter = c.Author?.Name,
                Version = c.Version,
                AlbumArtUrl = c.AlbumArtUrl,
                IsSaved = saved.Contains(c.Id),
                IsLoved = loved.Contains(c.Id),
            })
            .ToList();
    }

    private static (List<IgnitionRemoteItem> Items, bool Empty, string Message) BuildRecommendations(
        IgnitionRecommendationsResponse response,
        IgnitionFavoritesResult favorites,
        LibraryIndex library,
        bool requested)
    {
        // Not requested: no message and not empty, so nothing is shown.
        if (!requested)
        {
            return ([], Empty: false, null);
        }
        // Requested but failed: a message is shown, but Empty stays false so it is not presented
        // as "no recommendations".
        if (response is null)
        {
            return ([], Empty: false, "Couldn't load recommendations. Check that you're signed in.");
        }

        // Loved comes from favorites, with none marked loved when favorites are missing; IsSaved
        // comes from the recommendation itself.
        var loved = favorites?.Loved.Select(c => c.Id).ToHashSet() ?? [];
        var recommended = response.Recommendations
            .Where(r => r.Cdlc != null)
            .Select(r =>
            {
                var c = r.Cdlc;
                var local = library.Find(c.Id, c.Artist?.Name, c.Title);
                return new IgnitionRemoteItem
                {
                    IgnitionId = c.Id,
                    Artist = c.Artist?.Name ?? "",
                    Title = c.Title ?? "",
                    Album = c.Album,
                    Charter = c.Author?.Name,
                    AlbumArtUrl = c.AlbumArtUrl,
                    InLibrary = local is not null,
                    LocalSong = local,
                    IsSaved = c.IsSaved,
                    IsLoved = loved.Contains(c.Id),
                    Score = r.Score,
                    Reasons = r.Reasons ?? [],
                };
            })
            .ToList();

        // An empty list prefers the server's error text over the default message.
        return recommended.Count > 0
            ? (recommended, Empty: false, null)
            : ([], Empty: true, string.IsNullOrWhiteSpace(response.Error) ? NoRecommendationsMessage : response.Error);
    }

    private async Task<IgnitionCatalogMatcher> GetMatcherAsync(CancellationToken ct)
    {
        // With no mirror, returns null without loading anything.
        if (!_catalog.HasMirror)
        {
            return null;
        }
        var mirror = await _catalog.LoadAsync(ct).ConfigureAwait(false);
        // An empty mirror is treated as no catalog at all.
        if (mirror.Entries.Count == 0)
        {
            return null;
        }
        using (_stateLock.EnterScope())
        {
            // Rebuilds on first use, when LoadAsync returns a different mirror instance, or when
            // FuzzyThreshold changed; reuse depends on reference identity.
            if (_matcher is null || !ReferenceEquals(_matcherSource, mirror) || _matcherThreshold != FuzzyThreshold)
            {
                // Built under the lock, so concurrent callers share one matcher instance.
                _matcher = new(mirror.Entries, FuzzyThreshold);
                _matcherSource = mirror;
                _matcherThreshold = FuzzyThreshold;
            }
            return _matcher;
        }
    }

    // ---- state persistence ---------------------------------------------------------------------

    private IgnitionLibraryState State => _state ??= LoadState();

    private IgnitionLibraryState LoadState()
    {
        try
        {
            // A missing file falls through to a fresh empty state.
            if (File.Exists(_statePath))
            {
                var state = JsonSerializer.Deserialize<IgnitionLibraryState>(File.ReadAllText(_statePath), FileOptions);
                if (state is not null)
                {
                    // Nulls are normalised, and the dictionary is rebuilt with a case-insensitive
                    // comparer because deserialization creates one with the default comparer.
                    state.IgnoredVersions ??= [];
                    state.ConfirmedMatches = new Dictionary<string, int>(
                        state.ConfirmedMatches ?? new Dictionary<string, int>(),
                        StringComparer.OrdinalIgnoreCase);
                    return state;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Unreadable JSON or file errors give a fresh state, which is then cached, so the next
            // save replaces the file; other exceptions propagate.
            _logger.Log(LogLevel.Warning, $"Could not read {Path.GetFileName(_statePath)}: {ex.Message}");
        }
        return new IgnitionLibraryState { ConfirmedMatches = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) };
    }

    private async Task SaveStateAsync()
    {
        string json;
        using (_stateLock.EnterScope())
        {
            // Serialized under the lock for a consistent snapshot; the disk write happens outside
            // it.
            json = JsonSerializer.Serialize(State, FileOptions);
        }

        // A unique temp name keeps concurrent saves apart, and the move replaces the target only
        // after the full text is written.
        var temp = $"{_statePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            var directory = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await File.WriteAllTextAsync(temp, json).ConfigureAwait(false);
            File.Move(temp, _statePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                // Best-effort cleanup; its own errors are ignored so the original failure is still
                // logged.
                File.Delete(temp);
            }
            catch
            {
            }
            // Failures are logged, not thrown, so callers go on with the in-memory state.
            _logger.Log(LogLevel.Warning, $"Could not save {Path.GetFileName(_statePath)}: {ex.Message}");
        }
    }

    private static bool SameVersion(string a, string b) => IgnitionCollectionComparer.CompareVersions(a, b) == 0;

    /// <summary>
    /// AssumeUniversal reads strings without an offset as UTC; null or unparseable input gives
    /// null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date
            : null;

    /// <summary>
    /// The state file is camelCase, indented JSON, used for both reading and writing.
    /// </summary>
    private static readonly JsonSerializerOptions FileOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Finds local songs by Ignition id or by a cleaned artist|title key.
    /// </summary>
    internal sealed class LibraryIndex
    {
        /// <summary>
        /// TryAdd is used throughout, so on duplicates the first song added keeps the slot.
        /// </summary>
        private readonly Dictionary<int, Song> _byId = [];
        private readonly Dictionary<string, Song> _byKey = new(StringComparer.Ordinal);

        // Matched songs also answer by the catalog id they were matched to.
        public LibraryIndex(IReadOnlyList<Song> songs, IReadOnlyList<CatalogMatch> matches)
        {
            foreach (var song in songs)
            {
                // Only positive ids are indexed.
                if (song.IgnitionId is { } id and > 0)
                {
                    _byId.TryAdd(id, song);
                }
                // Songs whose cleaned artist or title is empty get no key entry.
                if (Key(song.ArtistName?.Value, song.Title?.Value) is { } key)
                {
                    _byKey.TryAdd(key, song);
                }
            }

            if (matches is not null)
            {
                // Added after all songs, so a song's own IgnitionId takes precedence over an id
                // assigned by matching.
                foreach (var match in matches.Where(m => m.IsMatched && !m.NeedsConfirmation))
                {
                    _byId.TryAdd(match.CatalogId.Value, match.Song);
                }
            }
        }

        public Song Find(int id, string artist, string title)
        {
            // An unknown id, including 0, falls back to the artist and title key.
            var song = _byId.GetValueOrDefault(id);
            if (song is null)
            {
                var key = Key(artist, title);
                if (key is null)
                {
                    return null;
                }
                song = _byKey.GetValueOrDefault(key);
            }
            return song;
        }

        private static string Key(string artist, string title)
        {
            var a = IgnitionCatalogMatcher.Clean(artist);
            var t = IgnitionCatalogMatcher.Clean(title);
            // Null when either part cleans to empty, which makes Find return null for such
            // lookups.
            return a.Length > 0 && t.Length > 0 ? $"{a}|{t}" : null;
        }
    }
}
