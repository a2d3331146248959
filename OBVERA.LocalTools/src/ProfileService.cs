using System.Text.Json;
using System.Text.Json.Nodes;
using OBVERA.Core;
using OBVERA.Core.Exceptions;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using Microsoft.Extensions.Logging;
using Rocksmith2014.Essentials;

namespace OBVERA.LocalTools;

/// <summary>
/// High-level service for Rocksmith profile operations.
/// Reads lists, stats and tones from the encrypted profile ({steamid}_prfldb),
/// reads per-arrangement play stats from a decrypted profile file,
/// and writes edited lists back with encryption.
/// </summary>
public class ProfileService
{
    private readonly ILoggingService _logger;

    /// <summary>
    /// Whether the game is running. Checked before saving the profile;
    /// settable so tests can replace it.
    /// </summary>
    internal Func<bool> IsGameRunning { get; set; } = ProcessHelper.IsRocksmithRunning;

    public ProfileService(ILoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Enumerates all Rocksmith profiles found on this machine (across all Steam library folders).
    /// Returns an empty list if no profiles are found (graceful handling for new users).
    /// </summary>
    public List<DiscoveredProfile> EnumerateAllProfiles()
    {
        var results = new List<DiscoveredProfile>();

        try
        {
            var rawProfiles = SteamExtensions.EnumerateRocksmithProfiles();

            // A single failing directory aborts the rest of the loop; the profiles found before it
            // are still returned.
            foreach (var (steamId, profileDir) in rawProfiles)
            {
                var playerName = GetPlayerName(profileDir);
                var prfldbPath = DetectProfilePath(profileDir);

                results.Add(new DiscoveredProfile(
                    SteamUserId: steamId,
                    ProfileDir: profileDir,
                    PlayerName: playerName,
                    PrfldbPath: prfldbPath
                ));
            }

            _logger.Log(LogLevel.Information, $"Discovered {results.Count} Rocksmith profile(s)");
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Error enumerating profiles: " + ex.Message);
            // Return the best-effort results gathered so far.
        }

        return results;
    }

    /// <summary>
    /// Loads and decrypts a profile from the given .prfldb file path.
    /// Returns null gracefully if decryption fails.
    /// </summary>
    public async Task<ProfileData?> LoadProfileAsync(string? prfldbPath)
    {
        if (string.IsNullOrEmpty(prfldbPath) || !File.Exists(prfldbPath))
        {
            _logger.Log(LogLevel.Warning, "Profile file not found: " + prfldbPath);
            return null;
        }

        try
        {
            // Decrypt the profile to get its JSON content
            var (profileJson, header) = await ProfileManager.DecryptToStringAsync(prfldbPath);

            // Parse the JSON to extract favorites, song lists, and stats
            var profileData = ParseProfileJson(profileJson, header.ProfileId);

            _logger.Log(LogLevel.Information,
                $"Loaded profile: {profileData.Favorites.Count} favorites, {profileData.SongList1.Count + profileData.SongList2.Count + profileData.SongList3.Count + profileData.SongList4.Count + profileData.SongList5.Count + profileData.SongList6.Count} songs across 6 lists, {profileData.Stats.SongsPlayedCount} total plays, {profileData.CustomTones.Count} custom tones");

            // Cache profile data to disk
            SaveProfileDataCache(profileData);

            return profileData;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Profile decryption failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Parses the profile JSON structure to extract lists, stats, and other data.
    /// Rocksmith profile JSON has the structure:
    /// {
    ///   "FavoritesListRoot": { "FavoritesList": ["song_key1", ...] },
    ///   "SongListsRoot": { "SongLists": [["song_key1", ...], ["song_key2", ...], ... ] },
    ///   "Stats": { "SongsPlayedCount": N, "SongsLeadPlayedCount": N, ... },
    ///   "CustomTones": [{ "Name": "...", "Key": "..." }, ...]
    /// }
    /// </summary>
    private ProfileData ParseProfileJson(string json, ulong profileId)
    {
        var profileData = new ProfileData
        {
            ProfileId = profileId,
            RawJson = json
        };

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Extract favorites list
        if (root.TryGetProperty("FavoritesListRoot", out var favRoot))
        {
            if (favRoot.TryGetProperty("FavoritesList", out var favListArray))
            {
                foreach (var favEntry in favListArray.EnumerateArray())
                {
                    var songKey = favEntry.GetString();
                    if (!string.IsNullOrEmpty(songKey))
                    {
                        profileData.Favorites.Add(songKey);
                    }
                }
            }
        }

        // Extract song lists (6 lists: SongLists[0] through SongLists[5])
        if (root.TryGetProperty("SongListsRoot", out var songListsRoot))
        {
            if (songListsRoot.TryGetProperty("SongLists", out var songListsArray))
            {
                int listIndex = 0;
                // Lists beyond the sixth are read but discarded by the switch; missing lists keep
                // whatever ProfileData starts with.
                foreach (var list in songListsArray.EnumerateArray())
                {
                    var songKeys = new List<string>();
                    foreach (var songEntry in list.EnumerateArray())
                    {
                        var songKey = songEntry.GetString();
                        // Null or empty keys are dropped, so the saved lists never contain blank
                        // entries that came from the profile.
                        if (!string.IsNullOrEmpty(songKey))
                        {
                            songKeys.Add(songKey);
                        }
                    }

                    switch (listIndex)
                    {
                        case 0:
                            profileData.SongList1 = songKeys;
                            break;
                        case 1:
                            profileData.SongList2 = songKeys;
                            break;
                        case 2:
                            profileData.SongList3 = songKeys;
                            break;
                        case 3:
                            profileData.SongList4 = songKeys;
                            break;
                        case 4:
                            profileData.SongList5 = songKeys;
                            break;
                        case 5:
                            profileData.SongList6 = songKeys;
                            break;
                    }

                    listIndex++;
                }
            }
        }

        // Extract stats
        ParseStats(root, profileData.Stats);

        // Extract custom tones
        if (root.TryGetProperty("CustomTones", out var tonesEl) && tonesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var tone in tonesEl.EnumerateArray())
            {
                var name = tone.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "";
                var key = tone.TryGetProperty("Key", out var k) ? k.GetString() ?? "" : "";
                // Tones without a name are skipped; a missing key is stored as an empty string.
                if (!string.IsNullOrEmpty(name))
                {
                    profileData.CustomTones.Add(new ProfileCustomTone
                    {
                        Name = name,
                        Key = key
                    });
                }
            }
        }

        // Extract Guitarcade high scores (localized game titles are keys)
        if (root.TryGetProperty("Guitarcade", out var gcRoot)
            && gcRoot.TryGetProperty("GuitarcadeGames", out var gcGames))
        {
            foreach (var game in gcGames.EnumerateObject())
            {
                if (game.Value.TryGetProperty("Guitar", out var gt)
                    && gt.TryGetProperty("HighScore", out var score)
                    && score.GetDouble() > 0)
                    profileData.GuitarcadeScores[game.Name] = score.GetDouble();
            }
        }

        return profileData;
    }

    /// <summary>
    /// Extracts key and aggregate stats from profile JSON.
    /// </summary>
    private static void ParseStats(JsonElement root, ProfileStats stats)
    {
        if (!root.TryGetProperty("Stats", out var statsEl))
            return;

        // Check if Stats is already a flat object with SongsPlayedCount at its level
        if (statsEl.ValueKind == JsonValueKind.Object &&
            statsEl.TryGetProperty("SongsPlayedCount", out _))
        {
            ExtractStatsFields(statsEl, stats);
        }
        else
        {
            // Nested structure: {userId: {"Stats": {...}, "Settings": {...}}}
            // Try to find the user ID level
            foreach (var prop in root.EnumerateObject())
            {
                var userEl = prop.Value;
                if (userEl.ValueKind == JsonValueKind.Object &&
                    userEl.TryGetProperty("Stats", out var nestedStats) &&
                    nestedStats.ValueKind == JsonValueKind.Object &&
                    nestedStats.TryGetProperty("SongsPlayedCount", out _))
                {
                    ExtractStatsFields(nestedStats, stats);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Extracts individual stat fields from a stats JSON element.
    /// </summary>
    private static void ExtractStatsFields(JsonElement statsEl, ProfileStats stats)
    {
        stats.SongsPlayedCount = GetIntFromDouble(statsEl, "SongsPlayedCount");
        stats.SongsLeadPlayedCount = GetIntFromDouble(statsEl, "SongsLeadPlayedCount");
        stats.SongsBassPlayedCount = GetIntFromDouble(statsEl, "SongsBassPlayedCount");
        stats.DLCPlayedCount = GetIntFromDouble(statsEl, "DLCPlayedCount");
        stats.NumSongsMastered = GetIntFromDouble(statsEl, "NumSongsMastered");
        stats.SessionCnt = GetIntFromDouble(statsEl, "SessionCnt");
        stats.TimePlayedAndLesson = GetDouble(statsEl, "TimePlayedAndLesson");
        stats.RhythmSkillRating = GetDouble(statsEl, "RhythmSkillRating");
        stats.BassSkillRating = GetDouble(statsEl, "BassSkillRating");
        stats.SoloRating = GetDouble(statsEl, "SoloRating");
        stats.DiversityRating = GetDouble(statsEl, "DiversityRating");
    }

    /// <summary>
    /// Gets an integer value from a JsonElement, returning 0 if not found or invalid.
    /// </summary>
    private static int GetIntFromDouble(JsonElement el, string prop)
    {
        if (el.TryGetProperty(prop, out var val))
        {
            if (val.ValueKind == JsonValueKind.Number)
            {
                var dblVal = val.GetDouble();
                // The cast truncates toward zero, for example 12.9 becomes 12. Values outside the
                // int range are not clamped.
                return (int)dblVal; // Truncate double to int
            }
            return 0;
        }
        return 0;
    }

    /// <summary>
    /// Gets a double value from a JsonElement, returning 0 if not found or invalid.
    /// </summary>
    private static double GetDouble(JsonElement el, string prop)
    {
        if (el.TryGetProperty(prop, out var val) && val.ValueKind == JsonValueKind.Number)
        {
            return val.GetDouble();
        }
        return 0;
    }

    /// <summary>
    /// Reads per-arrangement stats from an encrypted profile file
    /// (same encrypted format as _prfldb). Returns empty on any failure.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, ProfileSongStats>> ReadSongStatsAsync(
        string? profilePath, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(profilePath) || !File.Exists(profilePath))
        {
            _logger.Log(LogLevel.Warning, "Profile file not found: " + profilePath);
            // Failure and not-found both return an empty case-insensitive map, so callers cannot
            // tell them apart from a profile with no stats.
            return new Dictionary<string, ProfileSongStats>(StringComparer.OrdinalIgnoreCase);
        }
        try
        {
            var (json, _) = await ProfileManager.DecryptToStringAsync(profilePath, ct);
            // Cancellation is rethrown by the first catch below, so it is never reported as an
            // empty result.
            ct.ThrowIfCancellationRequested();
            var result = ParseSongStats(json);
            _logger.Log(LogLevel.Information,
                $"Read play stats for {result.Count} arrangement(s) from profile");
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Couldn't read play stats from profile: " + ex.Message);
            return new Dictionary<string, ProfileSongStats>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Parses the decrypted profile JSON into per-arrangement stats keyed by
    /// normalized PersistentID. Two sources are merged:
    /// - "SongsSA": Score Attack — best of HighScores.{difficulty} and PlayCount
    /// - "Stats.Songs": PlayedCount, MasteryPeak, DateLAS/DateSA
    ///   ("yyyy-MM-dd HH:mm:ss"), SAPlayCount[].V and the root
    ///   "Songs" TimeStamp (epoch) where present
    /// </summary>
    public static Dictionary<string, ProfileSongStats> ParseSongStats(string json)
    {
        // Every id map uses case-insensitive keys and NormalizePersistentId, so lookups by toolkit
        // ids match the profile's GUID strings regardless of case or dashes.
        var map = new Dictionary<string, ProfileSongStats>(StringComparer.OrdinalIgnoreCase);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var timestamps = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("Songs", out var songs) && songs.ValueKind == JsonValueKind.Object)
        {
            foreach (var s in songs.EnumerateObject())
            {
                if (s.Value.ValueKind != JsonValueKind.Object) continue;
                var ts = GetNumber(s.Value, "TimeStamp");
                if (ts is not null)
                    timestamps[NormalizePersistentId(s.Name)] = ts.Value;
            }
        }

        // Pass 1: Score Attack — persistent source with HighScores; kept
        // locally until merged with the Stats entry (same PersistentID).
        var sa = new Dictionary<string, (double? Score, int Attempts)>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("SongsSA", out var songsSa) && songsSa.ValueKind == JsonValueKind.Object)
        {
            foreach (var s in songsSa.EnumerateObject())
            {
                if (s.Value.ValueKind != JsonValueKind.Object) continue;
                double? score = null;
                if (s.Value.TryGetProperty("HighScores", out var hs) && hs.ValueKind == JsonValueKind.Object)
                {
                    // The highest numeric value across all difficulty keys wins. The -1 floor
                    // means a score of 0 is still taken, while non-numeric values are ignored. For
                    // example, {"Easy": 1200, "Hard": 5400} gives 5400.
                    foreach (var v in hs.EnumerateObject())
                        if (v.Value.ValueKind == JsonValueKind.Number && v.Value.GetDouble() > (score ?? -1))
                            score = v.Value.GetDouble();
                }
                // PlayCount is truncated to int; a missing or non-numeric PlayCount counts as 0
                // attempts.
                sa[NormalizePersistentId(s.Name)] = (score, (int)(GetNumber(s.Value, "PlayCount") ?? 0));
            }
        }

        // Pass 2: Stats.Songs — play history; dominant when the arrangement
        // exists here. Prefer the stored dates, fall back to the root
        // timestamp keyed by the persistent id.
        JsonElement statsSongs = default;
        if (root.TryGetProperty("Stats", out var stats) && stats.ValueKind == JsonValueKind.Object
            && stats.TryGetProperty("Songs", out statsSongs) && statsSongs.ValueKind == JsonValueKind.Object)
        {
            // Pass 2 runs after pass 1 so each Stats.Songs entry can take its Score Attack data
            // from sa and remove it; whatever remains in sa afterwards has no Stats entry and is
            // emitted alone below.
            foreach (var s in statsSongs.EnumerateObject())
            {
                var v = s.Value;
                // Empty objects are skipped, so an arrangement whose Stats entry is {} is left to
                // the Score Attack pass and keeps no play count of zero that would hide its Score
                // Attack data.
                if (v.ValueKind != JsonValueKind.Object || !v.EnumerateObject().Any()) continue;
                var key = NormalizePersistentId(s.Name);
                var playCount = (int)(GetNumber(v, "PlayedCount") ?? 0);
                var last = Latest(GetDate(v, "DateLAS"), GetDate(v, "DateSA"));
                // The root Songs timestamp is only used when neither stored date parses and the
                // arrangement was actually played; an unplayed entry keeps LastPlayed null even if
                // a timestamp exists.
                if (last is null && playCount > 0 && timestamps.TryGetValue(key, out var seconds))
                    last = FromUnix(seconds);
                var saPlays = 0;
                if (v.TryGetProperty("SAPlayCount", out var sap) && sap.ValueKind == JsonValueKind.Array)
                    foreach (var e in sap.EnumerateArray())
                        saPlays += (int)(e.ValueKind == JsonValueKind.Object ? GetNumber(e, "V") ?? 0 : 0);
                // A missing key leaves fresh at its default (null score, 0 attempts), so Math.Max
                // below falls back to the summed SAPlayCount values.
                sa.TryGetValue(key, out var fresh);
                // Removing the key marks it as consumed so the trailing loop does not overwrite
                // this merged entry with a Score Attack-only one.
                sa.Remove(key);
                map[key] = new ProfileSongStats
                {
                    PersistentId = key,
                    PlayCount = playCount,
                    MasteryPeak = GetNumber(v, "MasteryPeak"),
                    LastPlayed = last,
                    ScoreAttackHighScore = fresh.Score,
                    ScoreAttackPlayCount = Math.Max(saPlays, fresh.Attempts)
                };
            }
        }

        // Score Attack entries left here have no play history, so PlayCount stays 0 and
        // MasteryPeak and LastPlayed stay null.
        foreach (var (key, fresh) in sa)
            map[key] = new ProfileSongStats
            {
                PersistentId = key,
                ScoreAttackHighScore = fresh.Score,
                ScoreAttackPlayCount = fresh.Attempts
            };
        return map;
    }

    /// <summary>
    /// Normalizes a persistent id to 32-char uppercase hex (no dashes, braces)
    /// so the profile's dashed GUIDs match toolkit ids.
    /// </summary>
    public static string NormalizePersistentId(string id)
    {
        // A blank id maps to the empty string, which only matches other blank ids.
        if (string.IsNullOrWhiteSpace(id)) return string.Empty;
        // Non-GUID ids still get dashes and braces removed and are upper-cased, so they compare
        // consistently even though they are not exactly 32 hex characters.
        if (!Guid.TryParse(id, out var guid))
            return id.Trim().Replace("-", "").Trim('{', '}').ToUpperInvariant();
        // The "N" format is 32 hex digits with no dashes or braces. For example, "{0a1b2c3d-...}"
        // becomes "0A1B2C3D...".
        return guid.ToString("N").ToUpperInvariant();
    }

    /// <summary>
    /// Decorates songs with per-arrangement play stats (in place).
    /// Song-level rollups take the best mastery, the summed play counts and
    /// the latest play date across the non-vocal arrangements.
    /// </summary>
    public static void ApplyStats(IEnumerable<OBVERA.Core.Entities.Song> songs, IReadOnlyDictionary<string, ProfileSongStats> stats)
    {
        foreach (var song in songs)
        {
            double? best = null;
            var plays = 0;
            DateTime? last = null;
            var tracked = false;
            foreach (var a in song.Arrangements)
            {
                // Every arrangement is reset first, so values from an earlier ApplyStats call
                // never survive when the new stats no longer contain that arrangement.
                a.Mastery = null;
                a.PlayCount = 0;
                a.LastPlayed = null;
                // Vocals are excluded from the song rollups and keep the reset values.
                if (a.IsVocals || !stats.TryGetValue(NormalizePersistentId(a.PersistentId), out var s))
                    continue;
                // The profile's mastery is clamped to the 0–1 range; a missing value stays null
                // and does not count toward best.
                a.Mastery = s.MasteryPeak is { } m ? Math.Clamp(m, 0, 1) : null;
                a.PlayCount = s.PlayCount;
                a.LastPlayed = s.LastPlayed;
                tracked = true;
                // Song plays are the sum over tracked arrangements. For example, lead 3 and bass 2
                // give 5.
                plays += s.PlayCount;
                if (a.Mastery is { } mv && mv > (best ?? -1))
                    best = mv;
                // Latest ignores nulls, so one dated arrangement is enough to set the song date.
                last = Latest(last, s.LastPlayed);
            }
            song.MasteryPeak = best;
            song.PlayCount = plays;
            song.LastPlayed = last;
            // HasPlayStats separates "found in the profile with 0 plays" from "not present in the
            // profile at all".
            song.HasPlayStats = tracked;
        }
    }

    /// <summary>
    /// Returns the preferred profile path, falling back to the most recently
    /// modified profile file among all discovered profiles.
    /// </summary>
    public string? ResolveProfilePath(string? preferredPath)
    {
        if (!string.IsNullOrEmpty(preferredPath) && File.Exists(preferredPath))
            return preferredPath;
        // Falls back across all discovered profiles to the newest existing file, or null when none
        // exists.
        return EnumerateAllProfiles()
            .Select(p => p.PrfldbPath)
            .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p))
            .OrderByDescending(p => File.GetLastWriteTimeUtc(p))
            .FirstOrDefault();
    }

    private static double? GetNumber(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    private static DateTime? GetDate(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        // Profile dates are "yyyy-MM-dd HH:mm:ss" without an offset; assume local.
        return DateTime.TryParseExact(v.GetString(), "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var dt)
            ? dt
            : null;
    }

    private static DateTime? FromUnix(double seconds) =>
        seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)seconds).LocalDateTime : null;

    private static DateTime? Latest(DateTime? a, DateTime? b) =>
        a is null ? b : b is null ? a : a > b ? a : b;

    /// <summary>
    /// Saves a profile back to .prfldb with encryption.
    /// Creates a backup before writing and updates the cached JSON.
    /// Returns true if save was successful; throws RocksmithRunningException if Rocksmith is running.
    /// </summary>
    public async Task<bool> SaveProfileAsync(string? prfldbPath, ProfileData data)
    {
        // Check if Rocksmith is running; we cannot write profile files while the game has them locked
        if (IsGameRunning())
        {
            throw new RocksmithRunningException("saving the profile");
        }

        if (string.IsNullOrEmpty(prfldbPath) || !File.Exists(prfldbPath))
        {
            _logger.Log(LogLevel.Warning, "Profile file not found for saving: " + prfldbPath);
            return false;
        }

        try
        {
            // Create backup before modifying
            var backupPath = BackupProfile(prfldbPath);
            if (backupPath == null)
            {
                _logger.Log(LogLevel.Warning, "Failed to create backup before saving profile");
                return false;
            }

            // Decrypt from disk for the ProfileId and to patch it in place —
            // writing back `data.RawJson` wholesale would overwrite everything
            // since load (play counts, mastery, recently played) with a stale snapshot.
            string profileJson;
            ulong profileId;
            try
            {
                var (currentJson, header) = await ProfileManager.DecryptToStringAsync(prfldbPath);
                profileJson = currentJson;
                profileId = header.ProfileId;
            }
            catch (Exception decryptEx)
            {
                // Can't safely patch without a working read — cache locally only
                // so edits survive until a successful save.
                _logger.Log(LogLevel.Warning, "Could not re-read the profile before saving: " + decryptEx.Message + ". Changes cached locally only.");
                // On this path and on the parse failure below, edits are kept only in the local
                // cache and the profile file is left untouched.
                SaveProfileDataCache(data);
                return false;
            }

            // Patch only the list fields into the freshly-read JSON so every
            // other field (stats, settings, custom tones, …) is preserved.
            var updatedJson = ApplyListsToProfileJson(profileJson, data);
            // JsonNode.Parse returns null for a JSON literal null; malformed JSON throws instead
            // and is caught by the outer handler.
            if (updatedJson == null)
            {
                _logger.Log(LogLevel.Warning, "Failed to parse profile JSON for write-back");
                SaveProfileDataCache(data);
                return false;
            }

            // Encrypt and write using toolkit's ProfileManager
            await ProfileManager.EncryptAsync(updatedJson, prfldbPath, profileId);

            // Keep the in-memory RawJson in sync with what's on disk
            data.RawJson = updatedJson;

            // Cache to disk
            SaveProfileDataCache(data);

            _logger.Log(LogLevel.Information, "Profile saved successfully: " + prfldbPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Error saving profile: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Patches the 6 song lists and favorites into the decrypted profile JSON string.
    /// </summary>
    internal static string? ApplyListsToProfileJson(string profileJson, ProfileData data)
    {
        JsonNode? rootNode = JsonNode.Parse(profileJson);
        if (rootNode == null)
            return null;

        // Build favorites JSON array
        var favoritesArray = new JsonArray();
        foreach (var songKey in data.Favorites)
            favoritesArray.Add(JsonValue.Create(songKey));
        // Lists are only written into containers that already exist; a profile without
        // FavoritesListRoot or SongListsRoot is left without them rather than having them created.
        if (rootNode["FavoritesListRoot"] is JsonObject favRoot)
            favRoot["FavoritesList"] = favoritesArray;

        // Build songlists JSON array (6 lists)
        var songListsArray = new JsonArray();
        // Exactly six arrays are always written, in SongList1..6 order, replacing whatever count
        // the profile held. Empty lists are written as [].
        foreach (var list in new[] { data.SongList1, data.SongList2, data.SongList3, data.SongList4, data.SongList5, data.SongList6 })
        {
            var listArray = new JsonArray();
            foreach (var songKey in list)
                listArray.Add(JsonValue.Create(songKey));
            songListsArray.Add(listArray);
        }
        if (rootNode["SongListsRoot"] is JsonObject songListsRoot)
            songListsRoot["SongLists"] = songListsArray;

        // Output is compact. Property order and every untouched field come from the freshly parsed
        // tree.
        return rootNode.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Caches profile data to disk for restoration on next app launch.
    /// </summary>
    private void SaveProfileDataCache(ProfileData data)
    {
        try
        {
            // Ensure cache directory exists
            var cacheDir = Path.GetDirectoryName(Constants.ProfileDataPath);
            if (!string.IsNullOrEmpty(cacheDir) && !Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }

            var cacheJson = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Constants.ProfileDataPath, cacheJson);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Failed to cache profile data: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates a timestamped backup copy of the prfldb file.
    /// Returns the backup file path if successful, null otherwise.
    /// </summary>
    public string? BackupProfile(string? prfldbPath)
    {
        if (string.IsNullOrEmpty(prfldbPath) || !File.Exists(prfldbPath))
        {
            _logger.Log(LogLevel.Warning, "Profile file not found for backup: " + prfldbPath);
            return null;
        }

        try
        {
            var backupDir = Constants.ProfileBackupsFolder;

            // Ensure backup directory exists
            if (!Directory.Exists(backupDir))
            {
                Directory.CreateDirectory(backupDir);
            }

            // Create backup filename: {name}_YYYYMMDD_HHMMSS{extension}
            var filename = Path.GetFileNameWithoutExtension(prfldbPath);
            var extension = Path.GetExtension(prfldbPath);
            // The timestamp has one-second resolution, so two backups in the same second overwrite
            // each other because of overwrite: true.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupFileName = $"{filename}_{timestamp}{extension}";
            var backupPath = Path.Combine(backupDir, backupFileName);

            // Copy the file
            File.Copy(prfldbPath, backupPath, overwrite: true);

            _logger.Log(LogLevel.Information, "Profile backup created: " + backupPath);
            return backupPath;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Error creating profile backup: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Attempts to find the .prfldb file in the given Rocksmith profile directory.
    /// Typically located at: {rsProfileDir}/remote/{steamid}_prfldb
    /// Returns null if not found. Falls back to a recursive search for
    /// *_prfldb and then *.prfldb files, newest first.
    /// </summary>
    public string? DetectProfilePath(string? rsProfileDir)
    {
        if (string.IsNullOrEmpty(rsProfileDir) || !Directory.Exists(rsProfileDir))
        {
            _logger.Log(LogLevel.Debug, "Profile directory not found: " + rsProfileDir);
            return null;
        }

        try
        {
            string remoteDir = Path.Combine(rsProfileDir, "remote");
            // The search order is remote/ first, then the top level, then any depth for *_prfldb,
            // and finally *.prfldb. Within each step the newest file wins.
            if (Directory.Exists(remoteDir))
            {
                var candidates = NewestFirst(Directory.GetFiles(remoteDir, "*_prfldb", SearchOption.TopDirectoryOnly));
                if (candidates.Length > 0)
                {
                    _logger.Log(LogLevel.Information, "Found profile file: " + candidates[0]);
                    return candidates[0];
                }
            }

            {
                var candidates = NewestFirst(Directory.GetFiles(rsProfileDir, "*_prfldb", SearchOption.TopDirectoryOnly));
                if (candidates.Length > 0)
                {
                    _logger.Log(LogLevel.Information, "Found profile file: " + candidates[0]);
                    return candidates[0];
                }
            }

            // Some layouts nest deeper or use a .prfldb extension
            {
                var candidates = NewestFirst(Directory.GetFiles(rsProfileDir, "*_prfldb", SearchOption.AllDirectories));
                if (candidates.Length > 0)
                {
                    _logger.Log(LogLevel.Information, "Found profile file: " + candidates[0]);
                    return candidates[0];
                }
            }

            {
                var candidates = NewestFirst(Directory.GetFiles(rsProfileDir, "*.prfldb", SearchOption.AllDirectories));
                if (candidates.Length > 0)
                {
                    _logger.Log(LogLevel.Information, "Found profile file: " + candidates[0]);
                    return candidates[0];
                }
            }

            _logger.Log(LogLevel.Debug, "No profile file found in the specified directory");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Error detecting profile path: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Orders profile candidates by last-modified descending — the active
    /// profile is the most recently touched one.
    /// </summary>
    private static string[] NewestFirst(string[] files)
    {
        // File.GetLastWriteTimeUtc does not throw for a file that has vanished, so ordering never
        // fails mid-search.
        return files.OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
    }

    /// <summary>
    /// Attempts to extract the player name from LocalProfiles.json in the given Rocksmith profile directory.
    /// Returns null if file not found or parsing fails.
    /// </summary>
    public string? GetPlayerName(string? rsProfileDir)
    {
        if (string.IsNullOrEmpty(rsProfileDir) || !Directory.Exists(rsProfileDir))
        {
            return null;
        }

        try
        {
            var localProfilesPath = FindLocalProfilesJson(rsProfileDir);
            if (localProfilesPath == null) return null;

            string json;
            // An InvalidDataException means the file is plain JSON and is read as text; any other
            // error is logged and gives null.
            try { json = ProfileManager.DecryptToString(localProfilesPath).Item1; }
            catch (InvalidDataException) { json = File.ReadAllText(localProfilesPath); }

            return ExtractPlayerName(json);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Debug, "Error reading player name: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns a map from UniqueID to PlayerName for all profiles in LocalProfiles.json.
    /// </summary>
    public Dictionary<string, string> GetAllPlayerNames(string? rsProfileDir)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(rsProfileDir) || !Directory.Exists(rsProfileDir))
            return result;

        try
        {
            var localProfilesPath = FindLocalProfilesJson(rsProfileDir);
            if (localProfilesPath == null) return result;

            string json;
            try { json = ProfileManager.DecryptToString(localProfilesPath).Item1; }
            catch (InvalidDataException) { json = File.ReadAllText(localProfilesPath); }

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Profiles", out var profilesEl))
            {
                foreach (var p in profilesEl.EnumerateArray())
                {
                    var uniqueId = p.TryGetProperty("UniqueID", out var uid) ? uid.GetString() : null;
                    var playerName = p.TryGetProperty("PlayerName", out var pn) ? pn.GetString() : null;
                    // Entries missing either field are skipped, and a repeated UniqueID keeps the
                    // last name.
                    if (!string.IsNullOrEmpty(uniqueId) && !string.IsNullOrEmpty(playerName))
                        result[uniqueId] = playerName;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Debug, "Error reading player names: " + ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Finds LocalProfiles.json in the given Rocksmith directory.
    /// Checks root, then remote/ subfolder, then recursive search.
    /// </summary>
    private static string? FindLocalProfilesJson(string rsProfileDir)
    {
        // Check the Rocksmith directory itself (most common location)
        var localProfilesPath = Path.Combine(rsProfileDir, "LocalProfiles.json");
        if (!File.Exists(localProfilesPath))
        {
            // Check remote/ subfolder
            localProfilesPath = Path.Combine(rsProfileDir, "remote", "LocalProfiles.json");
        }

        if (!File.Exists(localProfilesPath))
        {
            // Recursive search
            var candidates = Directory.GetFiles(rsProfileDir, "LocalProfiles.json", SearchOption.AllDirectories);
            if (candidates.Length > 0)
                localProfilesPath = candidates[0];
            else
                return null;
        }

        return localProfilesPath;
    }

    /// <summary>
    /// Extracts PlayerName from LocalProfiles.json content.
    /// </summary>
    private static string? ExtractPlayerName(string json)
    {
        using var doc = JsonDocument.Parse(json);

        // Structure: { "Profiles": [{ "PlayerName": "..." }] }
        if (doc.RootElement.TryGetProperty("Profiles", out var profilesEl))
        {
            foreach (var profile in profilesEl.EnumerateArray())
            {
                // The first profile that has a PlayerName wins, even if the name is null.
                if (profile.TryGetProperty("PlayerName", out var nameEl))
                {
                    return nameEl.GetString();
                }
            }
        }

        // Alternative: direct PlayerName at root level
        if (doc.RootElement.TryGetProperty("PlayerName", out var directNameEl))
        {
            return directNameEl.GetString();
        }

        return null;
    }

    /// <summary>
    /// Helper to get one of the lists (favorites or song lists 1-6) by type.
    /// </summary>
    public List<string> GetList(ProfileData data, ProfileListType listType)
    {
        return listType switch
        {
            ProfileListType.Favorites => data.Favorites,
            ProfileListType.SongList1 => data.SongList1,
            ProfileListType.SongList2 => data.SongList2,
            ProfileListType.SongList3 => data.SongList3,
            ProfileListType.SongList4 => data.SongList4,
            ProfileListType.SongList5 => data.SongList5,
            ProfileListType.SongList6 => data.SongList6,
            _ => new List<string>()
        };
    }

    /// <summary>
    /// Helper to set one of the lists (favorites or song lists 1-6) by type.
    /// </summary>
    public void SetList(ProfileData data, ProfileListType listType, List<string> songKeys)
    {
        // Unknown types are ignored, and the list is stored by reference, not copied.
        switch (listType)
        {
            case ProfileListType.Favorites:
                data.Favorites = songKeys;
                break;
            case ProfileListType.SongList1:
                data.SongList1 = songKeys;
                break;
            case ProfileListType.SongList2:
                data.SongList2 = songKeys;
                break;
            case ProfileListType.SongList3:
                data.SongList3 = songKeys;
                break;
            case ProfileListType.SongList4:
                data.SongList4 = songKeys;
                break;
            case ProfileListType.SongList5:
                data.SongList5 = songKeys;
                break;
            case ProfileListType.SongList6:
                data.SongList6 = songKeys;
                break;
        }
    }
}
