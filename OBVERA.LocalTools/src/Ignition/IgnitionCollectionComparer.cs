using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Ignition
{
    /// <summary>
    /// Matches local and online songs on artist, title, album and author, compared trimmed and
    /// case-insensitively, then decides by version.
    /// </summary>
    public class IgnitionCollectionComparer
    {
        private readonly IgnitionApiClient _api;
        private readonly ILoggingService _logger;

        public IgnitionCollectionComparer(IgnitionApiClient api, ILoggingService logger)
        {
            _api = api;
            _logger = logger;
        }

        public async Task<CollectionComparisonResult> CompareAsync(IReadOnlyList<Song> localSongs, CancellationToken ct = default)
        {
            _logger.Log(LogLevel.Information, $"Fetching Ignition collection for comparison ({localSongs.Count} local songs)...");
            // A partial fetch still yields a result, marked Truncated; songs beyond the cut show
            // up as missing in Ignition.
            var (collection, finished) = await _api.GetUserCollectionWithStatusAsync(ct).ConfigureAwait(false);
            if (!finished)
                _logger.Log(LogLevel.Warning, "Ignition collection fetch stopped early. Comparison is based on partial data.");
            _logger.Log(LogLevel.Information, $"Ignition collection has {collection.Count} songs. Starting comparison...");

            // Build lookups using StringComparer.Ordinal and ToLowerInvariant only for canonical keys
            var localDict = new Dictionary<string, Song>(StringComparer.Ordinal);
            foreach (var s in localSongs)
            {
                // Missing fields become "", so two songs lacking the same fields share a key.
                var key = BuildKey(s.ArtistName?.Value ?? "", s.Title?.Value ?? "", s.AlbumName?.Value ?? "", s.PackageAuthor ?? "");
                // Duplicate keys: keep first occurrence for deterministic comparison
                localDict.TryAdd(key, s);
            }

            var ignitionDict = new Dictionary<string, IgnitionCDLC>(StringComparer.Ordinal);
            foreach (var cdlc in collection)
            {
                var artistName = cdlc.Artist?.Name ?? "";
                var authorName = cdlc.Author?.Name ?? "";
                var key = BuildKey(artistName, cdlc.Title ?? "", cdlc.Album ?? "", authorName);
                // Duplicate keys: keep first occurrence for deterministic comparison
                ignitionDict.TryAdd(key, cdlc);
            }

            var matched = new List<MatchedItem>();
            var missingInIgnition = new List<MissingInIgnitionItem>();
            var outdated = new List<OutdatedItem>();

            foreach (var kvp in localDict)
            {
                var key = kvp.Key;
                var localSong = kvp.Value;

                if (ignitionDict.TryGetValue(key, out var ignitionSong))
                {
                    var localVer = BestLocalVersion(localSong);
                    var ignitionVer = ignitionSong.Version;

                    // A side with no version counts as "0"; a local song with no version matches
                    // only when Ignition has none or a zero one.
                    bool isMatch = CompareVersions(localVer ?? "0", !string.IsNullOrEmpty(ignitionVer) ? ignitionVer : "0") >= 0;

                    matched.Add(new MatchedItem(
                        localSong.FilePath,
                        ignitionSong,
                        isMatch,
                        localVer,
                        ignitionVer ?? ""));

                    // Listed as outdated only when both sides actually state a version; a mismatch
                    // with an unknown side stays in Matched with isMatch false.
                    if (!isMatch && !string.IsNullOrEmpty(localVer) && !string.IsNullOrEmpty(ignitionVer))
                    {
                        outdated.Add(new OutdatedItem(localSong.FilePath, ignitionSong, localVer, ignitionVer));
                    }
                }
                else
                {
                    missingInIgnition.Add(new MissingInIgnitionItem(
                        localSong.FilePath,
                        localSong.ArtistName?.Value ?? "",
                        localSong.Title?.Value ?? "",
                        localSong.AlbumName?.Value ?? "",
                        localSong.PackageAuthor,
                        localSong.Version?.ToString("0.##", CultureInfo.InvariantCulture)));
                }
            }

            // Walks the deduplicated lookup, so a duplicate Ignition entry that lost its key is in
            // no list.
            var missingInLocal = new List<IgnitionCDLC>();
            foreach (var kvp in ignitionDict)
            {
                if (!localDict.ContainsKey(kvp.Key))
                {
                    missingInLocal.Add(kvp.Value);
                }
            }

            // The counts are raw input sizes, duplicates included, so they need not equal the sum
            // of the lists.
            var finalResult = new CollectionComparisonResult
            {
                LocalSongs = localSongs.Count,
                IgnitionSongs = collection.Count,
                Matched = matched,
                MissingInLocal = missingInLocal,
                MissingInIgnition = missingInIgnition,
                Outdated = outdated,
                Truncated = !finished
            };

            _logger.Log(LogLevel.Information, $"Collection comparison complete: {finalResult.Matched.Count} matched, {finalResult.Outdated.Count} outdated, {finalResult.MissingInLocal.Count} missing locally, {finalResult.MissingInIgnition.Count} missing in Ignition.");

            return finalResult;
        }

        /// <summary>
        /// Preferred CDLC version string from a parsed <see cref="Song"/>: prefers the
        /// raw PSARC manifest text (<see cref="Song.VersionText"/>) over the float
        /// <see cref="Song.Version"/>, which can't represent suffixes like "1.1.2b".
        /// Falls back to the value OBVERA1 recorded; null when none is set.
        ///
        /// Deliberately not the ONLY signal reported anywhere - see
        /// <see cref="LocalVersionSignals"/>.
        /// </summary>
        public static string? LocalVersion(Song song)
        {
            var raw = string.IsNullOrWhiteSpace(song.VersionText)
                ? song.Version?.ToString("0.##", CultureInfo.InvariantCulture)
                : song.VersionText.Trim().Replace(',', '.');   // PSARC manifests are declared in a "," culture

            // Used only when the file carries no version at all.
            return raw ?? song.IgnitionVersion;   // last of our own words: what OBVERA1 last recorded
        }

        /// <summary>
        /// Every version we believe the local file carries, with WHERE each one said so:
        ///
        ///   - the inside of the file: the manifest's version text, or its float version
        ///   - for loose files (not pack members), the file name: Ignition's _v{x} convention
        ///   - OBVERA1's own recorded value, only when nothing else is known and it looks like a version
        /// </summary>
        internal static List<(string Source, string Value)> LocalVersionSignals(Song song)
        {
            var signals = new List<(string Source, string Value)>();

            var inside = string.IsNullOrWhiteSpace(song.VersionText)
                ? song.Version?.ToString("0.##", CultureInfo.InvariantCulture)
                : song.VersionText.Trim().Replace(',', '.');       // PSARC manifests are declared in a "," culture

            if (!string.IsNullOrWhiteSpace(inside))
                signals.Add(("inside the file", inside));

            // Pack members are not judged by their file name.
            if (!song.IsPartOfPack && FileNameVersion(song.FileName) is { } fromName)
                signals.Add(("file name", fromName));

            // OBVERA1's record is a last resort, and is skipped unless it begins with a digit,
            // e.g. "1.2" but not "v1.2".
            if (signals.Count == 0 && LooksLikeVersion(song.IgnitionVersion))
                signals.Add(("OBVERA1's record", song.IgnitionVersion!.Trim()));

            return signals;
        }

        /// <summary>Newest of what we believe; null when nothing at all is known.</summary>
        internal static string? BestLocalVersion(Song song)
        {
            string? best = null;
            // Ties keep the earlier signal, so the file's own version wins over an equal file-name
            // version.
            foreach (var (_, v) in LocalVersionSignals(song))
                if (best is null || CompareVersions(v, best) > 0) best = v;
            return best;
        }

        // "_v1_5", "_v1.5.1": the underscore convention Ignition uses for version tokens.
        // RightToLeft, so the last such token in the name is the one that counts.
        private static readonly Regex FileNameVersionRegex = new(
            @"(?i)_v(\d+(?:[._]\d+){0,2})(?=_|\.|$)", RegexOptions.Compiled | RegexOptions.RightToLeft);

        /// <summary>The "_v1_5" / "_v1.5.1" a file NAME claims, as "1.5" / "1.5.1"; null when the name says nothing.</summary>
        internal static string? FileNameVersion(string? fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            // "Song_v1_5_p.psarc" gives "1.5"; a fourth part, as in "_v1_2_3_4", fails the
            // lookahead.
            var m = FileNameVersionRegex.Match(Path.GetFileNameWithoutExtension(fileName));
            return m.Success ? m.Groups[1].Value.Replace('_', '.') : null;
        }

        private static bool LooksLikeVersion(string? text) =>
            !string.IsNullOrWhiteSpace(text) && char.IsDigit(text.Trim()[0]);

        private static string BuildKey(string artist, string title, string album, string author)
        {
            // ';' separates the fields but isn't escaped, so a field that contains ';' can make
            // two different songs share a key.
            return $"{artist.Trim().ToLowerInvariant()};{title.Trim().ToLowerInvariant()};{album.Trim().ToLowerInvariant()};{author.Trim().ToLowerInvariant()}";
        }

        public static int CompareVersions(string v1, string v2)
        {
            var p1 = ParseVersion(v1);
            var p2 = ParseVersion(v2);

            // Missing parts count as 0, so "1.5" equals "1.5.0".
            int len = Math.Max(p1.Length, p2.Length);
            for (int i = 0; i < len; i++)
            {
                int val1 = i < p1.Length ? p1[i] : 0;
                int val2 = i < p2.Length ? p2[i] : 0;
                if (val1 > val2) return 1;
                if (val1 < val2) return -1;
            }
            return 0;
        }

        // Keeps only digits and dots, so that a malformed token still compares as
        // something rather than throwing; at most three parts are read.
        private static int[] ParseVersion(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return new int[] { 0 };

            // Letters are dropped, not ranked, so "1.1.2b" equals "1.1.2", and "1.10" is newer
            // than "1.9".
            var clean = new string(v.Where(c => char.IsDigit(c) || c == '.').ToArray());
            if (string.IsNullOrEmpty(clean)) return new int[] { 0 };

            // A part too large for int parses as 0.
            return clean.Split('.', StringSplitOptions.RemoveEmptyEntries)
                        .Take(3)
                        .Select(s => int.TryParse(s, out var res) ? res : 0)
                        .ToArray();
        }
    }
}
