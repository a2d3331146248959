// Stand-in for the Ignition online catalogue service: the endpoints the Ignition client calls, answered
// from StandInData. Its sign-in is a plain stand-in: the web login page sends the browser straight back
// with a code, the device flow approves at once, and the token endpoints hand out a random token that
// this process then accepts as a bearer token; the PKCE S256 challenge is still checked.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IgnitionServer;

public static class IgnitionStandIn
{
    /// <summary>Paths under api/v1/ that answer without a token.</summary>
    private static readonly string[] PublicPaths = ["cdlcs", "catalog/", "obvera/announcements", "auth/"];

    private const int DefaultPerPage = 15;
    private const int MaxDiagnosticsBytes = 20 * 1024 * 1024;

    private sealed record PendingCode(string Challenge, DateTimeOffset Expires);

    public static WebApplication Create(string[] args, StandInData data)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.Never;
        });
        var app = builder.Build();

        var tokens = new ConcurrentDictionary<string, bool>();
        var codes = new ConcurrentDictionary<string, PendingCode>();
        var devices = new ConcurrentDictionary<string, DateTimeOffset>();

        // Bearer check for everything under api/v1/ but the public feeds and the sign-in endpoints.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            if (path.StartsWith("/api/v1/", StringComparison.Ordinal)
                && !PublicPaths.Any(p => path[8..].StartsWith(p, StringComparison.Ordinal)))
            {
                var header = context.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.ContainsKey(header[7..].Trim()))
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(new { message = "Unauthenticated." });
                    return;
                }
            }
            await next(context);
        });

        string SiteRoot(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}/";

        string NewToken()
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[token] = true;
            return token;
        }

        // ---- sign-in ----

        // The web login page: no form, it sends the browser straight back with a one-time code.
        app.MapGet("/auth/ipboard", (string? redirect_uri, string? state, string? code_challenge, string? code_challenge_method) =>
        {
            if (string.IsNullOrEmpty(redirect_uri) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(code_challenge)
                || code_challenge_method != "S256" || !Uri.TryCreate(redirect_uri, UriKind.Absolute, out var target)
                || !(target.IsLoopback && target.Scheme == "http" || target.Scheme == "calbetor"))
                return Results.Content(Page("Sign-in refused", "The sign-in link is missing its redirect, state or S256 challenge."), "text/html", statusCode: 400);

            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            codes[code] = new PendingCode(code_challenge, DateTimeOffset.UtcNow.AddMinutes(5));
            var sep = redirect_uri.Contains('?') ? '&' : '?';
            return Results.Redirect($"{redirect_uri}{sep}state={Uri.EscapeDataString(state)}&code={code}");
        });

        app.MapPost("/api/v1/auth/obvera/token", (ExchangeRequest body) =>
        {
            // Single use: the code is gone whether the verifier fits or not.
            if (body.Code is null || body.CodeVerifier is null || !codes.TryRemove(body.Code, out var pending)
                || pending.Expires < DateTimeOffset.UtcNow)
                return Results.Json(new { message = "The code is unknown, used or expired." }, statusCode: 400);
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(body.CodeVerifier)));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(challenge), Encoding.ASCII.GetBytes(pending.Challenge)))
                return Results.Json(new { message = "The code verifier does not match the challenge." }, statusCode: 400);
            return Results.Json(new { token = NewToken() });
        });

        app.MapPost("/api/v1/auth/device", (HttpRequest request) =>
        {
            var deviceCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
            devices[deviceCode] = DateTimeOffset.UtcNow.AddMinutes(10);
            var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).Insert(4, "-");
            var uri = SiteRoot(request) + "device";
            return Results.Json(new
            {
                device_code = deviceCode,
                user_code = userCode,
                verification_uri = uri,
                verification_uri_complete = uri + "?user_code=" + userCode,
                expires_in = 600,
                interval = 1,
            });
        });

        // Approved at once: the first poll gets the token, and the device code is spent.
        app.MapPost("/api/v1/auth/device/token", (DevicePoll body) =>
        {
            if (body.DeviceCode is null || !devices.TryRemove(body.DeviceCode, out var expires))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            if (expires < DateTimeOffset.UtcNow)
                return Results.Json(new { error = "expired_token" }, statusCode: 400);
            return Results.Json(new { token = NewToken() });
        });

        app.MapGet("/device", (string? user_code) =>
            Results.Content(Page("Code approved", $"The code {user_code} is approved. Go back to the program."), "text/html"));

        // ---- catalogue ----

        app.MapGet("/api/v1/cdlcs", (string? q, int? page, int? per_page, HttpRequest request) =>
        {
            var words = (q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            using (data.Gate.EnterScope())
            {
                var hits = data.Cdlcs.Where(c => !c.IsDisabled).Where(c =>
                {
                    var text = $"{data.ArtistName(c.Artist)} {c.Title} {c.Album} {data.AuthorName(c.Author)}";
                    return words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
                }).OrderBy(c => c.Id).Select(c => ListForm(data, c));
                return Results.Json(Paged(hits, page, per_page));
            }
        });

        app.MapGet("/api/v1/catalog/cdlcs/sync", (int? per_page, string? updated_since, string? cursor) =>
        {
            if (!TryParseTime(updated_since, out var since) || !TryParseCursor(cursor, out var after))
                return Results.Json(new { message = "Bad updated_since or cursor." }, statusCode: 422);
            var perPage = Math.Clamp(per_page ?? 5000, 1, 5000);
            var now = DateTimeOffset.UtcNow;
            using (data.Gate.EnterScope())
            {
                var rows = data.Cdlcs
                    .Where(c => since is null || (c.SyncChangedAt ?? c.UpdatedAt) > since)
                    .Where(c => c.Id > after).OrderBy(c => c.Id).Take(perPage + 1).ToList();
                var more = rows.Count > perPage;
                if (more) rows.RemoveAt(perPage);
                // A delta lists the deletions in its window on its first page.
                var deletions = since is null || cursor is not null
                    ? []
                    : data.Deleted.Where(d => d.DeletedAt > since).Select(d => d.Id).ToList();
                var truncated = deletions.Count > perPage;
                return Results.Json(new
                {
                    data = rows.Select(c => SyncForm(data, c)).ToList(),
                    deletions = deletions.Take(perPage).ToList(),
                    meta = new
                    {
                        next_cursor = more ? rows[^1].Id.ToString() : null,
                        server_time = now.ToString("o"),
                        per_page = perPage,
                        deletions_truncated = truncated,
                    },
                });
            }
        });

        app.MapGet("/api/v1/catalog/cdlcs/deletions", (int? per_page, string? deleted_since, string? cursor) =>
        {
            if (!TryParseTime(deleted_since, out var since) || !TryParseCursor(cursor, out var after))
                return Results.Json(new { message = "Bad deleted_since or cursor." }, statusCode: 422);
            var perPage = Math.Clamp(per_page ?? 5000, 1, 5000);
            using (data.Gate.EnterScope())
            {
                var rows = data.Deleted.Where(d => since is null || d.DeletedAt > since)
                    .Where(d => d.Id > after).OrderBy(d => d.Id).Take(perPage + 1).ToList();
                var more = rows.Count > perPage;
                if (more) rows.RemoveAt(perPage);
                return Results.Json(new
                {
                    data = rows.Select(d => new { id = d.Id, deleted_at = d.DeletedAt.ToString("o") }).ToList(),
                    meta = new
                    {
                        next_cursor = more ? rows[^1].Id.ToString() : null,
                        server_time = DateTimeOffset.UtcNow.ToString("o"),
                        per_page = perPage,
                        deletions_truncated = false,
                    },
                });
            }
        });

        // The CDLC's page, where "open on Ignition" links land.
        app.MapGet("/cdlc/{id:int}", (int id) =>
        {
            using (data.Gate.EnterScope())
            {
                var c = data.Cdlc(id);
                return c is null
                    ? Results.Content(Page("Not found", $"There is no CDLC {id}."), "text/html", statusCode: 404)
                    : Results.Content(Page($"{data.ArtistName(c.Artist)} - {c.Title}",
                        $"Version {c.Version}, charted by {data.AuthorName(c.Author)}."), "text/html");
            }
        });

        // The site's search page, where links without an id land.
        app.MapGet("/", (string? search) =>
        {
            var words = (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            using (data.Gate.EnterScope())
            {
                var hits = data.Cdlcs.Where(c => words.All(w =>
                    $"{data.ArtistName(c.Artist)} {c.Title}".Contains(w, StringComparison.OrdinalIgnoreCase)));
                return Results.Content(Page($"Search: {search}",
                    string.Join("; ", hits.Select(c => $"{data.ArtistName(c.Artist)} - {c.Title} ({c.Version})"))), "text/html");
            }
        });

        // ---- the account ----

        app.MapGet("/api/v1/users/me", () =>
        {
            using (data.Gate.EnterScope())
            {
                var u = data.User;
                return Results.Json(new
                {
                    data = new
                    {
                        u.Id, u.Name, u.Email, avatar = (string?)null, avatar_thumb = (string?)null,
                        u.Group, u.Groupname, u.Title, u.Location,
                        is_admin = false, is_mod = false, is_dev = false, is_online = true,
                        created_at = u.CreatedAt.ToString("o"),
                        stats = new
                        {
                            uploads = data.Cdlcs.Count(c => data.AuthorName(c.Author) == u.Name),
                            saved = u.Saved.Count, loved = u.Loved.Count, collected = u.Collection.Count,
                            following_artists = u.Artists.Count, following_creators = u.Creators.Count,
                        },
                    },
                });
            }
        });

        app.MapGet("/api/v1/favorites/saved", (int? page, int? per_page) => FavouriteList(data, data.User.Saved, page, per_page));
        app.MapGet("/api/v1/favorites/loved", (int? page, int? per_page) => FavouriteList(data, data.User.Loved, page, per_page));
        app.MapGet("/api/v1/favorites/artists", (int? page, int? per_page) => PeopleList(data, data.User.Artists, data.Artists, page, per_page));
        app.MapGet("/api/v1/favorites/creators", (int? page, int? per_page) => PeopleList(data, data.User.Creators, data.Authors, page, per_page));

        app.MapPatch("/api/v1/favorites/saved/{id:int}", (int id) =>
        {
            using (data.Gate.EnterScope())
            {
                if (data.Cdlc(id) is null) return Results.Json(new { message = "No such CDLC." }, statusCode: 404);
                var nowSaved = Toggle(data.User.Saved, id);
                return Results.Json(new { success = true, now_saved = nowSaved });
            }
        });

        app.MapPatch("/api/v1/favorites/loved/{id:int}", (int id) =>
        {
            using (data.Gate.EnterScope())
            {
                if (data.Cdlc(id) is null) return Results.Json(new { message = "No such CDLC." }, statusCode: 404);
                var isLoved = Toggle(data.User.Loved, id);
                return Results.Json(new { success = true, is_loved = isLoved });
            }
        });

        app.MapGet("/api/v1/collection", (int? page, int? per_page) =>
        {
            using (data.Gate.EnterScope())
            {
                var rows = data.User.Collection.Select(e => data.Cdlc(e.Id)).OfType<StandInCdlc>().Select(c => ListForm(data, c));
                return Results.Json(Paged(rows, page, per_page));
            }
        });

        app.MapGet("/api/v1/collection/updates", (int? page, int? per_page) =>
        {
            using (data.Gate.EnterScope())
            {
                var rows = data.User.Collection
                    .Select(e => (e, c: data.Cdlc(e.Id)))
                    .Where(x => x.c is not null && !VersionsEqual(x.e.Version, x.c.Version))
                    .Select(x => new
                    {
                        x.c!.Id, x.c.Title, artist = Ref(x.c.Artist, data.ArtistName(x.c.Artist)), x.c.Album,
                        author = Ref(x.c.Author, data.AuthorName(x.c.Author)), x.c.Version, x.c.Downloads, x.c.Views,
                        album_art_url = (string?)null, updated_at = x.c.UpdatedAt.ToString("o"),
                        collected_version = x.e.Version, current_version = x.c.Version, x.c.IsDisabled, x.c.Abandoned,
                    });
                return Results.Json(Paged(rows, page, per_page));
            }
        });

        app.MapGet("/api/v1/notifications", () =>
        {
            using (data.Gate.EnterScope())
            {
                var list = data.User.Notifications.OrderByDescending(n => n.CreatedAt).Select(n => new
                {
                    n.Id, n.Title, n.Message, n.Link, created_at = n.CreatedAt.ToString("o"),
                    read_at = n.ReadAt?.ToString("o"), n.Group, n.Category,
                }).ToList();
                return Results.Json(new { data = list, unread_count = data.User.Notifications.Count(n => n.ReadAt is null) });
            }
        });

        app.MapPost("/api/v1/notifications/{id}/read", (string id) =>
        {
            using (data.Gate.EnterScope())
            {
                var n = data.User.Notifications.Find(x => x.Id == id);
                if (n is null) return Results.Json(new { message = "No such notification." }, statusCode: 404);
                n.ReadAt ??= DateTimeOffset.UtcNow;
                return Results.NoContent();
            }
        });

        app.MapPost("/api/v1/notifications/mark-all-read", () =>
        {
            using (data.Gate.EnterScope())
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var n in data.User.Notifications) n.ReadAt ??= now;
                return Results.NoContent();
            }
        });

        app.MapGet("/api/v1/reports/on-my-content", (HttpRequest request) =>
        {
            using (data.Gate.EnterScope())
            {
                var now = DateTimeOffset.UtcNow;
                var list = data.User.Reports.Select(r => new
                {
                    r.Id,
                    cdlc = data.Cdlc(r.Cdlc) is { } c ? new { c.Id, c.Title, artist = data.ArtistName(c.Artist) } : null,
                    wishlist = (object?)null,
                    r.Reason, r.Explanation,
                    url = SiteRoot(request) + "cdlc/" + r.Cdlc,
                    created_at = r.CreatedAt.ToString("o"), closes_at = r.ClosesAt?.ToString("o"),
                }).ToList();
                return Results.Json(new { data = list, open_count = data.User.Reports.Count(r => r.ClosesAt is null || r.ClosesAt > now) });
            }
        });

        app.MapGet("/api/v1/achievements/unseen", (int? limit) =>
        {
            using (data.Gate.EnterScope())
            {
                var unseen = data.User.Achievements.Where(a => a.Unseen).OrderByDescending(a => a.UnlockedAt).ToList();
                var list = unseen.Take(limit ?? 20).Select(a => new
                {
                    a.Id, a.Name, a.Description, icon_url = (string?)null, a.Rarity,
                    unlocked_at = a.UnlockedAt?.ToString("o"), a.Unseen,
                }).ToList();
                return Results.Json(new { data = list, unseen_count = unseen.Count });
            }
        });

        app.MapPost("/api/v1/achievements/seen", () =>
        {
            using (data.Gate.EnterScope())
            {
                foreach (var a in data.User.Achievements) a.Unseen = false;
                return Results.NoContent();
            }
        });

        app.MapGet("/api/v1/recommendations", () =>
        {
            using (data.Gate.EnterScope())
            {
                var list = data.User.Recommendations
                    .Select(r => (r, c: data.Cdlc(r.Cdlc))).Where(x => x.c is not null)
                    .OrderByDescending(x => x.r.Score)
                    .Select(x => new
                    {
                        cdlc_id = x.c!.Id, x.r.Score, x.r.Reasons,
                        cdlc = new
                        {
                            x.c.Id, x.c.Title, artist = Ref(x.c.Artist, data.ArtistName(x.c.Artist)), x.c.Album,
                            album_art_url = (string?)null, author = Ref(x.c.Author, data.AuthorName(x.c.Author)),
                            x.c.Downloads, is_saved = data.User.Saved.Contains(x.c.Id),
                        },
                    }).ToList();
                return Results.Json(new { recommendations = list, last_generated_at = DateTimeOffset.UtcNow.Date.ToString("o"), error = (string?)null });
            }
        });

        // ---- the program's own documents ----

        app.MapGet("/api/v1/obvera/announcements", () =>
        {
            using (data.Gate.EnterScope())
                return Results.Json(new { announcements = data.Announcements });
        });

        app.MapGet("/api/v1/obvera/plugins", () =>
        {
            using (data.Gate.EnterScope())
                return Results.Json(data.Plugins);
        });

        app.MapPost("/api/v1/obvera/diagnostics", async (HttpRequest request) =>
        {
            if (request.ContentLength > MaxDiagnosticsBytes)
                return Results.Json(new { message = "The bundle is too large." }, statusCode: 413);
            if (!request.HasFormContentType)
                return Results.Json(new { message = "The given data was invalid.", errors = new { bundle = new[] { "The bundle field is required." } } }, statusCode: 422);
            var form = await request.ReadFormAsync();
            var bundle = form.Files.GetFile("bundle");
            if (bundle is null || bundle.Length == 0)
                return Results.Json(new { message = "The given data was invalid.", errors = new { bundle = new[] { "The bundle field is required." } } }, statusCode: 422);
            using (data.Gate.EnterScope())
            {
                var upload = new UploadedDiagnostics
                {
                    Id = data.Diagnostics.Count + 1, FileName = bundle.FileName, Size = bundle.Length,
                    Description = form["description"].ToString(), ReceivedAt = DateTimeOffset.UtcNow,
                };
                data.Diagnostics.Add(upload);
                return Results.Json(new { data = new { upload.Id } }, statusCode: 201);
            }
        });

        return app;
    }

    // ---- wire forms ----

    private sealed record ExchangeRequest(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("code_verifier")] string? CodeVerifier);

    private sealed record DevicePoll([property: JsonPropertyName("device_code")] string? DeviceCode);

    private sealed record RefForm(int Id, string Name);

    private sealed record ListCdlc(int Id, string Title, RefForm Artist, string? Album, RefForm Author, string Version,
        int Downloads, int Views, string? AlbumArtUrl, string UpdatedAt);

    private static RefForm Ref(int id, string name) => new(id, name);

    private static ListCdlc ListForm(StandInData d, StandInCdlc c) =>
        new(c.Id, c.Title, Ref(c.Artist, d.ArtistName(c.Artist)), c.Album, Ref(c.Author, d.AuthorName(c.Author)),
            c.Version, c.Downloads, c.Views, null, c.UpdatedAt.ToString("o"));

    private static object SyncForm(StandInData d, StandInCdlc c) => new
    {
        c.Id, c.Title, artist = Ref(c.Artist, d.ArtistName(c.Artist)), c.Album, c.Year,
        author = Ref(c.Author, d.AuthorName(c.Author)), grouped_project_id = (int?)null,
        featured_artists = Array.Empty<RefForm>(), collaborating_artists = Array.Empty<RefForm>(),
        genres = c.Genres.Select(g => Ref(g, d.Genres.Find(x => x.Id == g)?.Name ?? "")).ToList(),
        subgenres = Array.Empty<RefForm>(),
        tunings = c.Tunings.Select(t => new { name = t }).ToList(),
        duration = c.DurationSeconds is { } s ? $"{s / 60}:{s % 60:00}" : null, c.DurationSeconds,
        c.Version, audio_type = "ogg", c.IsOfficial, c.Downloads, c.HasLyrics, c.HasLead, c.HasRhythm, c.HasBass,
        has_bonus_arrangements = false, has_alternate_arrangements = false,
        file_pc = true, file_mac = true, file_pc_broken = false, file_mac_broken = false,
        album_art_url = (string?)null, c.IsDisabled, c.Abandoned,
        created_at = c.CreatedAt.ToString("o"), updated_at = c.UpdatedAt.ToString("o"),
        sync_changed_at = (c.SyncChangedAt ?? c.UpdatedAt).ToString("o"),
    };

    /// <summary>A page as the client walks it: data, current_page, last_page, per_page, total.</summary>
    private static object Paged<T>(IEnumerable<T> rows, int? page, int? perPage)
    {
        var all = rows.ToList();
        var size = Math.Clamp(perPage ?? DefaultPerPage, 1, 100);
        var current = Math.Max(page ?? 1, 1);
        var last = Math.Max(1, (all.Count + size - 1) / size);
        return new
        {
            data = all.Skip((current - 1) * size).Take(size).ToList(),
            current_page = current,
            last_page = last,
            per_page = size,
            total = all.Count,
        };
    }

    private static IResult FavouriteList(StandInData d, List<int> ids, int? page, int? perPage)
    {
        using (d.Gate.EnterScope())
            return Results.Json(Paged(ids.Select(d.Cdlc).OfType<StandInCdlc>().Select(c => ListForm(d, c)), page, perPage));
    }

    private static IResult PeopleList(StandInData d, List<int> ids, List<NamedRef> people, int? page, int? perPage)
    {
        using (d.Gate.EnterScope())
            return Results.Json(Paged(ids.Select(id => people.Find(p => p.Id == id)).OfType<NamedRef>()
                .Select(p => new { p.Id, p.Name, avatar = (string?)null, avatar_thumb = (string?)null }), page, perPage));
    }

    /// <summary>Adds or removes the id; true when it is on the list afterwards.</summary>
    private static bool Toggle(List<int> list, int id)
    {
        if (list.Remove(id)) return false;
        list.Add(id);
        return true;
    }

    private static bool VersionsEqual(string a, string b) =>
        Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) ? va == vb : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool TryParseTime(string? s, out DateTimeOffset? time)
    {
        time = null;
        if (string.IsNullOrEmpty(s)) return true;
        if (!DateTimeOffset.TryParse(s, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var t)) return false;
        time = t;
        return true;
    }

    private static bool TryParseCursor(string? s, out int after)
    {
        after = 0;
        return string.IsNullOrEmpty(s) || int.TryParse(s, out after);
    }

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Page(string heading, string text) =>
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(heading)}</title></head>" +
        $"<body><h1>{WebUtility.HtmlEncode(heading)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>";
}
