/*
 * Finds and repairs bass tuning problems in custom song packages. ScanForTuningIssues checks each
 * bass arrangement's six tuning offsets and its pitch, and produces TuningIssue records that carry
 * either a suggested tuning or a Bonus Rhythm flag change. FixTuningIssuesAsync takes the selected
 * records and groups them by package file. For each file it rewrites the HSAN manifest attributes
 * and then the matching SNG tuning in one in-memory edit session, and it commits only after a
 * backup of that package succeeds. The backup step and the game-running check are swappable
 * delegates, and the game check runs before any file is opened.
 */
using OBVERA.Core.Entities;
using OBVERA.Core.Exceptions;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.FileOperations;
using Microsoft.Extensions.Logging;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using Rocksmith2014.SNG;

namespace OBVERA.LocalTools.PsarcTools
{
    /// <summary>
    /// Service for detecting and fixing tuning issues in songs
    /// </summary>
    public class TuningFixService
    {
        /// <summary>
        /// Used for per-fix information lines and for failure logging through SongToolFailure.Log.
        /// </summary>
        private readonly ILoggingService _logger;
        /// <summary>
        /// Supplies the manifest file name and Attributes pairs that BuildSngIssueMap uses to tie
        /// SNG files to persistent IDs.
        /// </summary>
        private readonly PsarcExplorer _psarcExplorer;

        /// <summary>Configurable backup step; default creates <c>.org</c> via <see cref="FileArchivingService"/>.</summary>
        internal Func<string, bool> CreateBackup { get; set; }

        /// <summary>Game-running check; injectable for tests.</summary>
        internal Func<bool> IsGameRunning { get; set; }

        /// <summary>
        /// Sets both delegates to their production defaults. Tests can then replace CreateBackup
        /// and IsGameRunning, because their setters are internal.
        /// </summary>
        public TuningFixService(
            ILoggingService logger,
            PsarcExplorer psarcExplorer,
            FileArchivingService fileArchivingService)
        {
            _logger = logger;
            _psarcExplorer = psarcExplorer;
            // The default backup copies the package into the RemasteredOrgFolder with a .org
            // extension. The returned bool decides whether the edit session is committed.
            CreateBackup = (srcFilePath) => fileArchivingService.CreateBackupOfType(
                srcFilePath,
                Core.Constants.RemasteredOrgFolder,
                ".org");
            // Bound as a method group, so the process check runs again on every
            // FixTuningIssuesAsync call rather than once here.
            IsGameRunning = ProcessHelper.IsRocksmithRunning;

        }

        /// <summary>
        /// Scan songs for tuning issues caused by CDLC author conversions
        /// </summary>
        public List<TuningIssue> ScanForTuningIssues(List<Song> songs)
        {
            // Each arrangement can add up to two issues: one tuning-pattern issue and one ER bass
            // flag issue, because the two checks below are independent.
            var issues = new List<TuningIssue>();

            // Songs are not grouped or deduplicated here; that happens later in
            // FixTuningIssuesAsync by file path.
            foreach (var song in songs)
            {
                // Skip official DLC and packs
                if (song.IsOfficialDlc || song.IsSongPack || song.IsRsCompPack)
                    continue;

                // Check bass arrangements for broken tunings
                var bassArrangements = song.Arrangements
                    .Where(a => a.ArrangementName.Contains("Bass", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Bass arrangements are found by a case-insensitive "Bass" match in the
                // arrangement name, so any arrangement whose name contains it is checked.
                foreach (var arr in bassArrangements)
                {
                    // Arrays that are null or not exactly six long skip every check for this
                    // arrangement, including the ER bass flag check further down.
                    if (arr.TuningOffsets == null || arr.TuningOffsets.Length != 6)
                        continue;

                    // Indices 0 to 3 are treated as the main strings and indices 4 and 5 as the
                    // fret hand muted strings in all three patterns.
                    var offsets = arr.TuningOffsets;

                    // Pattern 1: All 4 main strings same tuning (x,x,x,x,y,z) - broken standard
                    // Fret hand muted strings should match the main strings
                    if (offsets[0] == offsets[1] && offsets[1] == offsets[2] && offsets[2] == offsets[3])
                    {
                        // All 4 main strings are same
                        if (offsets[4] != offsets[0] || offsets[5] != offsets[0])
                        {
                            // Fret hand muted strings don't match - broken standard tuning
                            var suggestedOffsets = new short[] { offsets[0], offsets[1], offsets[2], offsets[3], offsets[0], offsets[0] };
                            // Example: offsets [-2,-2,-2,-2,0,0] match here, and the suggestion
                            // becomes [-2,-2,-2,-2,-2,-2]. Offsets [-2,-2,-2,-2,-2,-2] add
                            // nothing.
                            issues.Add(CreateTuningIssue(song, arr, TuningIssueType.BrokenStandardBassTuning, offsets, suggestedOffsets));
                        }
                    }
                    // Pattern 2: Drop tuning - lowest string 2 below the other main strings
                    else if (offsets[0] == offsets[1] - 2 && offsets[1] == offsets[2] && offsets[2] == offsets[3])
                    {
                        // Fret hand muted strings should match the upper main strings
                        if (offsets[4] != offsets[1] || offsets[5] != offsets[1])
                        {
                            // Fret hand muted don't match
                            var suggestedOffsets = new short[] { offsets[0], offsets[1], offsets[2], offsets[3], offsets[1], offsets[1] };
                            // Example: [-4,-2,-2,-2,0,0] passes the drop test because -4 equals -2
                            // minus 2. Its suggestion is [-4,-2,-2,-2,-2,-2], which copies the
                            // second string into both extra slots.
                            issues.Add(CreateTuningIssue(song, arr, TuningIssueType.BrokenDropBassTuning, offsets, suggestedOffsets));
                        }
                    }
                    else
                    {
                        // Pattern 3: "Wild" ER bass - fret hand muted strings far away from the main strings
                        var mainStrings = new[] { offsets[0], offsets[1], offsets[2], offsets[3] };
                        // This branch is reached only when the main strings fit neither the equal
                        // shape nor the drop shape. A patterned tuning with far-off extra strings
                        // is handled above, not here.
                        var mainMin = mainStrings.Min();
                        // Example: [-5,0,0,0,10,0] gives a range of -5 to 0. Since 10 is above 0
                        // plus 3, it is flagged with the suggestion [-5,0,0,0,0,0].
                        var mainMax = mainStrings.Max();

                        // If fret hand muted strings are more than 3 away from the main strings' range, flag it
                        if (offsets[4] < mainMin - 3 || offsets[4] > mainMax + 3 ||
                            offsets[5] < mainMin - 3 || offsets[5] > mainMax + 3)
                        {
                            // Suggest using the second string's value for fret hand muted strings
                            var detunedValue = offsets[1];
                            // A fresh array is built per issue, so no suggestion shares storage
                            // with the arrangement's offsets.
                            var suggestedOffsets = new short[] { offsets[0], offsets[1], offsets[2], offsets[3], detunedValue, detunedValue };
                            // CreateTuningIssue also derives a display name for the suggestion
                            // through TuningHelper.TuningToName.
                            issues.Add(CreateTuningIssue(song, arr, TuningIssueType.WildErBassTuning, offsets, suggestedOffsets));
                        }
                    }

                    // Check for ER bass that needs Bonus Rhythm flag
                    // ER bass has TuningPitch around 220 Hz
                    if (IsExtendedRangeBass(arr))
                    {
                        // Any value other than 1 is flagged, including 0 and other non-one values.
                        if (arr.BonusArr != 1)
                        {
                            // This issue has no SuggestedTuning. FixTuningIssuesAsync uses that to
                            // route it to the flag fix rather than the tuning fix.
                            issues.Add(new TuningIssue
                            {
                                Song = song,
                                ArrangementName = arr.ArrangementName,
                                PersistentId = arr.PersistentId,
                                IssueType = TuningIssueType.ErBassNotBonusRhythm,
                                CurrentTuning = offsets,
                                SuggestedTuning = null, // No change needed for offsets
                                CurrentTuningName = arr.Tuning,
                                SuggestedTuningName = null
                            });
                        }
                    }
                }
            }

            // The list is returned in song order and then arrangement order, with no sorting.
            return issues;
        }

        /// <summary>
        /// Fix tuning issues in selected songs
        /// </summary>
        public async Task<List<TuningFixResult>> FixTuningIssuesAsync(
            List<TuningIssue> issues,
            IProgress<FileOperationProgress>? progress = null,
            CancellationToken ct = default)
        {
            // Runs before any grouping or file access, so a running game fails the whole call with
            // an exception instead of giving per-file results.
            if (IsGameRunning())
                throw new RocksmithRunningException("repairing songs");

            // Holds one result per processed file. Files after a cancellation get no entry at all.
            var results = new List<TuningFixResult>();

            // Only issues with Selected set are fixed. Grouping by file path means each package is
            // opened and rewritten at most once, however many arrangements it has issues for.
            var grouped = issues
                .Where(i => i.Selected)
                .GroupBy(i => i.Song.FilePath)
                .ToList();

            // Total counts package files, not issues, to match the one IncrementProcessed call per
            // group below.
            var progressData = new FileOperationProgress { Total = grouped.Count };

            foreach (var group in grouped)
            {
                // Cancellation is checked only between files, so a file already being edited is
                // finished.
                if (ct.IsCancellationRequested) break;

                // Every issue in a group comes from the same file path, so the first issue's song
                // stands for the whole group in logs and in the result.
                var song = group.First().Song;
                // Each file's outcome is kept separately; an exception for one package is caught
                // below and the loop moves on.
                var result = new TuningFixResult { Song = song };

                try
                {
                    // Edits are applied in memory. Nothing reaches disk unless session.Commit runs
                    // below.
                    var editOptions = new EditOptions(EditMode.InMemory, true);
                    // The session is disposed at the end of this iteration whether or not Commit
                    // was called.
                    await using var session = PsarcEditSession.Begin(group.Key);
                    // Both EditFiles passes work on this same archive object, so the SNG pass sees
                    // the package as left by the manifest pass.
                    var psarc = session.Psarc;
                    // The platform is taken from the package file name and is needed to read and
                    // write SNG data in the right platform format.
                    var platform = PlatformModule.fromPackageFileName(group.Key);

                    // Separate tuning issues from ER bass flag issues (different fix actions)
                    var tuningIssues = group
                        .Where(i => i.IssueType != TuningIssueType.ErBassNotBonusRhythm && i.SuggestedTuning != null)
                        .ToDictionary(
                            i => NormalizePid(i.PersistentId),
                            i => i,
                            StringComparer.OrdinalIgnoreCase);

                    // Keys are persistent IDs with dashes removed, compared case-insensitively. If
                    // two issues of one kind in a file share a key, ToDictionary throws and the
                    // catch marks the file as failed.
                    var flagIssues = group
                        .Where(i => i.IssueType == TuningIssueType.ErBassNotBonusRhythm)
                        .ToDictionary(
                            i => NormalizePid(i.PersistentId),
                            i => i,
                            StringComparer.OrdinalIgnoreCase);

                    // Counts manifest arrangement fixes only; SNG rewrites change anyChange but
                    // not this count.
                    int fixCount = 0;
                    // Set from inside the edit callbacks. It controls both whether a backup is
                    // taken and whether the session is committed.
                    bool anyChange = false;

                    // Both issue kinds are fixed in the same manifest pass, so each manifest is
                    // parsed and re-serialized at most once.
                    if (tuningIssues.Count > 0 || flagIssues.Count > 0)
                    {
                        // Fix HSAN manifests for both tuning and ER bass flag issues
                        await PsarcEditor.EditFiles(psarc, editOptions,
                            file => PsarcEntryNames.IsManifest(file.Name),
                            file =>
                            {
                                // Blocks on the parse task, because the edit callback is
                                // synchronous.
                                var manifest = ManifestModule.fromJsonStream(file.Data).Result;
                                // Tracks changes for this manifest only, so unchanged manifests
                                // are handed back as the original entry without being
                                // re-serialized.
                                bool modified = false;

                                // A manifest can hold several arrangement entries. Each one is
                                // looked up in both maps by its PersistentID.
                                foreach (var container in manifest.Entries.Values)
                                {
                                    // The attribute object is changed in place. The later
                                    // MakeManifestData call serializes these changes.
                                    var attrs = container.Attributes;
                                    // The lookups below use this value as written in the manifest,
                                    // against keys with dashes removed.
                                    var pid = attrs.PersistentID;

                                    // Fix tuning offsets + CentOffset
                                    if (tuningIssues.TryGetValue(pid, out var tuningIssue)
                                        && tuningIssue.SuggestedTuning != null)
                                    {
                                        // Replaces all six offsets with the suggestion; no offsets
                                        // are merged from the old tuning.
                                        attrs.Tuning = FSharpOption<Tuning>.Some(Tuning.FromArray(tuningIssue.SuggestedTuning));

                                        // Sync standardTuning flag (all zeros = standard)
                                        if (attrs.ArrangementProperties != null)
                                        {
                                            // Example: a suggestion of [0,0,0,0,0,0] with a
                                            // standardTuning of 0 sets the flag to 1. A suggestion
                                            // of [-2,-2,-2,-2,-2,-2] with a flag of 1 sets it to
                                            // 0. A flag that already matches is left alone.
                                            bool isAllZeros = tuningIssue.SuggestedTuning.All(s => s == 0);
                                            // ArrangementProperties is immutable here, so any flag
                                            // change builds a whole new copy.
                                            var currentStdFlag = attrs.ArrangementProperties.Value.standardTuning;
                                            if (isAllZeros && currentStdFlag != 1)
                                            {
                                                // If there are no arrangement properties, the
                                                // standard flag is left unset, but the tuning change
                                                // still counts as a fix.
                                                attrs.ArrangementProperties = FSharpOption<ArrangementProperties>.Some(
                                                    CopyArrangementPropertiesWithStandardTuning(
                                                        attrs.ArrangementProperties.Value, 1));
                                            }
                                            else if (!isAllZeros && currentStdFlag == 1)
                                            {
                                                // Only the standardTuning byte differs from the
                                                // original; every other property is copied by
                                                // position.
                                                attrs.ArrangementProperties = FSharpOption<ArrangementProperties>.Some(
                                                    CopyArrangementPropertiesWithStandardTuning(
                                                        attrs.ArrangementProperties.Value, 0));
                                            }
                                        }

                                        // The cent offset changes only when the issue carries one;
                                        // otherwise the manifest's existing value stays.
                                        if (tuningIssue.SuggestedCentOffset is { } cents)
                                            attrs.CentOffset = cents;

                                        // A single arrangement can add two to the count when it
                                        // has both a tuning issue and a flag issue.
                                        fixCount++;
                                        modified = true;

                                        _logger.Log(LogLevel.Information,
                                            $"Fixed tuning: {song.ArtistName} - {song.Title} [{attrs.ArrangementName}] " +
                                            $"{tuningIssue.CurrentTuningDisplay} → {tuningIssue.SuggestedTuningDisplay}");
                                    }

                                    // Add Bonus Rhythm flag for ER bass
                                    if (flagIssues.TryGetValue(pid, out var flagIssue)
                                        && attrs.ArrangementProperties != null)
                                    {
                                        // The flag fix needs existing arrangement properties.
                                        // Without them the issue is skipped silently and not
                                        // counted.
                                        var props = attrs.ArrangementProperties.Value;
                                        // The new properties set represent to 0 and bonusArr to 1,
                                        // so the arrangement is marked as a bonus arrangement
                                        // rather than the represented one.
                                        attrs.ArrangementProperties = FSharpOption<ArrangementProperties>.Some(
                                            CopyArrangementPropertiesWithBonusFlag(props));

                                        fixCount++;
                                        modified = true;

                                        // The log line uses the song-level artist and title, plus
                                        // the manifest's own arrangement name.
                                        _logger.Log(LogLevel.Information,
                                            $"Fixed ER bass flag: {song.ArtistName} - {song.Title} [{attrs.ArrangementName}] " +
                                            $"→ Bonus Rhythm");
                                    }
                                }

                                // Returning the same entry leaves this manifest's bytes unchanged
                                // in the archive.
                                if (!modified)
                                    return file;

                                // Set only when at least one arrangement changed, so a package
                                // whose issues matched no manifest entry is never backed up or
                                // committed.
                                anyChange = true;
                                // The manifest is serialized again into a new entry under the same
                                // name.
                                return new NamedEntry(file.Name, PsarcEditor.MakeManifestData(manifest));
                            });
                    }

                    // Fix SNG metadata
                    if (tuningIssues.Count > 0)
                    {
                        // SNG files are found through manifest file names, because the issues only
                        // know persistent IDs.
                        var fileAttributes = await _psarcExplorer.GetFileAttributesListAsync(psarc);
                        // The map is built only from tuning issues, so flag-only files skip the
                        // SNG pass.
                        var baseNameIssueMap = BuildSngIssueMap(fileAttributes, tuningIssues);

                        if (baseNameIssueMap.Count > 0)
                        {
                            // The predicate picks entries whose name contains "sng", excludes
                            // vocals, and needs a base name in the map. Other entries pass through
                            // unchanged.
                            await PsarcEditor.EditFiles(psarc, editOptions,
                                file => file.Name.Contains("sng") && !file.Name.Contains("vocals") &&
                                        baseNameIssueMap.ContainsKey(Path.GetFileNameWithoutExtension(file.Name)),
                                file =>
                                {
                                    // This relies on an SNG file having the same base name as its
                                    // manifest, which is how BuildSngIssueMap keys the map.
                                    var baseName = Path.GetFileNameWithoutExtension(file.Name);
                                    // This check repeats the predicate, so a mismatch returns the
                                    // entry unchanged instead of failing.
                                    if (!baseNameIssueMap.TryGetValue(baseName, out var issue)
                                        || issue.SuggestedTuning == null)
                                        return file;

                                    // The SNG is read synchronously, because the edit callback is
                                    // not async.
                                    var sng = FSharpAsync.RunSynchronously(
                                        SNGModule.fromStream(file.Data, platform), null, null);

                                    // Copies up to the shorter length. For example, a six-value
                                    // suggestion into a six-string SNG tuning replaces all six
                                    // values.
                                    for (int i = 0; i < Math.Min(issue.SuggestedTuning.Length, sng.MetaData.Tuning.Length); i++)
                                    {
                                        sng.MetaData.Tuning[i] = issue.SuggestedTuning[i];
                                    }

                                    // The packed SNG is written to a pooled stream, which becomes
                                    // the data of the new entry.
                                    var ms = MemoryStreamPool.Default.GetStream();
                                    FSharpAsync.RunSynchronously(SNGModule.savePacked(ms, platform, sng), null, null);
                                    // SNG rewrites alone mark the package as changed, but they do
                                    // not add to fixCount.
                                    anyChange = true;
                                    return new NamedEntry(file.Name, ms);
                                });
                        }
                    }

                    // A backup is tried only when something changed. A failed backup leaves the
                    // session uncommitted and marks the file as failed.
                    if (anyChange && !CreateBackup(group.Key))
                    {
                        // fixCount is not copied into the result on this path, even though edits
                        // were made in memory.
                        result.Failed = true;
                        result.Message = "Backup failed; file left unchanged";
                        _logger.Log(LogLevel.Error,
                            $"Tuning fix skipped for {song.Title}: could not create .org backup");
                    }
                    else
                    {
                        if (anyChange)
                        {
                            // Commit is reached only after the backup returned true, or when
                            // nothing changed and no commit is needed.
                            session.Commit();
                        }

                        // Success and Skipped depend on fixCount alone. A file whose only change
                        // was in SNG data would count as skipped.
                        result.Success = fixCount > 0;
                        result.Skipped = fixCount == 0;
                        result.FixCount = fixCount;
                        result.Message = fixCount > 0
                            ? $"Applied {fixCount} fix(es)"
                            : "No fixes needed";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including manifest or SNG parse errors, fails only this file;
                    // the loop goes on to the next group.
                    result.Failed = true;
                    // SongToolFailure.Log logs the failure and supplies the message stored on the
                    // result.
                    result.Message = SongToolFailure.Log(_logger, "Tuning fix", song.Title.Value, group.Key, ex);
                }

                // Every group reached in the loop adds exactly one result, whether it succeeded,
                // was skipped or failed.
                results.Add(result);
                // Processed counts files, matching Total. The skipped and failed counters are
                // extra tallies within it.
                progressData.IncrementProcessed(1);
                if (result.Skipped) progressData.IncrementSkipped();
                if (result.Failed) progressData.IncrementFailed();
                // One report per file, after its result is settled. Callers that pass no progress
                // get no reports.
                progress?.Report(progressData);
            }

            // Results follow the order in which each file path first appears among the selected
            // issues.
            return results;
        }

        /// <summary>
        /// Removes dashes only. Case is handled by the OrdinalIgnoreCase comparers on the issue
        /// maps.
        /// </summary>
        private static string NormalizePid(string pid) => pid.Replace("-", "");

        /// <summary>
        /// Builds a tuning-pattern issue. SuggestedTuningName is derived from the suggested
        /// offsets, while CurrentTuningName keeps the arrangement's existing tuning name.
        /// </summary>
        private static TuningIssue CreateTuningIssue(
            Song song, Arrangement arr,
            TuningIssueType issueType,
            short[] current, short[] suggested)
        {
            // The current offsets are cloned, so later changes to the arrangement's array cannot
            // alter what the issue reports as the current tuning.
            return new TuningIssue
            {
                Song = song,
                ArrangementName = arr.ArrangementName,
                PersistentId = arr.PersistentId,
                IssueType = issueType,
                CurrentTuning = (short[])current.Clone(),
                SuggestedTuning = suggested,
                CurrentTuningName = arr.Tuning,
                SuggestedTuningName = TuningHelper.TuningToName(suggested)
            };
        }

        /// <summary>
        /// ER bass is tuned to ~220 Hz.
        /// </summary>
        private static bool IsExtendedRangeBass(Arrangement arr)
        {
            // The bounds are exclusive. Example: 220.0 and 219.5 match, 219.0 and 440.0 do not,
            // and a missing pitch never matches.
            if (arr.TuningPitch is { } pitch && pitch > 219.0 && pitch < 221.0)
                return true;
            return false;
        }

        /// <summary>
        /// Build a map from SNG base filename (without extension) to TuningIssue,
        /// by cross-referencing HSAN manifests with SNG filenames from the PSARC.
        /// </summary>
        private static Dictionary<string, TuningIssue> BuildSngIssueMap(
            List<Tuple<string, Attributes>> fileAttributes,
            Dictionary<string, TuningIssue> tuningIssues)
        {
            // Map SNG base name (from manifest filename) -> PersistentID
            var sngPidMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each manifest file name is reduced to its base name, for example "song_bass.json"
            // becomes "song_bass", which is later compared against SNG base names.
            foreach (var (fileName, attrs) in fileAttributes)
            {
                string baseName = Path.GetFileNameWithoutExtension(fileName);
                // If two manifests share a base name, the later one replaces the earlier mapping.
                sngPidMap[baseName] = attrs.PersistentID;
            }

            // Uses the default case-sensitive comparer, so SNG base names must match the manifest
            // base names exactly.
            var result = new Dictionary<string, TuningIssue>();
            foreach (var kvp in sngPidMap)
            {
                // Only base names whose persistent ID has a tuning issue are kept, so files
                // without an issue are left out of the SNG pass.
                if (tuningIssues.TryGetValue(kvp.Value, out var issue))
                    result[kvp.Key] = issue;
            }
            // An empty result makes the caller skip the SNG edit pass entirely.
            return result;
        }

        /// <summary>
        /// Rebuilds the record with only standardTuning replaced. The arguments are positional, so
        /// their order must follow the constructor exactly or values would land in the wrong
        /// fields.
        /// </summary>
        private static ArrangementProperties CopyArrangementPropertiesWithStandardTuning(
            ArrangementProperties original,
            byte standardTuning)
        {
            return new ArrangementProperties(
                original.represent,
                original.bonusArr,
                standardTuning,
                original.nonStandardChords,
                original.barreChords,
                original.powerChords,
                original.dropDPower,
                original.openChords,
                original.fingerPicking,
                original.pickDirection,
                original.doubleStops,
                original.palmMutes,
                original.harmonics,
                original.pinchHarmonics,
                original.hopo,
                original.tremolo,
                original.slides,
                original.unpitchedSlides,
                original.bends,
                original.tapping,
                original.vibrato,
                original.fretHandMutes,
                original.slapPop,
                original.twoFingerPicking,
                original.fifthsAndOctaves,
                original.syncopation,
                original.bassPick,
                original.sustain,
                original.pathLead,
                original.pathRhythm,
                original.pathBass,
                original.routeMask);
        }

        /// <summary>
        /// Rebuilds the record with represent forced to 0 and bonusArr forced to 1. Every other
        /// property, including standardTuning, is copied by position.
        /// </summary>
        private static ArrangementProperties CopyArrangementPropertiesWithBonusFlag(
            ArrangementProperties original)
        {
            // Positional construction: adding or reordering constructor parameters needs the same
            // change here and in the standard-tuning copy.
            return new ArrangementProperties(
                0, // represent = (0uy)
                1, // bonusArr = (1uy)
                original.standardTuning,
                original.nonStandardChords,
                original.barreChords,
                original.powerChords,
                original.dropDPower,
                original.openChords,
                original.fingerPicking,
                original.pickDirection,
                original.doubleStops,
                original.palmMutes,
                original.harmonics,
                original.pinchHarmonics,
                original.hopo,
                original.tremolo,
                original.slides,
                original.unpitchedSlides,
                original.bends,
                original.tapping,
                original.vibrato,
                original.fretHandMutes,
                original.slapPop,
                original.twoFingerPicking,
                original.fifthsAndOctaves,
                original.syncopation,
                original.bassPick,
                original.sustain,
                original.pathLead,
                original.pathRhythm,
                original.pathBass,
                original.routeMask);
        }
    }
}
