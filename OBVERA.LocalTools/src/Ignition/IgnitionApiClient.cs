/*
 * Wraps an HttpClient to call Ignition's REST endpoints for CDLC search, favourites and
 * collection, catalogue sync feeds, the user profile, notifications, progression panes,
 * announcements, the plugin catalogue and diagnostics upload. Every request goes through
 * SendAsync, which reads a bearer token from the supplied delegate at send time, so a refreshed
 * token is picked up on the next call. Most public methods catch every exception except a
 * cancellation the caller asked for, log it at Warning or Error via IsTransient, and return an
 * empty, null or false result; the catalogue sync pages and SearchCdlcByAuthorOrThrowAsync let
 * failures propagate instead. Multi-page reads go through GetPaginatedAsync or WalkSearchAsync,
 * which return what they gathered together with a flag saying whether the walk ended on the data
 * or on a cap or failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Plugins;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Ignition
{
    public partial class IgnitionApiClient
    {
        /// <summary>
        /// Every path passed to this client is relative (for example "cdlcs?..."), so the
        /// HttpClient needs a BaseAddress for them to resolve.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Called once per request in SendAsync; a null or empty token sends the request with no
        /// Authorization header at all.
        /// </summary>
        private readonly Func<string> _getToken;
        private readonly ILoggingService _logger;

        /// <summary>
        /// The snake_case naming policy maps a C# property such as LastPage to the JSON key
        /// "last_page", and RequiredScopes to "required_scopes". It is used for every Ignition body
        /// except the plugin catalogue and announcements.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        /// <summary>
        /// No naming policy, so JSON keys must match the C# property names, ignoring case; used
        /// only for the obvera/plugins and obvera/announcements documents.
        /// </summary>
        private static readonly JsonSerializerOptions PluginCatalogJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Caps WalkSearchAsync; with its fixed 50 rows per page that is at most 1000 rows examined
        /// per search.
        /// </summary>
        private const int SearchPageLimit = 20;

        /// <summary>
        /// Relative paths; AchievementsPath carries its own query string, so the
        /// unseen-achievements request is always limited to 20.
        /// </summary>
        internal const string ReportsPath = "reports/on-my-content";
        internal const string AchievementsPath = "achievements/unseen?limit=20";
        internal const string AchievementsSeenPath = "achievements/seen";
        internal const string DiagnosticsUploadPath = "obvera/diagnostics";

        public IgnitionApiClient(HttpClient http, Func<string> getToken, ILoggingService logger)
        {
            _http = http;
            _getToken = getToken;
            _logger = logger;
        }

        // ---- retriability ----

        private static bool IsCallerCancel(Exception ex, CancellationToken ct) =>
            ex is OperationCanceledException && ct.IsCancellationRequested;

        /// <summary>
        /// Arm order matters: an HttpRequestException carrying a status is judged by
        /// IsTransientStatus, while one without a status (for example a connection failure) falls
        /// to the next arm and counts as transient. OperationCanceledException counts as transient,
        /// which covers HttpClient's own timeout when the caller's token was not cancelled.
        /// Example: a 404 from EnsureSuccessStatusCode gives false; a 503 gives true.
        /// </summary>
        internal static bool IsTransient(Exception ex) =>
            ex switch
            {
                OperationCanceledException => true,
                TimeoutException => true,
                IOException => true,
                HttpRequestException { StatusCode: { } s } => IsTransientStatus(s),
                HttpRequestException => true,
                _ => false
            };

        /// <summary>
        /// 401, 408, 429 and every 5xx count as transient. Example: 503 gives true, 404 and 403
        /// give false.
        /// </summary>
        internal static bool IsTransientStatus(HttpStatusCode s) =>
            s is HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                || (int)s >= 500;

        /// <summary>
        /// Logs only the exception message, no stack trace; the level is Warning for transient
        /// failures and Error for everything else.
        /// </summary>
        private void LogFailure(string what, Exception ex) =>
            _logger.Log(IsTransient(ex) ? LogLevel.Warning : LogLevel.Error, $"Ignition {what} failed: {ex.Message}");

        // ---- request helpers ----

        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content, CancellationToken ct)
        {
            // A new HttpRequestMessage is built on every call because HttpClient will not send the
            // same request message twice.
            var request = new HttpRequestMessage(method, url) { Content = content };
            // The token is read per request, not cached, so each call sees the delegate's current
            // value.
            var token = _getToken();
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The response is returned whatever its status; each caller decides whether to check
            // it and owns its disposal.
            return _http.SendAsync(request, ct);
        }

        private Task<HttpResponseMessage> GetAsync(string url, CancellationToken ct) =>
            SendAsync(HttpMethod.Get, url, null, ct);

        private Task<HttpResponseMessage> PostAsync(string url, HttpContent content, CancellationToken ct) =>
            SendAsync(HttpMethod.Post, url, content, ct);

        private Task<HttpResponseMessage> PatchAsync(string url, HttpContent content, CancellationToken ct) =>
            SendAsync(HttpMethod.Patch, url, content, ct);

        /// <summary>
        /// Disposes the response after reading the body. A non-success status throws
        /// HttpRequestException with StatusCode set, which IsTransient then classifies; a JSON null
        /// body returns null.
        /// </summary>
        private async Task<T> GetFromJsonAsync<T>(string url, JsonSerializerOptions options, CancellationToken ct)
        {
            using var response = await GetAsync(url, ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(options, ct);
        }

        // ---- CDLC search ----

        public async Task<List<IgnitionCDLC>> SearchCdlcAsync(
            string? artist = null, string? title = null, string? album = null, string? author = null,
            CancellationToken ct = default)
        {
            // Non-blank fields are trimmed and kept in the fixed order artist, title, album,
            // author. Example: artist " Muse " and title "Uprising" give q "Muse Uprising" and the
            // URL cdlcs?q=Muse%20Uprising&per_page=50.
            var queryParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(artist)) queryParts.Add(artist.Trim());
            if (!string.IsNullOrWhiteSpace(title)) queryParts.Add(title.Trim());
            if (!string.IsNullOrWhiteSpace(album)) queryParts.Add(album.Trim());
            if (!string.IsNullOrWhiteSpace(author)) queryParts.Add(author.Trim());

            // With every field blank the query becomes "cdlcs?q=&per_page=50", an unfiltered
            // request.
            var q = queryParts.Count > 0 ? string.Join(" ", queryParts) : "";
            var url = $"cdlcs?q={Uri.EscapeDataString(q)}&per_page=50";

            try
            {
                // Only the first page of 50 is read; a null body or null Data yields an empty
                // list.
                return (await GetFromJsonAsync<IgnitionPage<IgnitionCDLC>>(url, JsonOptions, ct))?.Data
                    ?? new List<IgnitionCDLC>();
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                // Any failure also returns an empty list, so to the caller it looks the same as a
                // search with no hits.
                LogFailure("search", ex);
                return new List<IgnitionCDLC>();
            }
        }

        /// <summary>Search by author with pagination - returns the matching CDLCs from up to SearchPageLimit pages.</summary>
        public async Task<List<IgnitionCDLC>> SearchCdlcByAuthorAsync(string authorName, CancellationToken ct = default) =>
            await PaginatedSearchAsync(authorName, c => c.Author?.Name, ct);

        /// <summary>Search by artist with pagination - returns the matching CDLCs from up to SearchPageLimit pages.</summary>
        public async Task<List<IgnitionCDLC>> SearchCdlcByArtistAsync(string artistName, CancellationToken ct = default) =>
            await PaginatedSearchAsync(artistName, c => c.Artist?.Name, ct);

        /// <summary>
        /// Returns only the Items of the walk and drops the Capped flag; on a transport failure it
        /// returns the matches collected from the pages that succeeded before it.
        /// </summary>
        private async Task<List<IgnitionCDLC>> PaginatedSearchAsync(
            string name, Func<IgnitionCDLC, string> selector, CancellationToken ct)
        {
            try
            {
                return (await WalkSearchAsync(name, selector, ct)).Items;
            }
            catch (PartialSearchException ex)
            {
                // The inner exception is the real failure, so logging it lets IsTransient choose
                // Warning or Error from its actual type.
                LogFailure("paginated search", ex.InnerException);
                return ex.SoFar;
            }
        }

        /// <summary>
        /// Like <see cref="SearchCdlcByAuthorAsync"/>, but lets the transport failure propagate to the caller instead of
        /// folding it into an empty result, so "found nothing" and "stopped part way" stay distinguishable.
        /// </summary>
        public async Task<(List<IgnitionCDLC> Items, bool Capped)> SearchCdlcByAuthorOrThrowAsync(
            string authorName, CancellationToken ct = default)
        {
            // A caller cancellation is excluded by WalkSearchAsync's filter, so it is never
            // wrapped and leaves this method as a plain OperationCanceledException.
            try
            {
                return await WalkSearchAsync(authorName, c => c.Author?.Name, ct);
            }
            catch (PartialSearchException ex)
            {
                // The failure is logged here before it is rethrown, so callers do not need to log
                // it again.
                LogFailure("paginated search", ex.InnerException);
                // Rethrow the ORIGINAL exception so the caller sees its type rather than a wrapper.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw; // unreachable - Throw() always throws - but the compiler needs to see the method leave normally
            }
        }

        /// <summary>
        /// Walks pages 1 to SearchPageLimit of the free-text search for name and keeps only rows
        /// whose selected field equals name after trimming, ignoring case, because the server's q
        /// match is broader. Capped is true only when every page was full and the cap, not the
        /// data, ended the walk.
        /// </summary>
        private async Task<(List<IgnitionCDLC> Items, bool Capped)> WalkSearchAsync(
            string name, Func<IgnitionCDLC, string> selector, CancellationToken ct)
        {
            var allResults = new List<IgnitionCDLC>();
            int page = 1;

            while (page <= SearchPageLimit)
            {
                try
                {
                    // Rows per page are fixed at 50, matching the short-page test below.
                    var result = await GetFromJsonAsync<IgnitionPage<IgnitionCDLC>>(
                        $"cdlcs?q={Uri.EscapeDataString(name)}&per_page={50}&page={page}", JsonOptions, ct);

                    var data = result?.Data;
                    // An empty page means the results ran out, so the walk is complete and not
                    // capped.
                    if (data == null || data.Count == 0)
                        return (allResults, false);

                    // Example with name "Muse" and the author selector: an author named " muse "
                    // matches, "Muse Fan" does not, and a null author gives null, which never
                    // equals "Muse".
                    var matches = data
                        .Where(c => string.Equals(selector(c)?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

                    // AddRange enumerates the lazy Where here, so the selector runs once per row
                    // of this page.
                    allResults.AddRange(matches);

                    // Check if there are more pages
                    if (data.Count < 50 || (result!.LastPage > 0 && page >= result.LastPage))
                        return (allResults, false);
                }
                catch (Exception ex) when (!IsCallerCancel(ex, ct))
                {
                    // The exception is a TRANSPORT/HTTP failure (GetFromJsonAsync throws HttpRequestException on a non-success
                    // status). It must not be swallowed here, because a failed request and an empty search result would then
                    // look identical to the caller.
                    throw new PartialSearchException(allResults, ex);
                }
                // Reached only after a full page that was not the last one. Example: with
                // last_page 3, page 3 returns; with no last_page the walk goes on until a short or
                // empty page, or stops capped after page 20.
                page++;
            }

            // Walked SearchPageLimit pages and always found more: the cap is what stopped it, not the data. The result is the
            // first SearchPageLimit pages of matches, which is a real result but not an exhaustive one.
            return (allResults, true);
        }

        /// <summary>Carries what was found before the transport failure, so a caller that tolerates a partial answer still has it.</summary>
        private sealed partial class PartialSearchException : Exception
        {
            /// <summary>
            /// Holds the same list WalkSearchAsync was filling, that is the matches from every page
            /// that completed before the failing request.
            /// </summary>
            public List<IgnitionCDLC> SoFar { get; }
        }

        /// <summary>
        /// Passes only artist and title to the search, then requires an exact trimmed,
        /// case-insensitive match on both. A single match is returned; several are narrowed by
        /// album, and the method returns null unless exactly one survives.
        /// </summary>
        public async Task<IgnitionCDLC?> FindExactCdlcAsync(
            string artist, string title, string? album, string? author, CancellationToken ct = default)
        {
            // SearchCdlcAsync turns failures into an empty list, so a null result here also covers
            // a failed request.
            var results = await SearchCdlcAsync(artist, title, null, null, ct);
            if (results.Count == 0) return null;

            var artistMatch = results.Where(c =>
                string.Equals(c.Artist?.Name?.Trim(), artist.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.Title?.Trim(), title.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (artistMatch.Count == 0) return null;
            if (artistMatch.Count == 1) return artistMatch[0];

            // string.Equals treats two nulls as equal, so a null album selects the candidates that
            // have no album. Example: candidates with albums "Live" and null, asked with album
            // null, return the one with no album.
            var albumMatch = artistMatch.Where(c =>
                string.Equals(c.Album?.Trim(), album?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            // Zero or several album matches give null rather than a guess.
            return albumMatch.Count == 1 ? albumMatch[0] : null;
        }

        // ---- Collection / favorites ----

        /// <summary>
        /// Aggregates all Ignition "Your Favorites" relationship lists into one structure: Saved (downloads),
        /// Loved (CDLCs), Creators, and Artists.
        /// </summary>
        public async Task<IgnitionFavoritesResult?> GetFavoritesAsync(CancellationToken ct = default)
        {
            try
            {
                // All four requests start before anything is awaited, so they run at the same
                // time.
                var savedTask = GetPaginatedAsync<IgnitionCDLC>("favorites/saved", ct);
                var lovedTask = GetPaginatedAsync<IgnitionCDLC>("favorites/loved", ct);
                var artistsTask = GetPaginatedAsync<IgnitionFavoriteArtist>("favorites/artists", ct);
                var creatorsTask = GetPaginatedAsync<IgnitionFavoriteCreator>("favorites/creators", ct);

                // If any list throws, the whole result is null even when the others succeeded; a
                // failure past page 1 does not throw, it only shortens that list.
                await Task.WhenAll(savedTask, lovedTask, artistsTask, creatorsTask);

                // The tasks are already complete here, so awaiting them just reads their results;
                // each Complete flag is dropped.
                return new IgnitionFavoritesResult
                {
                    Saved = (await savedTask).Items,
                    Loved = (await lovedTask).Items,
                    Artists = (await artistsTask).Items,
                    Creators = (await creatorsTask).Items
                };
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("get favorites", ex);
                return null;
            }
        }

        /// <summary>Saved + Loved CDLC lists only; <see cref="GetFavoritesAsync"/> also fetches Artists/Creators.</summary>
        internal async Task<IgnitionFavoritesResult?> GetSavedAndLovedAsync(CancellationToken ct = default)
        {
            try
            {
                // Both requests start before the await and run at the same time; a failure in
                // either makes the whole result null.
                var savedTask = GetPaginatedAsync<IgnitionCDLC>("favorites/saved", ct);
                var lovedTask = GetPaginatedAsync<IgnitionCDLC>("favorites/loved", ct);

                await Task.WhenAll(savedTask, lovedTask);

                // Artists and Creators keep whatever defaults IgnitionFavoritesResult gives them.
                return new IgnitionFavoritesResult
                {
                    Saved = (await savedTask).Items,
                    Loved = (await lovedTask).Items
                };
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("get favorites", ex);
                return null;
            }
        }

        public async Task<(List<IgnitionCDLC> Items, bool Complete)> GetUserCollectionWithStatusAsync(CancellationToken ct = default)
        {
            // The collection is walked up to 250 pages, more than the default 50 of
            // GetPaginatedAsync.
            try { return await GetPaginatedAsync<IgnitionCDLC>("collection", ct, 250); }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("get collection", ex);
                // A failure returns the same shape as an empty, incomplete collection, so Complete
                // false covers both partial and failed reads.
                return (new List<IgnitionCDLC>(), false);
            }
        }

        /// <summary>
        /// Appends pages 1 to maxPages of endpoint; Complete is true only when an empty page, the
        /// last page or a short page ended the walk. An exception on page 1 propagates, while a
        /// non-success status on any page, page 1 included, returns the rows so far with Complete
        /// false instead of throwing.
        /// </summary>
        private async Task<(List<T> Items, bool Complete)> GetPaginatedAsync<T>(string endpoint, CancellationToken ct, int maxPages = 50)
        {
            var all = new List<T>();
            // Example: "collection" gives "collection?page=1", while an endpoint such as "x?a=1"
            // gives "x?a=1&page=2".
            char sep = endpoint.Contains('?') ? '&' : '?';
            int page = 1;

            while (page <= maxPages)
            {
                HttpResponseMessage response;
                // Only the send is guarded: a transient exception on page 2 or later ends the walk
                // as partial, while page 1 failures and non-transient exceptions leave the method.
                try
                {
                    response = await GetAsync($"{endpoint}{sep}page={page}", ct);
                }
                catch (Exception ex) when (page > 1 && !IsCallerCancel(ex, ct) && IsTransient(ex))
                {
                    // Page 1 failing propagates the exception. A LATER page failing transiently keeps everything
                    // already fetched and reports the result as partial.
                    _logger.Log(LogLevel.Warning,
                        $"Ignition {endpoint} page {page} failed ({ex.Message}). Results are partial.");
                    return (all, false);
                }
                // Disposes the response on every exit from this block, including the early
                // returns.
                using (response)
                {
                    // Unlike an exception, a non-success status never throws here; on page 1 it
                    // yields an empty list with Complete false.
                    if (!response.IsSuccessStatusCode)
                    {
                        var status = response.StatusCode;
                        _logger.Log(LogLevel.Warning,
                            $"Ignition {endpoint} page {page} returned {(int)status}. Results are partial.");
                        // Non-transient statuses such as 403 or 404 are also logged at Error, on
                        // top of the Warning above.
                        if (!IsTransientStatus(status))
                            _logger.Log(LogLevel.Error, $"Ignition {endpoint} returned {(int)status}");
                        return (all, false);
                    }

                    // A malformed body throws JsonException, which is not caught here and leaves
                    // the method even on later pages.
                    var result = await response.Content.ReadFromJsonAsync<IgnitionPage<T>>(JsonOptions, ct);
                    // A literal JSON null body counts as a failed page, not as the end of the
                    // data.
                    if (result == null)
                    {
                        _logger.Log(LogLevel.Warning, $"Ignition {endpoint} page {page} was empty. Results are partial.");
                        _logger.Log(LogLevel.Error, $"Ignition {endpoint} returned a page that did not deserialize");
                        return (all, false);
                    }

                    var data = result.Data;
                    // An empty page is the normal end of the walk, so the result is complete.
                    if (data == null || data.Count == 0)
                        return (all, true);

                    all.AddRange(data);

                    // No pagination meta at all is not proof of completion. Keep walking until the API returns a short
                    // page or an empty one.
                    int lastPage = result.LastPage;
                    // The missing-meta warning is written only once, on page 1.
                    if (lastPage <= 0 && page == 1)
                        _logger.Log(LogLevel.Warning, $"Ignition {endpoint}: no pagination meta; walking until a short or empty page.");
                    // Example: last_page 4 ends the walk after page 4; per_page 25 with 10 rows
                    // returned ends it as a short page. With both values 0 the walk goes on to the
                    // next page.
                    if ((lastPage > 0 && page >= lastPage) ||
                        (result.PerPage > 0 && data.Count < result.PerPage))
                        return (all, true);

                    // Advances only after a full page that was not known to be the last.
                    page++;
                }
            }

            // Reached only after maxPages full pages, so there may be more data on the server.
            _logger.Log(LogLevel.Warning, $"Ignition {endpoint} hit the {maxPages}-page cap. Results are partial.");
            return (all, false);
        }

        // ---- Catalog sync (cursor feeds) ----

        public async Task<IgnitionCdlcSyncPage> GetCatalogSyncPageAsync(
            string? updatedSince = null,
            string? cursor = null,
            int perPage = 5000,
            CancellationToken ct = default)
        {
            // perPage is clamped to 1 to 5000, so 0 becomes 1 and 10000 becomes 5000.
            var url = $"catalog/cdlcs/sync?per_page={Math.Clamp(perPage, 1, 5000)}";
            // Optional parameters are added only when they are non-empty, and they are
            // URI-escaped.
            if (!string.IsNullOrEmpty(updatedSince))
                url += "&updated_since=" + Uri.EscapeDataString(updatedSince);
            if (!string.IsNullOrEmpty(cursor))
                url += "&cursor=" + Uri.EscapeDataString(cursor);

            // Nothing is caught here: HTTP errors surface as HttpRequestException, and a JSON null
            // body becomes InvalidDataException, so the caller must handle every failure.
            return await GetFromJsonAsync<IgnitionCdlcSyncPage>(url, JsonOptions, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("catalog/cdlcs/sync returned an empty body.");
        }

        public async Task<IgnitionCdlcDeletionsPage> GetCatalogDeletionsPageAsync(
            string? deletedSince = null,
            string? cursor = null,
            int perPage = 5000,
            CancellationToken ct = default)
        {
            // Same clamp as the sync feed, 1 to 5000 rows per page.
            var url = $"catalog/cdlcs/deletions?per_page={Math.Clamp(perPage, 1, 5000)}";
            if (!string.IsNullOrEmpty(deletedSince))
                url += "&deleted_since=" + Uri.EscapeDataString(deletedSince);
            if (!string.IsNullOrEmpty(cursor))
                url += "&cursor=" + Uri.EscapeDataString(cursor);

            // Like the sync feed, failures propagate; a null body throws InvalidDataException.
            return await GetFromJsonAsync<IgnitionCdlcDeletionsPage>(url, JsonOptions, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("catalog/cdlcs/deletions returned an empty body.");
        }

        public async Task<(List<IgnitionCollectionUpdate> Items, bool Complete)> GetCollectionUpdatesAsync(
            CancellationToken ct = default)
        {
            // Walks at most 100 pages; failures become an empty, incomplete result.
            try { return await GetPaginatedAsync<IgnitionCollectionUpdate>("collection/updates", ct, 100).ConfigureAwait(false); }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("get collection updates", ex);
                return (new List<IgnitionCollectionUpdate>(), false);
            }
        }

        // ---- User profile ----

        public async Task<(IgnitionUser? User, bool Unauthorized)> GetUserProfileAsync(CancellationToken ct = default)
        {
            try
            {
                // The response is disposed when the method leaves, on every path.
                using var response = await GetAsync("users/me", ct);
                if (!response.IsSuccessStatusCode)
                {
                    // A 401 is surfaced as a flag so the caller can clear the user's identity and prompt for re-login.
                    _logger.Log(LogLevel.Warning,
                        $"Ignition /users/me returned {(int)response.StatusCode}. Token may be expired or missing 'user:read' scope.");
                    // The flag is true only for a 401; any other status, and any exception below,
                    // gives false, so only an explicit 401 marks the token as rejected.
                    return (null, response.StatusCode == HttpStatusCode.Unauthorized);
                }

                // Accepts both a body wrapped as {"data":{...}} and a bare user object. A body
                // that is not a JSON object makes TryGetProperty throw InvalidOperationException,
                // which the catch turns into (null, false).
                var doc = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
                var userElement = doc.TryGetProperty("data", out var data) ? data : doc;
                // The chosen element is re-serialised through its raw text so that the snake_case
                // JsonOptions apply.
                var user = JsonSerializer.Deserialize<IgnitionUser>(userElement.GetRawText(), JsonOptions);
                return (user, false);
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("get user profile", ex);
                return (null, false);
            }
        }

        // ---- Save / Love ----

        /// <summary>
        /// Add/remove a CDLC from the user's saved list.
        /// </summary>
        public async Task<ToggleSaveResult?> ToggleSaveCdlcAsync(int cdlcId, CancellationToken ct = default)
        {
            try
            {
                // Sends a PATCH with no body and the id in the path; the response body becomes the
                // result.
                using var response = await PatchAsync($"favorites/saved/{cdlcId}", null, ct);
                response.EnsureSuccessStatusCode();
                // A JSON null body also gives null, the same value a failure returns.
                return await response.Content.ReadFromJsonAsync<ToggleSaveResult>(JsonOptions, ct);
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("toggle save", ex);
                return null;
            }
        }

        /// <summary>
        /// Add/remove a CDLC from the user's loved list.
        /// </summary>
        public async Task<ToggleLoveResult?> ToggleLoveCdlcAsync(int cdlcId, CancellationToken ct = default)
        {
            try
            {
                // Same flow as ToggleSaveCdlcAsync, but against the loved list.
                using var response = await PatchAsync($"favorites/loved/{cdlcId}", null, ct);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<ToggleLoveResult>(JsonOptions, ct);
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("toggle love", ex);
                return null;
            }
        }

        // ---- Notifications ----

        public async Task<IgnitionNotificationsResponse?> GetNotificationsAsync(CancellationToken ct = default)
        {
            try
            {
                using var response = await GetAsync("notifications", ct);
                // A 403 is logged only at Debug and gives null, the same value other non-success
                // statuses return silently.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    _logger.Log(LogLevel.Debug,
                        "Ignition notifications: token lacks notification:read scope.");
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                    return null;

                // Only exceptions reach the failure log; any non-success status returns null
                // without it.
                return await response.Content.ReadFromJsonAsync<IgnitionNotificationsResponse>(JsonOptions, ct);
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("get notifications", ex);
                return null;
            }
        }

        public async Task<bool> MarkNotificationReadAsync(string notificationId, CancellationToken ct = default)
        {
            try
            {
                // Sends a POST with no body; only the status matters, and any 2xx gives true.
                using var response = await PostAsync($"notifications/{notificationId}/read", null, ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("mark notification read", ex);
                return false;
            }
        }

        public async Task<bool> MarkAllNotificationsReadAsync(CancellationToken ct = default)
        {
            try
            {
                // Sends a POST with no body; the result is true for any 2xx.
                using var response = await PostAsync("notifications/mark-all-read", null, ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("mark all notifications read", ex);
                return false;
            }
        }

        // ---- progression panes ------------------------------------------------------------

        internal Task<PaneResult<IgnitionReportsResponse>> GetMyCdlcReportsAsync(CancellationToken ct = default) =>
            GetPaneAsync<IgnitionReportsResponse>(ReportsPath, ct);

        internal Task<PaneResult<IgnitionAchievementsResponse>> GetRecentAchievementsAsync(CancellationToken ct = default) =>
            GetPaneAsync<IgnitionAchievementsResponse>(AchievementsPath, ct);

        /// <summary>
        /// Has three outcomes: a non-success status goes to PaneResult.From with that status, a 200
        /// that deserialises to null goes to From(500), and an exception gives Failed with no body.
        /// </summary>
        private async Task<PaneResult<T>> GetPaneAsync<T>(string path, CancellationToken ct) where T : class
        {
            try
            {
                using var response = await GetAsync(path, ct);
                if (!response.IsSuccessStatusCode)
                {
                    // Non-success statuses are logged only at Debug here; exceptions go through
                    // LogFailure instead.
                    _logger.Log(LogLevel.Debug, $"Ignition {path} returned {(int)response.StatusCode}.");
                    return PaneResult<T>.From((int)response.StatusCode);
                }

                var body = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
                // A 200 that will not deserialize is reported as 500.
                return body is null ? PaneResult<T>.From(500) : new PaneResult<T>(body, PaneStatus.Ready);
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("get " + path, ex);
                return new PaneResult<T>(null, PaneStatus.Failed);
            }
        }

        /// <summary>
        /// Clears the read indicator on the unseen achievements.
        /// </summary>
        internal async Task<bool> MarkAchievementsSeenAsync(CancellationToken ct = default)
        {
            try
            {
                // Sends a POST with no body; any 2xx gives true.
                using var response = await PostAsync(AchievementsSeenPath, null, ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("mark achievements seen", ex);
                return false;
            }
        }

        // ---- Recommendations ----

        public async Task<IgnitionRecommendationsResponse?> GetRecommendationsAsync(
            CancellationToken ct = default)
        {
            try
            {
                // Returns null both on failure and when the body is JSON null.
                return await GetFromJsonAsync<IgnitionRecommendationsResponse>("recommendations", JsonOptions, ct);
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("get recommendations", ex);
                return null;
            }
        }

        // ---- Announcements ----
        //
        // Any non-success status means "show nothing"; it is logged at Information level rather than as a failure.
        internal async Task<System.Collections.Generic.List<ObveraAnnouncement>?> GetAnnouncementsAsync(
            CancellationToken ct = default)
        {
            try
            {
                // Returns null for "could not fetch" but an empty list for "fetched, nothing to
                // show", so callers can tell the two apart.
                using var response = await GetAsync("obvera/announcements", ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Log(LogLevel.Information, $"Ignition obvera/announcements returned {(int)response.StatusCode}.");
                    return null;
                }
                // Uses PluginCatalogJsonOptions, so announcement keys are matched without
                // snake_case mapping.
                var body = await response.Content.ReadFromJsonAsync<ObveraAnnouncementsResponse>(PluginCatalogJsonOptions, ct);
                // A null body or null Announcements gives an empty list rather than null.
                return body?.Announcements ?? new System.Collections.Generic.List<ObveraAnnouncement>();
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                _logger.Log(LogLevel.Information, "Ignition get announcements failed: " + ex.Message);
                return null;
            }
        }

        // ---- Plugin catalogue ----

        /// <summary>
        /// Fetches the plugin-catalogue document from Ignition. Returns a null catalogue on any failure, together with
        /// the HTTP status (0 when no response was received).
        /// </summary>
        public async Task<(OBVERA.LocalTools.Plugins.PluginCatalog? Catalog, int StatusCode)> GetPluginCatalogAsync(
            CancellationToken ct = default)
        {
            try
            {
                // Gives (null, status) for a non-success response, (body, status) on success (body
                // may be null for a JSON null), and (null, 0) after an exception.
                using var response = await GetAsync("obvera/plugins", ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Log(LogLevel.Warning, $"Ignition obvera/plugins returned {(int)response.StatusCode}.");
                    return (null, (int)response.StatusCode);
                }
                var body = await response.Content
                    .ReadFromJsonAsync<OBVERA.LocalTools.Plugins.PluginCatalog>(PluginCatalogJsonOptions, ct);
                return (body, (int)response.StatusCode);
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                _logger.Log(LogLevel.Warning, "Ignition get plugin catalog failed: " + ex.Message);
                return (null, 0);
            }
        }

        // ---- Diagnostics ----

        /// <summary>
        /// Upload a redacted field-diagnostics bundle (a zip). Authenticated - the endpoint requires
        /// <c>diagnostics:write</c>; a refused token is reported as such rather than counting the bundle as uploaded.
        /// </summary>
        internal async Task<DiagnosticsUploadResult> UploadDiagnosticsAsync(
            string zipPath, string description, CancellationToken ct = default)
        {
            try
            {
                // The file is opened before any request is made; a missing file throws
                // FileNotFoundException, an IOException, so it is logged as transient at Warning
                // and returned as Failed with status 0.
                await using var file = File.OpenRead(zipPath);
                using var content = new MultipartFormDataContent();

                var fileContent = new StreamContent(file);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // The multipart field is named "bundle" and carries only the file name, so
                // "C:\tmp\diag.zip" is sent as "diag.zip".
                content.Add(fileContent, "bundle", Path.GetFileName(zipPath));
                content.Add(new StringContent(description), "description");

                using var response = await PostAsync(DiagnosticsUploadPath, content, ct);
                int status = (int)response.StatusCode;

                // The body is read before branching so that the success id and the refusal details
                // both come from it.
                var body = await ReadDiagnosticsBodyAsync(response, ct);

                if (response.IsSuccessStatusCode)
                {
                    // Example: id 42 gives the label "#42"; a null or non-positive id gives no
                    // label.
                    long? id = body?.Data?.Id;
                    return new DiagnosticsUploadResult(
                        DiagnosticsUploadOutcome.Sent, status,
                        id is > 0 ? $"#{id}" : null, null);
                }

                // A 403 is split on the body: a non-empty required_scopes list means
                // LoginOutdated, anything else means AccountBlocked. Statuses not listed, such as
                // 500, become Failed.
                var outcome = response.StatusCode switch
                {
                    HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed => DiagnosticsUploadOutcome.SendingDisabled,
                    HttpStatusCode.Unauthorized => DiagnosticsUploadOutcome.NotAuthorised,
                    HttpStatusCode.Forbidden =>
                        body?.RequiredScopes is { Count: > 0 } ? DiagnosticsUploadOutcome.LoginOutdated
                        : DiagnosticsUploadOutcome.AccountBlocked,
                    HttpStatusCode.RequestEntityTooLarge => DiagnosticsUploadOutcome.TooLarge,
                    HttpStatusCode.UnprocessableEntity => DiagnosticsUploadOutcome.Rejected,
                    HttpStatusCode.TooManyRequests => DiagnosticsUploadOutcome.RateLimited,
                    _ => DiagnosticsUploadOutcome.Failed,
                };

                // Only Failed uses the transient test to choose the log level; the named refusals
                // are always logged at Warning with their outcome.
                if (outcome == DiagnosticsUploadOutcome.Failed)
                    _logger.Log(IsTransientStatus(response.StatusCode) ? LogLevel.Warning : LogLevel.Error,
                        $"Ignition diagnostics upload failed: HTTP {status}");
                else
                    _logger.Log(LogLevel.Warning, $"Ignition diagnostics upload refused: HTTP {status} ({outcome})");

                // Refusals carry the status and the first server message, but never an id.
                return new DiagnosticsUploadResult(outcome, status, null, FirstMessage(body));
            }
            catch (Exception ex) when (!IsCallerCancel(ex, ct))
            {
                LogFailure("diagnostics upload", ex);
                // Any exception, including from opening the file, gives Failed with status 0 and
                // no message.
                return new DiagnosticsUploadResult(DiagnosticsUploadOutcome.Failed, 0, null, null);
            }
        }

        /// <summary>Bodies that will not deserialise read as null - the status already says enough.</summary>
        private static async Task<DiagnosticsUploadBody?> ReadDiagnosticsBodyAsync(
            HttpResponseMessage response, CancellationToken ct)
        {
            try
            {
                // A blank body gives null without attempting to parse it.
                string json = await response.Content.ReadAsStringAsync(ct);
                return string.IsNullOrWhiteSpace(json)
                    ? null
                    : JsonSerializer.Deserialize<DiagnosticsUploadBody>(json, JsonOptions);
            }
            catch (JsonException)
            {
                // Only JSON errors are swallowed; a failure while reading the body propagates to
                // UploadDiagnosticsAsync's catch.
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-blank validation message across the errors lists, else the
        /// top-level message. Example: {"errors":{"bundle":["","too big"]},"message":"Invalid"}
        /// gives "too big".
        /// </summary>
        private static string? FirstMessage(DiagnosticsUploadBody? body) =>
            body?.Errors?.Values.SelectMany(v => v).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m))
            ?? body?.Message;

        /// <summary>
        /// Read with JsonOptions, so it binds the snake_case keys data, message, errors and
        /// required_scopes.
        /// </summary>
        private sealed class DiagnosticsUploadBody
        {
            public DiagnosticsUploadData? Data { get; set; }
            public string? Message { get; set; }
            public Dictionary<string, List<string>>? Errors { get; set; }
            public List<string>? RequiredScopes { get; set; }
        }

        private sealed class DiagnosticsUploadData
        {
            /// <summary>
            /// Nullable, so a success body without an id gives no label rather than failing.
            /// </summary>
            public long? Id { get; set; }
        }
    }
}
