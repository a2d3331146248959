/*
 * Repairs CDLC package files in place. RepairSongs walks the selected songs and skips those that
 * are missing, official, already remastered or disabled. It hands each remaining song to the
 * build-based engine or to RemasterSong. RemasterSong secures a backup, reads the arrangement
 * attributes and SNG entries, and plans per-arrangement changes: removals for the five-playable
 * limit, DD, arrangement fixer output, scroll speed, new IDs and volume. It then rewrites every
 * entry in one PSARC Edit and commits the session. Static helpers compute density tables, song
 * difficulty, DNA times and sanitized attributes, and each song's outcome is reported as a list of
 * named steps.
 */
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Exceptions;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.ErrorReporting;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.PsarcTools;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.IO;
using Rocksmith2014.Audio;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Conversion;
using Rocksmith2014.DD;
using Rocksmith2014.DLCProject;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using Rocksmith2014.SNG;
using Rocksmith2014.XML;
using Rocksmith2014.XML.Processing;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Attributes = Rocksmith2014.Common.Manifest.Attributes;
using ManifestPhrase = Rocksmith2014.Common.Manifest.Phrase;
using ManifestPhraseIteration = Rocksmith2014.Common.Manifest.PhraseIteration;

namespace OBVERA.LocalTools;

/// <summary>
/// Holds the services a repair needs. Every RemasterSong call keeps its working state in locals, so
/// apart from IsGameRunning the fields are only assigned in the constructor, and one instance can
/// handle songs one after another.
/// </summary>
public class RepairTools
{
    /// <summary>
    /// Checked once at the start of RepairSongs, which throws RocksmithRunningException before
    /// touching any file. The constructor defaults it to ProcessHelper.IsRocksmithRunning, and the
    /// internal setter lets code in the same assembly replace the check.
    /// </summary>
    internal Func<bool> IsGameRunning { get; set; }
    private ILoggingService logger;
    private SharedData sharedData;
    private FileTools fileTools;
    private PsarcTools.PsarcExplorer psarcExplorer;
    private FileArchivingService fileArchivingService;
    private MusicExtractor musicExtractor;
    private IMessenger messenger;
    private readonly BuildBasedRepair buildBasedRepair;

    public RepairTools(ILoggingService logger, SharedData sharedData, FileTools fileTools,
                       PsarcExplorer psarcExplorer, FileArchivingService fileArchivingService,
                       MusicExtractor musicExtractor, IMessenger messenger,
                       BuildBasedRepair buildBasedRepair)
    {
        this.logger = logger;
        this.sharedData = sharedData;
        this.fileTools = fileTools;
        this.psarcExplorer = psarcExplorer;
        this.fileArchivingService = fileArchivingService;
        this.musicExtractor = musicExtractor;
        this.messenger = messenger;
        this.buildBasedRepair = buildBasedRepair;
        IsGameRunning = ProcessHelper.IsRocksmithRunning;
    }

    /// <summary>
    /// Counts arrangements that are not named Vocals and whose Type lies in the Lead..Bass range of
    /// ArrangementName. RemasterSong compares this count with five to decide whether to reject the
    /// song or remove arrangements. Changing the range, or the order of that enum, changes which
    /// songs are treated as over the limit.
    /// </summary>
    internal static int CountPlayable(IEnumerable<OBVERA.Core.Entities.Arrangement> arrangements)
        => arrangements.Count(arr => arr.ArrangementName != "Vocals"
            && arr.Type is >= ArrangementName.Lead and <= ArrangementName.Bass);

    /// <summary>
    /// Builds the 20-slot scroll density table. Slots fall geometrically from 5.0 toward the target
    /// over the first levels-1 slots, and every later slot holds the target. Example: levels 3 and
    /// speed 2.0 give n 2 and ratio sqrt(0.4) ≈ 0.632. The table is then 5.0, 3.2, then 2.0 in the
    /// remaining 18 slots.
    /// </summary>
    internal static float[] CreateDynamicVisualDensity(int levels, decimal targetSpeed)
    {
        const double DEFAULT_MIN = 0.5;
        const double DEFAULT_MAX = 5.0;

        // The decimal is narrowed through float, widened to double, then clamped to 0.5..5.0, so a
        // requested 7 becomes 5.0 and 0.2 becomes 0.5.
        double target = Math.Clamp((double)(float)targetSpeed,
            DEFAULT_MIN, DEFAULT_MAX);
        // Levels above 20 are capped because the table has 20 slots, and n counts the slots that
        // get a computed value. With one level n is 0, and with zero or negative levels n is below
        // 0. In both cases ratio falls back to 1.0 and every slot takes the target.
        int n = Math.Min(levels, 20) - 1;
        // ratio is the n-th root of target/5.0, so 5.0 * ratio^n lands on the target exactly at
        // slot n, where the loop switches to the plain target value.
        double ratio = n > 0 ? Math.Pow(target / DEFAULT_MAX, 1.0 / n) : 1.0;

        var vd = new float[20];
        for (int i = 0; i < 20; i++)
        {
            if (i >= n)
            {
                vd[i] = (float)target;
                continue;
            }
            // Values are rounded to one decimal, the same precision ReadScrollSpeed rounds to when
            // it reads a level's speed back from a stored table.
            vd[i] = (float)Math.Round(DEFAULT_MAX * Math.Pow(ratio, i), 1);
        }
        return vd;
    }

    /// <summary>The scroll speed stored for the level the song plays at:
    /// DynamicVisualDensity[min(MaxPhraseDifficulty, length - 1)].</summary>
    internal static decimal? ReadScrollSpeed(Attributes attrs)
    {
        var vd = attrs.DynamicVisualDensity;
        // Returns null when the entry has no table or an empty one. ApplyDensityPlan then leaves
        // the density unset instead of inventing a speed.
        if (vd is not { Length: > 0 }) return null;
        // A missing MaxPhraseDifficulty reads as level 0, and levels past the table are clamped to
        // the last slot. For example, MaxPhraseDifficulty 25 on a 20-slot table reads slot 19.
        int level = Math.Clamp(attrs.MaxPhraseDifficulty ?? 0, 0, vd.Length - 1);
        // The value is rounded to one decimal on the float side before it becomes a decimal. This
        // is the speed ApplyDensityPlan feeds back into CreateDynamicVisualDensity when only the
        // level count changes.
        return (decimal)Math.Round(vd[level], 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Decides whether an arrangement needs generated phrases before DD. It does when fewer than
    /// one counted iteration exists per 16 measures. Example: 64 measures with 3 counted iterations
    /// gives 48 &lt; 64, so phrases are generated. With 4 iterations, 64 &lt; 64 is false and the
    /// existing phrases are kept.
    /// </summary>
    internal static bool NeedsPhraseGeneration(InstrumentalArrangement arr)
    {
        // Only beats with a non-negative Measure start a measure. An arrangement without any
        // returns false, so phrase generation is never attempted on it.
        int measures = arr.Ebeats.Count(b => b.Measure >= 0);
        if (measures == 0) return false;
        int full = 0;
        foreach (var iter in arr.PhraseIterations)
        {
            // An iteration whose PhraseId falls outside the phrase list gets an empty name. No
            // skip check matches an empty name, so such an iteration still counts toward coverage.
            string name = iter.PhraseId is >= 0 && iter.PhraseId < arr.Phrases.Count
                ? arr.Phrases[iter.PhraseId].Name
                : string.Empty;
            // COUNT, END and noguitar iterations, compared case-insensitively, do not count toward
            // the coverage that decides generation.
            if (name.Equals("COUNT", StringComparison.OrdinalIgnoreCase)
                || name.Equals("END", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("noguitar", StringComparison.OrdinalIgnoreCase))
                continue;
            full++;
        }
        return full * 16 < measures;
    }

    /// <summary>
    /// Repairs one package in place and returns its step log. The order is: secure a backup (or
    /// restore one), parse the PSARC, open an edit session, read attributes, decide removals and ID
    /// remaps, and plan each SNG. It then prepares fixed XML streams, measures volume, rewrites all
    /// entries in one Edit and commits. Over-limit songs move the file aside, cancellation returns
    /// Skipped, and other exceptions return Failed with the session uncommitted.
    /// </summary>
    public async Task<SongRepairResult> RemasterSong(string srcFilePath, Song songData, RepairOptions options, CancellationToken ct = default)
    {
        var result = new SongRepairResult { Song = songData, FilePath = srcFilePath };
        // The platform is derived from the package file name and is used for every SNG read and
        // write below. It is taken before srcFilePath may be replaced by the path RestoreOriginal
        // returns.
        var platform = PlatformModule.fromPackageFileName(srcFilePath);

        if (options.UsingOrgFiles)
        {
            // With UsingOrgFiles the working path becomes the one RestoreOriginal returns. An
            // empty or null result ends the repair before the package is ever opened.
            srcFilePath = fileArchivingService.RestoreOriginal(srcFilePath);
            if (string.IsNullOrEmpty(srcFilePath))
            {
                result.Failed = true;
                result.Error = "Could not restore .org file";
                result.AddStep("Restore Original", RepairStepStatus.Failed, "File not found");
                return result;
            }
            result.AddStep("Restore Original", RepairStepStatus.Applied, "Restored from .org backup");
        }
        else if (!fileArchivingService.CreateBackupOfType(srcFilePath, Constants.RemasteredOrgFolder, ".org"))
        {
            // Without a backup in RemasteredOrgFolder no later step runs, so a failed backup
            // returns early with the package untouched and no session opened.
            result.Failed = true;
            result.Error = "Could not create backup";
            result.AddStep("Create Backup", RepairStepStatus.Failed, "Backup creation failed");
            return result;
        }

        try
        {
            logger.Log(" - Extracting CDLC artifacts");

            // ParseFileFlat supplies the arrangement list for the playable count. Its null check
            // follows Begin, so even an unparsable file leaves through the await using disposal of
            // the session.
            var parsed = await psarcExplorer.ParseFileFlat(srcFilePath);

            // These edit options are only consumed by the single psarc.Edit call that runs after
            // every plan below has been built.
            var editOptions = new EditOptions(EditMode.InMemory, true);
            // The session owns the open package for the whole repair. Changes are committed only
            // after Edit succeeds, and await using disposes the session on every exit, including
            // the exceptions caught at the bottom of this method.
            await using var session = PsarcEditSession.Begin(srcFilePath);

            var psarc = session.Psarc;

            if (parsed == null)
            {
                result.Failed = true;
                result.Error = "Could not parse PSARC";
                result.AddStep("Parse PSARC", RepairStepStatus.Failed, "PSARC parsing returned null");
                return result;
            }

            int playableArrCount = CountPlayable(parsed.Arrangements);
            // More than five playable arrangements without RepairMaxFive cannot be repaired here.
            // The exception is caught below, where the package is copied to RemasteredMaxFolder
            // and verified.
            if (playableArrCount > 5 && !options.RepairMaxFive)
            {
                throw new MaximumPlayableArragementLimitExceededException(playableArrCount);
            }

            // DD is generated when it is requested and the song has no DD yet (Dd == 0). It is
            // also generated when both AddDynamicDifficulty and OverwriteDynamicDifficulty are
            // set, whatever DD the song already has.
            bool ddActive = (options.AddDynamicDifficulty && songData.Dd == 0)
                || (options is { AddDynamicDifficulty: true, OverwriteDynamicDifficulty: true });
            // Removal only runs for songs that are actually past the limit. With RepairMaxFive on
            // and five or fewer playable arrangements nothing is removed, and a Skipped step
            // explains why.
            bool maxFiveActive = options.RepairMaxFive
                && playableArrCount > 5;

            List<Tuple<string, Attributes>>? fileAttributes = null;
            // Attributes are only read when a later step needs them. Each later use of
            // fileAttributes with ! sits behind one of these same conditions: removal implies
            // maxFiveActive, and the SNG loop requires scroll speed, DD or FixArrangements.
            if (maxFiveActive || ddActive || options.FixArrangements
                || options.AdjustScrollSpeed || !options.PreserveStats)
            {
                fileAttributes = await psarcExplorer.GetFileAttributesListAsync(psarc);
            }

            // This is the first cancellation point. Cancelling here has changed nothing but the
            // backup or restore above, and the handler below returns a Skipped result.
            ct.ThrowIfCancellationRequested();

            // This step is reported up front. The sanitizing it names happens later, inside
            // ApplyManifestMetadata, through SanitizeAttributes on every non-vocal manifest entry.
            result.AddStep(
                "Clean Metadata",
                RepairStepStatus.Applied,
                "Sanitized names, tempo, year, sort fields"
            );

            // Collects the PersistentIDs to drop. Non-vocal arrangements are walked in order, and
            // a wanted one is removed only while removals are still owed. Every arrangement not
            // removed advances keptPointer, and once five are kept, all remaining non-vocal
            // arrangements are removed whatever the options say.
            var arrangementsToRemove = new HashSet<string>();
            if (maxFiveActive)
            {
                // The number of removals needed to reach five. For example, seven playable
                // arrangements give 2.
                int toRemove = playableArrCount - 5;
                int keptPointer = 0;
                bool wallReached = false;
                foreach (var (_, attributes) in fileAttributes!)
                {
                    if (attributes.ArrangementName == "Vocals") continue;

                    if (wallReached)
                    {
                        arrangementsToRemove.Add(attributes.PersistentID);
                        continue;
                    }

                    bool wantsRemoval = false;

                    // The options mark candidates independently, and any single match makes the
                    // arrangement a candidate for removal.
                    if (attributes.MaxPhraseDifficulty == 0
                        && options.RemoveNoDynamicDifficultyArrangements)
                    {
                        wantsRemoval = true;
                    }
                    if (attributes.ArrangementName == "Bass"
                        && options.RemoveBass)
                    {
                        wantsRemoval = true;
                    }
                    if (options.RemoveGuitar && IsGuitarArrangement(attributes.ArrangementName))
                    {
                        wantsRemoval = true;
                    }
                    // A bonus arrangement has bonusArr 1 while represent is not 1.
                    // ArrangementProperties is dereferenced with !, so every non-vocal entry
                    // reaching this point must carry it.
                    if (attributes.ArrangementProperties!.Value.represent != 1
                        && attributes.ArrangementProperties!.Value.bonusArr == 1
                        && options.RemoveBonus)
                    {
                        wantsRemoval = true;
                    }

                    // With the quota met, or nothing wanted, the arrangement is kept. Example:
                    // seven playable arrangements with RemoveBass and the bass listed first. The
                    // bass is removed (quota 2→1), the next five are kept, the fifth reaches the
                    // wall, and the seventh is removed by the wall rule.
                    if (!wantsRemoval || toRemove == 0)
                    {
                        if (++keptPointer >= 5)
                        {
                            wallReached = true;
                        }
                        continue;
                    }

                    arrangementsToRemove.Add(attributes.PersistentID);
                    toRemove--;
                }
            }

            bool removalActive = arrangementsToRemove.Count > 0;

            // Maps removed PersistentIDs to the base names of their attribute files, compared
            // case-insensitively. Removed arrangements' SNG, JSON and aggregate-graph items are
            // recognised later by these names.
            var baseNamesToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (removalActive)
            {
                foreach (var (fileName, attributes) in fileAttributes!)
                {
                    if (arrangementsToRemove.Contains(attributes.PersistentID))
                        baseNamesToRemove.Add(Path.GetFileNameWithoutExtension(fileName));
                }
            }

            // The same IDs without dashes, compared case-insensitively with xblock entity Ids in
            // ModifyFiles.
            var removedIds = new HashSet<string>(
                arrangementsToRemove.Select(id => id.Replace("-", "")),
                StringComparer.OrdinalIgnoreCase);

            // Maps each old dashless PersistentID to a fresh upper-case 32-hex-digit UUID and a
            // random master ID. It is filled only when stats are not preserved. The arrangement
            // manifests, the header and the xblock all use this one mapping, so they agree on the
            // new IDs.
            var idRemap = new Dictionary<string, (string Uuid, int MasterId)>(StringComparer.OrdinalIgnoreCase);
            if (!options.PreserveStats && fileAttributes != null)
            {
                var rng = new Random();
                foreach (var (_, attributes) in fileAttributes)
                {
                    string oldId = attributes.PersistentID?.Replace("-", "");
                    // Missing IDs are skipped, and so are IDs already mapped, so an arrangement
                    // listed twice keeps its first mapping.
                    if (string.IsNullOrEmpty(oldId) || idRemap.ContainsKey(oldId))
                        continue;

                    string newUuid = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    // Random.Next returns a non-negative int. It is used for the RDV master ID and
                    // for any PS3 or XBox360 master ID already present on that arrangement.
                    int newMasterId = rng.Next();
                    idRemap[oldId] = (newUuid, newMasterId);
                }
            }

            if (removalActive)
            {
                logger.Log($" - Removed {arrangementsToRemove.Count} arrangement(s) (Max Five fix)");
                result.AddStep(
                    "Remove Arrangements",
                    RepairStepStatus.Applied,
                    $"Removed {arrangementsToRemove.Count} arrangement(s)");
            }
            else if (options.RepairMaxFive)
            {
                result.AddStep(
                    "Remove Arrangements",
                    RepairStepStatus.Skipped,
                    playableArrCount <= 5
                        ? "Within playable arrangement limit"
                        : "No arrangements matched removal criteria");
            }

            // DD was requested but ddActive is false, which only happens when the song already has
            // DD and OverwriteDynamicDifficulty is off.
            if (options.AddDynamicDifficulty && !ddActive)
            {
                result.AddStep("Add DD", RepairStepStatus.Skipped, "Song already has DD");
            }

            // Plans are keyed by SNG base name for arrangement manifests and SNG entries, and by
            // PersistentID for header entries, which have no per-arrangement file name.
            var sngPlans = new Dictionary<string, SngPlan>();
            var plansByPersistentId = new Dictionary<string, SngPlan>();
            // These two flags decide whether a "No issues found" step is reported once the XML
            // pass has run.
            bool anySngFixApplied = false;
            bool anyFixFailed = false;

            if (options.AdjustScrollSpeed || ddActive || options.FixArrangements)
            {
                // One generator config serves every arrangement: the phrase search threshold from
                // the options, converted to an F# option, and the Simple level-count mode.
                Rocksmith2014.DD.Types.GeneratorConfig ddConfig = new(
                            (FSharpOption<int>)options.PhraseSearchThreshold,
                            Rocksmith2014.DD.Types.LevelCountGeneration.Simple
                        );

                foreach (var sngFile in EnumerationUtil.FilterFilesWithExtension(psarc.Manifest, "sng"))
                {
                    ct.ThrowIfCancellationRequested();
                    string baseName = Path.GetFileNameWithoutExtension(sngFile);
                    // SNGs of removed arrangements are neither decoded nor planned, and
                    // ModifyFiles drops their entries.
                    if (baseNamesToRemove.Contains(baseName))
                        continue;
                    // Vocal SNGs are only read when scroll speed is adjusted. They still get a
                    // plan from their unchanged data, but never DD or fixer output.
                    bool isVocals = sngFile.Contains("vocals");
                    if (isVocals && !options.AdjustScrollSpeed)
                        continue;

                    SNG sng;
                    MemoryStream? sngStream;
                    try
                    {
                        sngStream = await psarc.GetEntryStream(sngFile);

                        try
                        {
                            sng = await FSharpAsync.StartAsTask(
                                SNGModule.fromStream(sngStream, platform),
                                default,
                                default);
                        }
                        finally
                        {
                            // The entry stream is disposed once decoding ends, whether or not
                            // decoding succeeded.
                            if (sngStream != null)
                                await sngStream.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // With scroll speed requested, an unreadable SNG aborts the whole repair
                        // through the generic handler. Otherwise the failure is recorded against
                        // DD and fixes, and this SNG gets no plan, so its manifest and SNG entry
                        // pass through unchanged.
                        if (options.AdjustScrollSpeed)
                        {
                            throw;
                        }
                        if (ddActive)
                        {
                            result.AddStep("Add DD", RepairStepStatus.Failed, $"{baseName}: {ex.Message}");
                        }
                        if (options.FixArrangements)
                        {
                            anyFixFailed = true;
                            result.AddStep("Fix Arrangements", RepairStepStatus.Failed, $"{baseName}: {ex.Message}");
                        }
                        continue;
                    }

                    // finalSng starts as the decoded SNG and is swapped for the rewritten one only
                    // after the new bytes are saved. The plan's counts therefore describe the data
                    // that ends up in the package.
                    var finalSng = sng;
                    MemoryStream? newData = null;
                    (double Easy, double Medium, double Hard) songDiffs = (0, 0, 0);
                    // Steps for this SNG are buffered so that a later failure in the enclosing try
                    // can discard partial successes before they reach the result.
                    var pending = new List<RepairStepResult>();

                    if (!isVocals && (ddActive || options.FixArrangements))
                    {
                        try
                        {
                            var arrAttributes = psarcExplorer.GetAttributesForGivenSng(fileAttributes!, sngFile);
                            // DD and fixer work happen on the XML model, converted from the SNG
                            // together with its manifest attributes. The model is converted back
                            // only when something changed.
                            var arr = ConvertInstrumental.sngToXml(arrAttributes, sng);
                            bool rewriteXml = false;

                            if (options.FixArrangements)
                            {
                                try
                                {
                                    var (fixedArrangement, fixResults) =
                                    ArrangementFixer.FixInstrumental(arr);

                                    // The fixer's arrangement is only taken when it reported
                                    // fixes. Otherwise arr stays the untouched conversion and
                                    // nothing forces a rewrite.
                                    if (fixResults.Count > 0)
                                    {
                                        arr = fixedArrangement;
                                        rewriteXml = true;
                                        logger.Log($" - Fixed {fixResults.Sum(f => f.Count)} arrangement issue(s) in {baseName}");
                                        foreach (var fix in fixResults)
                                        {
                                            pending.Add(new RepairStepResult(
                                                $"Fix: {fix.FixName}",
                                                RepairStepStatus.Applied,
                                                $"{baseName}: {fix.Details}"));
                                        }
                                    }
                                }
                                catch (Exception fixEx)
                                {
                                    // A fixer exception is reported, but DD generation below still
                                    // runs on the unfixed arrangement.
                                    anyFixFailed = true;
                                    logger.Log(LogLevel.Warning, $" - Arrangement fix failed for {baseName}: {fixEx.Message}");
                                    pending.Add(new RepairStepResult(
                                        "Fix Arrangements", RepairStepStatus.Failed,
                                        $"{baseName}: {fixEx.Message}"));
                                }
                            }

                            if (ddActive)
                            {
                                try
                                {
                                    // Phrase generation runs first, so the DD generator works from
                                    // the generated iterations.
                                    if (NeedsPhraseGeneration(arr))
                                    {
                                        PhraseGenerator.generate(arr);
                                        logger.Log($" - Generated phrases for {baseName} " +
                                               $"({arr.PhraseIterations.Count} iterations)");
                                        pending.Add(new RepairStepResult(
                                            "Generate Phrases", RepairStepStatus.Applied,
                                            $"{baseName}: {arr.PhraseIterations.Count} phrase iterations"));
                                    }
                                    Generator.generateForArrangement(ddConfig, arr);
                                    // A DD run that returns without throwing always marks the XML
                                    // for rewrite, even when fixes changed nothing.
                                    rewriteXml = true;
                                    logger.Log($" - Added DD to {baseName}");
                                    pending.Add(new RepairStepResult("Add DD", RepairStepStatus.Applied, baseName));
                                }
                                catch (Exception ddEx)
                                {
                                    logger.Log(LogLevel.Warning, $" - DD failed for {baseName}: {ddEx.Message}");
                                    pending.Add(new RepairStepResult("Add DD", RepairStepStatus.Failed, $"{baseName}: {ddEx.Message}"));
                                }
                            }

                            if (rewriteXml)
                            {
                                // The edited arrangement is converted back and packed for the
                                // platform into a pooled stream. That stream becomes the SNG
                                // entry's data in ModifyFiles, rewound to position 0.
                                var modifiedSng = ConvertInstrumental.xmlToSng(arr);
                                var stream = MemoryStreamPool.Default.GetStream();
                                try
                                {
                                    await FSharpAsync.StartAsTask(
                                        SNGModule.savePacked(stream, platform, modifiedSng),
                                        default,
                                        default);
                                }
                                catch
                                {
                                    // On a failed save the pooled stream is disposed before
                                    // rethrowing, because it never reaches newData.
                                    stream.Dispose();
                                    throw;
                                }
                                stream.Position = 0;
                                newData = stream;
                                finalSng = modifiedSng;

                                // Song difficulty is only computed when DD ran, from the
                                // arrangement's technique flags and the rewritten SNG's note
                                // counts. Otherwise songDiffs stays zero, and ApplyDensityPlan
                                // keeps the stored difficulty.
                                if (ddActive)
                                    songDiffs = ComputeSongDifficulties(arr.MetaData.ArrangementProperties, modifiedSng);
                            }
                        }
                        catch (Exception arrEx)
                        {
                            // A failure in conversion or rewrite drops every buffered step,
                            // including successes, and falls back to the original SNG. This
                            // arrangement is then planned from its unchanged data, with only
                            // failure steps reported.
                            pending.Clear();
                            newData = null;
                            finalSng = sng;
                            if (ddActive)
                            {
                                pending.Add(new RepairStepResult("Add DD", RepairStepStatus.Failed, $"{baseName}: {arrEx.Message}"));
                            }
                            if (options.FixArrangements)
                            {
                                anyFixFailed = true;
                                pending.Add(new RepairStepResult("Fix Arrangements", RepairStepStatus.Failed, $"{baseName}: {arrEx.Message}"));
                            }
                            logger.Log(LogLevel.Warning, $" - Arrangement processing failed for {baseName}: {arrEx.Message}");
                        }
                    }

                    foreach (var step in pending)
                    {
                        result.Steps.Add(step);
                        // Only per-fix steps named "Fix: ..." count as an applied SNG fix for the
                        // "No issues found" decision.
                        if (step.Status == RepairStepStatus.Applied
                            && step.StepName.StartsWith("Fix: "))
                        {
                            anySngFixApplied = true;
                        }
                    }

                    // The plan captures what the manifests need from the final SNG: level count,
                    // and phrases and iterations converted to the manifest types. It also holds
                    // the note counts, DNA times for chords (3), riffs (2) and solo (1), and song
                    // difficulties.
                    var plan = new SngPlan(
                        NewData: newData,
                        LevelCount: finalSng.Levels.Length,
                        ManifestPhrases: finalSng.Phrases
                            .Select(p => new ManifestPhrase((sbyte)p.MaxDifficulty, p.Name, p.IterationCount))
                            .ToArray(),
                        ManifestPhraseIterations: finalSng.PhraseIterations
                            .Select(pi => new ManifestPhraseIteration(
                                pi.PhraseId,
                                finalSng.Phrases[pi.PhraseId].MaxDifficulty,
                                finalSng.Phrases[pi.PhraseId].Name,
                                pi.StartTime, pi.EndTime))
                            .ToArray(),
                        NotesEasy: finalSng.NoteCounts.Easy,
                        NotesMedium: finalSng.NoteCounts.Medium,
                        NotesHard: finalSng.NoteCounts.Hard,
                        DnaChords: DnaTime(finalSng, 3),
                        DnaRiffs: DnaTime(finalSng, 2),
                        DnaSolo: DnaTime(finalSng, 1),
                        SongDiffEasy: songDiffs.Easy,
                        SongDiffMedium: songDiffs.Medium,
                        SongDiffHard: songDiffs.Hard);
                    // A later SNG with the same base name replaces an earlier plan under that key.
                    sngPlans[baseName] = plan;

                    // The same attributes lookup provides the PersistentID that matches header
                    // entries to this plan. SNGs without an ID are reachable only by file name.
                    var sngAttrs = psarcExplorer.GetAttributesForGivenSng(fileAttributes!, sngFile);
                    if (!string.IsNullOrEmpty(sngAttrs?.PersistentID))
                    {
                        plansByPersistentId[sngAttrs.PersistentID] = plan;
                    }
                }
            }

            // The speed itself is written per manifest in ApplyDensityPlan. This step only reports
            // it.
            if (options.AdjustScrollSpeed)
            {
                logger.Log($" - Adjusted scroll speed: {options.ScrollSpeed}");
                result.AddStep(
                    "Adjust Scroll Speed",
                    RepairStepStatus.Applied,
                    $"Set to {options.ScrollSpeed}");
            }

            // Fixed XML streams keyed by full entry name. ModifyFiles substitutes them for the
            // original entries.
            var xmlFixPlans = new Dictionary<string, MemoryStream>();
            if (options.FixArrangements)
            {
                foreach (var name in psarc.Manifest)
                {
                    // Only arrangement XMLs under songs/arr/ are fixed. Showlights, vocals and
                    // XMLs of removed arrangements are skipped.
                    if (!name.StartsWith("songs/arr/") || !name.EndsWith(".xml"))
                        continue;
                    if (name.Contains("showlights") || name.Contains("vocals"))
                        continue;
                    if (baseNamesToRemove.Contains(Path.GetFileNameWithoutExtension(name)))
                        continue;

                    try
                    {
                        await using var xmlStream = await psarc.GetEntryStream(name);
                        var xml = XDocument.Load(xmlStream);
                        // ApplyAllFixes edits the loaded document. When it reports nothing
                        // applied, the entry is left as stored and no stream is taken from the
                        // pool.
                        int applied = ArrangementFixer.ApplyAllFixes(xml).Count;
                        if (applied == 0)
                            continue;
                        var stream = MemoryStreamPool.Default.GetStream();
                        xml.Save(stream);
                        stream.Position = 0;
                        xmlFixPlans[name] = stream;
                    }
                    catch (Exception ex)
                    {
                        anyFixFailed = true;
                        result.AddStep(
                            "Fix Arrangements",
                            RepairStepStatus.Failed,
                            $"{Path.GetFileName(name)}: {ex.Message}");
                    }
                }

                if (xmlFixPlans.Count > 0)
                {
                    logger.Log($" - Synced {xmlFixPlans.Count} arrangement XML file(s)");
                    result.AddStep(
                        "Sync Arrangement XML",
                        RepairStepStatus.Applied,
                        $"{xmlFixPlans.Count} arrangement XML file(s)");
                }
                else if (!anySngFixApplied && !anyFixFailed)
                {
                    // "No issues found" is only reported when neither the SNG nor the XML pass
                    // applied anything and nothing failed.
                    result.AddStep(
                        "Fix Arrangements",
                        RepairStepStatus.Skipped,
                        "No issues found");
                }
            }

            float? volumeToApply = null;
            // Official DLC is left alone for volume and reported as skipped, without extracting
            // any audio.
            if (options.FixVolume && songData.IsOfficialDlc)
            {
                logger.Log(" - Volume fix skipped: official DLC reads volume from .bnk");
                result.AddStep("Fix Volume", RepairStepStatus.Skipped, "Official DLC (volume from .bnk)");
            }
            else if (options.FixVolume)
            {
                try
                {
                    // Volume is the loudness of the extracted audio file. It is applied to both
                    // SongVolume and PreviewVolume of every manifest entry in
                    // ApplyManifestMetadata, vocals included.
                    var audioPath = await musicExtractor.ExtractMusic(songData);
                    if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath))
                    {
                        double loudness = Volume.calculate(audioPath);
                        volumeToApply = (float)loudness;
                        logger.Log($" - Fixed volume: {loudness:F1} dB");
                        result.AddStep("Fix Volume", RepairStepStatus.Applied, $"{loudness:F1} dB");
                    }
                    else
                    {
                        logger.Log(LogLevel.Warning, " - Volume fix skipped: audio extraction failed");
                        // A missing audio file counts as a skip and an exception as a failure.
                        // Neither stops the repair, and volumeToApply stays null.
                        result.AddStep("Fix Volume", RepairStepStatus.Skipped, "Audio extraction failed");
                    }
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Warning, $" - Volume fix failed: {ex.Message}");
                    result.AddStep("Fix Volume", RepairStepStatus.Failed, ex.Message);
                }
            }

            // These comments are written as keys of toolkit.version by
            // ApplyCommentsAndPackageVersion. The DD and Max5 markers are added only when those
            // steps actually reported Applied.
            var packageComments = new List<string> { "(Remastered by OBVERA)" };

            if (!options.PreserveStats)
            {
                packageComments.Add("(Arrangement ID by OBVERA)");
            }

            bool ddApplied = result.Steps.Any(s => s.StepName == "Add DD"
                && s.Status == RepairStepStatus.Applied);
            if (options.AddDynamicDifficulty && ddApplied)
            {
                packageComments.Add("(DD by OBVERA)");
            }

            bool max5Applied = result.Steps.Any(s => s.StepName == "Remove Arrangements"
                && s.Status == RepairStepStatus.Applied);
            if (options.RepairMaxFive && max5Applied)
            {
                packageComments.Add("(Max5 by OBVERA)");
            }

            // An absent toolkit.version reads as empty text, so Package Version parses as missing
            // and is set to 1.
            var toolkitMetadataParser = new ToolkitMetadataParser(
                await PsarcFileTools.TryGetFileContentsAsync(pathInPsarc: "toolkit.version", psarc) ?? "");
            var rawVersion = toolkitMetadataParser.Parse("Package Version", defaultValue: null);
            string? packageVersion;
            if (string.IsNullOrEmpty(rawVersion))
            {
                packageVersion = "1";
                result.AddStep(
                    "Fix PackageVersion",
                    RepairStepStatus.Applied,
                    "Was missing, set to 1");
            }
            else
            {
                // A present version is passed through GetValidVersion before being written back
                // with the comments.
                packageVersion = rawVersion!.GetValidVersion();
            }

            // The AppId entry's contents are replaced by ApplyDefaultAppId when ModifyFiles
            // reaches the appid.appid entry.
            if (options.FixAppId)
            {
                logger.Log(" - Applied default AppId");
                result.AddStep("Fix AppID", RepairStepStatus.Applied, "Set to 248750 (Cherub Rock)");
            }

            // Song Stats
            logger.Log($" - {(options.PreserveStats ? "Preserved" : "Reset")} song stats");
            result.AddStep(
                options.PreserveStats ? "Preserve Stats" : "Reset Stats",
                RepairStepStatus.Applied,
                options.PreserveStats
                    ? "Arrangement IDs kept"
                    : "Arrangement IDs regenerated");

            // This is the last cancellation point. After it the edit runs to completion or fails
            // into the generic handler.
            ct.ThrowIfCancellationRequested();
            logger.Log(" - Repackaging remastered CDLC");
            // Both writers are built here and invoked for each matching entry inside ModifyFiles.
            var applyToolkitVersion = ApplyCommentsAndPackageVersion(packageComments, packageVersion);
            var applyAppId = ApplyDefaultAppId();

            // Copies a plan into one manifest entry. Density is rebuilt only for arrangement
            // manifests. Level count, phrases and iterations are replaced only where the entry
            // already has them. Note counts, mastery, scoring, difficulty and DNA change only when
            // DD ran and the plan has hard notes.
            void ApplyDensityPlan(Attributes attrs, SngPlan plan, bool includeDensity)
            {
                if (includeDensity)
                {
                    // Without AdjustScrollSpeed, the stored speed is read and reapplied with the
                    // new level count, so a song keeps its speed while its table is reshaped. An
                    // entry with no table keeps none.
                    decimal? speed = options.AdjustScrollSpeed ? options.ScrollSpeed : ReadScrollSpeed(attrs);
                    if (speed.HasValue)
                    {
                        attrs.DynamicVisualDensity = CreateDynamicVisualDensity(plan.LevelCount, speed.Value);
                    }
                }

                // MaxPhraseDifficulty is the top level index, so 12 levels give 11.
                if (attrs.MaxPhraseDifficulty.HasValue)
                    attrs.MaxPhraseDifficulty = plan.LevelCount - 1;

                if (attrs.Phrases != null)
                    attrs.Phrases = plan.ManifestPhrases;

                if (attrs.PhraseIterations != null)
                    attrs.PhraseIterations = plan.ManifestPhraseIterations;

                if (ddActive && plan.NotesHard > 0)
                {
                    // hardNotes is at least 1 here because NotesHard > 0. Mastery divides the easy
                    // and medium counts by it, so 300 easy notes of 600 hard give 0.5. Score_PNV
                    // spreads 100000 points over the hard notes.
                    int hardNotes = Math.Max(1, plan.NotesHard);
                    attrs.NotesEasy = plan.NotesEasy;
                    attrs.NotesMedium = plan.NotesMedium;
                    attrs.NotesHard = plan.NotesHard;
                    attrs.EasyMastery = Math.Round((double)plan.NotesEasy / hardNotes, 9);
                    attrs.MediumMastery = Math.Round((double)plan.NotesMedium / hardNotes, 9);
                    attrs.Score_MaxNotes = plan.NotesHard;
                    attrs.Score_PNV = 100000f / hardNotes;

                    // Stored song difficulty is only replaced when a positive hard value was
                    // computed. That requires a rewritten SNG with DD and a positive song length.
                    if (plan.SongDiffHard > 0)
                    {
                        attrs.SongDiffEasy = plan.SongDiffEasy;
                        attrs.SongDiffMed = plan.SongDiffMedium;
                        attrs.SongDiffHard = plan.SongDiffHard;
                        attrs.SongDifficulty = plan.SongDiffHard;
                    }

                    attrs.DNA_Chords = plan.DnaChords;
                    attrs.DNA_Riffs = plan.DnaRiffs;
                    attrs.DNA_Solo = plan.DnaSolo;
                }
            }

            // Rewrites one manifest entry: it reads the JSON, backfills nulls, sanitizes non-vocal
            // attributes, sets volume and applies plans. For the header it then drops removed
            // arrangements, and for every manifest it swaps in regenerated IDs before serializing.
            // It blocks on the async read because ModifyFiles must return its list synchronously.
            Rocksmith2014.PSARC.NamedEntry ApplyManifestMetadata(
                Rocksmith2014.PSARC.NamedEntry file, bool isHeader)
            {
                var manifest = Rocksmith2014.Common.Manifest.ManifestModule.fromJsonStream(file.Data).AsTask().GetAwaiter().GetResult();
                FixNullManifestFields(manifest);

                foreach (var container in manifest.Entries.Values)
                {
                    var attrs = container.Attributes;

                    if (attrs.ArrangementName != "Vocals")
                    {
                        // Vocal entries keep their name, tempo, year and sort fields exactly as
                        // stored.
                        SanitizeAttributes(attrs);
                    }

                    if (volumeToApply.HasValue)
                    {
                        float vol = volumeToApply.Value;
                        attrs.SongVolume = vol;
                        attrs.PreviewVolume = vol;
                    }
                }

                // Dynamic Difficulty + Scroll Speed + Song Stats
                if (options.AdjustScrollSpeed || ddActive)
                {
                    if (isHeader)
                    {
                        // Header entries are matched to their plan by persistent ID.
                        foreach (var container in manifest.Entries.Values)
                        {
                            string guid = container.Attributes.PersistentID;
                            if (!string.IsNullOrEmpty(guid)
                                && plansByPersistentId.TryGetValue(guid, out var plan))
                            {
                                // includeDensity is false, so the header's visual density table is
                                // left as stored while counts and phrases follow the plan.
                                ApplyDensityPlan(container.Attributes, plan, includeDensity: false);
                            }
                        }
                    }
                    else if (sngPlans.TryGetValue(
                        Path.GetFileNameWithoutExtension(file.Name), out var plan))
                    {
                        // Arrangement manifest, matched to its plan by file name.
                        foreach (var container in manifest.Entries.Values)
                        {
                            ApplyDensityPlan(container.Attributes, plan, includeDensity: true);
                        }
                    }
                }

                // This runs before the ID remap, while entries still carry their original
                // PersistentIDs. The comparison keeps dashes, unlike the dashless idRemap lookups.
                if (isHeader && removalActive)
                {
                    manifest = new Manifest(
                        MapModule.OfSeq(manifest.Entries
                            .Where(kv => !arrangementsToRemove.Contains(kv.Value.Attributes.PersistentID))
                            .Select(kv => Tuple.Create(kv.Key, kv.Value))),
                        manifest.ModelName,
                        manifest.IterationVersion,
                        manifest.InsertRoot);
                }

                // Mapped entries are re-keyed by the new UUID and given the new PersistentID and
                // master IDs. Platform master IDs are only overwritten where already present, and
                // unmapped entries keep their key.
                if (!options.PreserveStats && idRemap.Count > 0)
                {
                    manifest = new Manifest(
                        MapModule.OfSeq(manifest.Entries.Select(kv =>
                        {
                            var attrs = kv.Value.Attributes;
                            string oldId = (attrs.PersistentID ?? string.Empty).Replace("-", "");

                            if (idRemap.TryGetValue(oldId, out var mapping))
                            {
                                attrs.PersistentID = mapping.Uuid;
                                attrs.MasterID_RDV = mapping.MasterId;

                                if (attrs.MasterID_PS3.HasValue)
                                    attrs.MasterID_PS3 = mapping.MasterId;

                                if (attrs.MasterID_XBox360.HasValue)
                                    attrs.MasterID_XBox360 = mapping.MasterId;

                                return Tuple.Create(mapping.Uuid, kv.Value);
                            }

                            return Tuple.Create(kv.Key, kv.Value);
                        })),
                        manifest.ModelName,
                        manifest.IterationVersion,
                        manifest.InsertRoot);
                }

                // The rebuilt manifest replaces the entry under its original name.
                var stream = PsarcEditor.MakeManifestData(manifest);
                return new NamedEntry(file.Name, stream);
            }

            // psarc.Edit calls this once with every entry. It returns the new list in the original
            // order, drops removed arrangements' JSON and SNG entries, and substitutes rewritten
            // data where a plan, an XML fix or a writer applies.
            Microsoft.FSharp.Collections.FSharpList<Rocksmith2014.PSARC.NamedEntry> ModifyFiles(Microsoft.FSharp.Collections.FSharpList<Rocksmith2014.PSARC.NamedEntry> files)
            {
                var newFiles = new List<Rocksmith2014.PSARC.NamedEntry>(files.Length);

                foreach (var file in files)
                {
                    string baseName = Path.GetFileNameWithoutExtension(file.Name);

                    // Only JSON and SNG entries are dropped by base name. The xblock entities and
                    // aggregate-graph items of removed arrangements are filtered further down, and
                    // other entries of those arrangements stay.
                    if (removalActive
                        && (file.Name.EndsWith(".json") || file.Name.EndsWith(".sng"))
                        && baseNamesToRemove.Contains(baseName))
                    {
                        continue;
                    }

                    // Arrangement manifest
                    if (file.Name.EndsWith(".json"))
                    {
                        newFiles.Add(ApplyManifestMetadata(file, false));
                    }
                    // Header manifest
                    else if (file.Name.EndsWith(".hsan"))
                    {
                       newFiles.Add(ApplyManifestMetadata(file, true));
                    }
                    else if (file.Name.EndsWith(".sng"))
                    {
                        // An SNG whose plan has no new data keeps its original entry. Plans
                        // without data still affect its manifests.
                        if (sngPlans.TryGetValue(baseName, out var plan) && (plan.NewData != null))
                        {
                            newFiles.Add(new NamedEntry(file.Name, plan.NewData));
                        }
                        else
                        {
                            newFiles.Add(file);
                        }
                    }

                    else
                    {
                        // The xblock is decoded only when it will change. Removal filters entities
                        // by dashless removed IDs, and regeneration rewrites matching Ids to the
                        // lower-case new UUID, unlike the upper-case manifest IDs.
                        if ((removalActive || (!options.PreserveStats && idRemap.Count > 0)) &&
                            file.Name.EndsWith(".xblock"))
                        {
                            var gameDoc = XBlock.deserialize(file.Data);
                            if (removalActive)
                            {
                                gameDoc.EntitySet = gameDoc.EntitySet
                                    .Where(entity => !removedIds.Contains(entity.Id))
                                    .ToArray();
                            }

                            if (!options.PreserveStats && idRemap.Count > 0)
                            {
                                foreach (var entity in gameDoc.EntitySet)
                                {
                                    string oldId = (entity.Id ?? string.Empty).Replace("-", "");

                                    if (idRemap.TryGetValue(oldId, out var mapping))
                                    {
                                        entity.Id = mapping.Uuid.ToLowerInvariant();
                                    }
                                }
                            }

                            var stream = MemoryStreamPool.Default.GetStream();
                            XBlock.serialize(stream, gameDoc);
                            stream.Position = 0;
                            newFiles.Add(new NamedEntry(file.Name, stream));
                            continue;
                        }

                        // Graph items whose name matches a removed base name are dropped. The rest
                        // are reserialized into a pooled stream under the same entry name.
                        if (removalActive
                            && file.Name.EndsWith("_aggregategraph.nt"))
                        {
                            string raw;
                            // leaveOpen keeps the entry's data stream open once the text has been
                            // read.
                            using (var reader = new StreamReader(file.Data, leaveOpen: true))
                            {
                                raw = reader.ReadToEnd();
                            }

                            var graph = AggregateGraph.parse(raw);
                            var filtered = graph.Items
                                .Where(item => !baseNamesToRemove.Contains(item.Name));

                            var stream = MemoryStreamPool.Default.GetStream();
                            AggregateGraph.serialize(
                                stream,
                                new AggregateGraph.Graph(ListModule.OfSeq(filtered)));
                            stream.Position = 0;
                            newFiles.Add(new NamedEntry(file.Name, stream));
                            continue;
                        }

                        // XML entries rewritten by the fixer pass replace the stored ones. Keys
                        // are full entry names, matching file.Name exactly.
                        if (xmlFixPlans.TryGetValue(file.Name, out var fixedXml))
                        {
                            newFiles.Add(new NamedEntry(file.Name, fixedXml));
                            continue;
                        }

                        // Update toolkit.version
                        if (file.Name.Contains("toolkit.version"))
                            newFiles.Add(applyToolkitVersion(file));
                        // Set AppId
                        else if (options.FixAppId && file.Name.Contains("appid.appid"))
                            newFiles.Add(applyAppId(file));
                        else
                            newFiles.Add(file);
                    }
                }

                return ListModule.OfSeq(newFiles);
            }

            // Apply all edits at once
            try
            {
                // Every entry change happens in this single Edit. A failure is rethrown with a
                // "Writing package failed" message into the generic handler, so Commit is never
                // reached.
                await psarc.Edit(editOptions,
                    FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>>.FromConverter(ModifyFiles));
            }
            catch (Exception ex)
            {
                throw new Exception($"Writing package failed: {ex.Message}");
            }

            // Commit runs only after a successful Edit, making the in-memory edit the session's
            // final result.
            session.Commit();
            if (options.UsingOrgFiles)
            {
                logger.Log(" - Used [.org] file");
            }

            // A DD failure does not fail the repair. Success is set either way, and only the log
            // line differs.
            if (result.Steps.Any(s => s.StepName == "Add DD" && s.Status == RepairStepStatus.Failed))
            {
                logger.Log(LogLevel.Warning, " - Repair completed, but DD could not be applied");
                result.Success = true;
            }
            else
            {
                logger.Log(" - Repair completed successfully");
                result.Success = true;
            }
        }
        catch (MaximumPlayableArragementLimitExceededException ex)
        {
            // The package is copied to RemasteredMaxFolder with a .max infix and checked by MD5
            // before the source is deleted. The .org backup is deleted only when its hash matches
            // the source.
            logger.Log(LogLevel.Warning, $" - {ex.Message}: {srcFilePath}");
            result.Failed = true;
            result.Error = ex.Message;

            // Move over-limit CDLC to _RemasteredMax; verify copy before deleting original.
            var ext = Path.GetExtension(srcFilePath);
            // Example: Song_p.psarc maps to RemasteredOrgFolder/Song_p.org.psarc and
            // RemasteredMaxFolder/Song_p.max.psarc.
            var orgCopy = Path.Combine(Constants.RemasteredOrgFolder, Path.GetFileNameWithoutExtension(srcFilePath) + ".org" + ext).Trim();
            var maxDest = Path.Combine(Constants.RemasteredMaxFolder, Path.GetFileNameWithoutExtension(srcFilePath) + ".max" + ext).Trim();
            bool moved = false;
            try
            {
                if (File.Exists(srcFilePath))
                {
                    Directory.CreateDirectory(Constants.RemasteredMaxFolder);
                    // Attributes are reset to Normal so that Copy and the later Delete also work
                    // on read-only files.
                    File.SetAttributes(srcFilePath, FileAttributes.Normal);
                    File.Copy(srcFilePath, maxDest, overwrite: true);
                    var srcHash = srcFilePath.GetMd5Hash();
                    // A null source hash counts as unverified, so the original stays in place and
                    // only an error is logged.
                    if (srcHash != null && srcHash == maxDest.GetMd5Hash())
                    {
                        if (File.Exists(orgCopy) && orgCopy.GetMd5Hash() == srcHash)
                        {
                            File.SetAttributes(orgCopy, FileAttributes.Normal);
                            File.Delete(orgCopy);
                        }
                        File.Delete(srcFilePath);
                        moved = true;
                    }
                    else
                    {
                        logger.LogError($"Copy to {Constants.RemasteredMaxFolder} didn't verify, CDLC left in place.");
                    }
                }
            }
            catch (Exception moveEx)
            {
                // A move error is only logged. The result still reports the over-limit failure,
                // with "left in place" because moved stays false.
                logger.LogError("Failed to move over-limit CDLC aside: " + moveEx.Message);
            }

            result.AddStep("Max Five Check", RepairStepStatus.Failed,
                moved
                    ? $"Exceeds 5 playable arrangements, moved to {Constants.RemasteredMaxFolder}"
                    : "Exceeds 5 playable arrangements, left in place");
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation inside a song is reported as skipped rather than failed. The
            // uncommitted session is disposed on the way out.
            result.Skipped = true;
            result.AddStep("Repair", RepairStepStatus.Skipped, "Cancelled; original left unchanged");
            return result;
        }
        catch (Exception ex)
        {
            logger.Log(LogLevel.Warning, $" - Repair failed, original left unchanged: {srcFilePath}: {ex.Message}");
            // For IOExceptions other than PathFreeIOException, and for access errors, only the
            // type name and HResult are logged, not the message. Other errors log their message.
            // Both forms append the origin suffix from ErrorOrigin.
            var suffix = ErrorOrigin.Suffix(ex, 3);
            logger.LogError(ex is (IOException and not PathFreeIOException) or UnauthorizedAccessException
                ? $"In-place repair failed ({ex.GetType().Name}, 0x{ex.HResult:X8}){suffix}"
                : $"In-place repair failed: {ex.Message}{suffix}");
            result.Success = false;
            result.Failed = true;
            result.Error = ex.Message;
            result.AddStep("Repair", RepairStepStatus.Failed,
                $"Repair failed; original left unchanged: {ex.Message}");
            return result;
        }

        return result;
    }

    /// <summary>Backfills null string and nullable fields of the manifest
    /// with empty or default values.</summary>
    private static void FixNullManifestFields(Rocksmith2014.Common.Manifest.Manifest manifest)
    {
        // Reads the Manifest type's non-public instance fields. A null string field becomes empty
        // and a null Nullable<T> becomes default(T). Fields of other reference types stay null.
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;

        foreach (var field in typeof(Rocksmith2014.Common.Manifest.Manifest).GetFields(flags))
        {
            if (field.GetValue(manifest) != null)
                continue;

            if (field.FieldType == typeof(string))
                field.SetValue(manifest, "");
            else if (Nullable.GetUnderlyingType(field.FieldType) is { } inner)
                field.SetValue(manifest, Activator.CreateInstance(inner));
        }
    }

    /// <summary>
    /// Names counted as guitar for RemoveGuitar. Bass is handled by RemoveBass, and Vocals never
    /// reaches this check.
    /// </summary>
    static bool IsGuitarArrangement(string arrangementName)
    {
        return arrangementName == "Lead"
            || arrangementName == "Rhythm"
            || arrangementName == "Combo"
            || arrangementName == "Guitar";
    }

    /// <summary>
    /// Returns a replacer that ignores the entry's old data and writes the ASCII text 248750 under
    /// the same entry name.
    /// </summary>
    internal static Func<Rocksmith2014.PSARC.NamedEntry, Rocksmith2014.PSARC.NamedEntry> ApplyDefaultAppId()
        => manifestFile =>
        {
            var data = Encoding.ASCII.GetBytes("248750");
            var stream = new MemoryStream(data);
            return new Rocksmith2014.PSARC.NamedEntry(manifestFile.Name, stream);
        };

    /// <summary>
    /// Each comment becomes a key with an empty value. Toolkit version and Package Version are set
    /// afterwards, so a comment equal to either key is overwritten. The keys and the existing
    /// stream go to ToolkitVersionWriter.
    /// </summary>
    private static Func<Rocksmith2014.PSARC.NamedEntry, Rocksmith2014.PSARC.NamedEntry> ApplyCommentsAndPackageVersion(List<string> comments, string packageVersion)
    {
        return manifestFile =>
        {
            var desired = new Dictionary<string, string>(comments.ToDictionary(c => c, _ => string.Empty));
            desired["Toolkit version"] = "DLC Builder v3.5.0 (OBVERA2)";
            desired["Package Version"] = packageVersion;
            var stream = ToolkitVersionWriter.UpdateTkVersionStream(manifestFile.Data, desired);
            return new Rocksmith2014.PSARC.NamedEntry(manifestFile.Name, stream);
        };
    }

    /// <summary>Easy, medium and hard song difficulty from the arrangement's
    /// techniques and the SNG note counts, rounded to 9 digits.</summary>
    private static (double Easy, double Medium, double Hard) ComputeSongDifficulties(
        Rocksmith2014.XML.ArrangementProperties ap, SNG sng)
    {
        // Bti turns each technique flag into 0 or 1 so the flags add up as weights.
        int Bti(bool c) => c ? 1 : 0;
        double R(double v) => Math.Round(v, 9);

        // cvalue is a weighted technique score. Power chords and double stops together count once,
        // and slides weigh 4 on bass paths and 1 otherwise.
        int cvalue = Bti(ap.NonStandardChords)
           + 3 * Bti(ap.BarreChords)
           + ((Bti(ap.PowerChords) | Bti(ap.DoubleStops)))
           + Bti(ap.DropDPower)
           + 2 * Bti(ap.OpenChords)
           + Bti(ap.FingerPicking)
           + Bti(ap.TwoFingerPicking)
           + Bti(ap.PalmMutes)
           + 2 * Bti(ap.Harmonics)
           + 3 * Bti(ap.PinchHarmonics)
           + Bti(ap.Hopo)
           + Bti(ap.Tremolo)
           + (ap.PathBass ? 4 : 1) * Bti(ap.Slides)
           + Bti(ap.UnpitchedSlides)
           + 3 * Bti(ap.Bends)
           + 4 * Bti(ap.Tapping)
           + 2 * Bti(ap.Vibrato)
           + Bti(ap.FretHandMutes)
           + Bti(ap.SlapPop)
           + Bti(ap.Sustain)
           + Bti(ap.FifthsAndOctaves)
           + Bti(ap.Syncopation);
        // Scores of 5 or less are raised by 4: a score of 3 becomes 7, while 6 stays 6.
        if (cvalue <= 5) cvalue += 4;

        double songLength = sng.MetaData.SongLength;
        // A zero or negative song length yields all zeros, which ApplyDensityPlan treats as no
        // difficulty computed.
        if (songLength <= 0)
            return (0, 0, 0);

        // Each level's difficulty is the score times notes per second, divided by 25, 50 and 100.
        // Example: score 10 with 500 hard notes over 200 s gives 10*500/200/100 = 0.25.
        return (
            R(cvalue * (double)sng.NoteCounts.Easy / songLength / 25.0),
            R(cvalue * (double)sng.NoteCounts.Medium / songLength / 50.0),
            R(cvalue * (double)sng.NoteCounts.Hard / songLength / 100.0));
    }

    /// <summary>For each DNA anchor of dnaId, the time up to the next anchor
    /// with id 0, or to the song end; summed to 3dp.</summary>
    private static double DnaTime(SNG sng, int dnaId)
    {
        // Anchors are searched in order. Example: id3 at 10 s, id0 at 25 s, id3 at 40 s, in a 60 s
        // song, sum 15 + 20 = 35. Matching anchors that fall before the closing id 0 are absorbed
        // into the earlier span instead of being counted twice.
        var dnas = sng.DNAs;
        double sum = 0;
        int start = 0;
        while (true)
        {
            int i = Array.FindIndex(dnas, start, d => d.DnaId == dnaId);
            if (i < 0) break;
            int next = Array.FindIndex(dnas, i, d => d.DnaId == 0);
            if (next < 0)
            {
                sum += sng.MetaData.SongLength - dnas[i].Time;
                break;
            }
            sum += dnas[next].Time - dnas[i].Time;
            // The next search starts at the id-0 anchor, which cannot match a non-zero dnaId, so
            // the walk always moves forward.
            start = next;
        }
        return Math.Round(sum, 3);
    }

    /// <summary>Sanitizes names and sort fields and parses tempo and year
    /// (year 0 when it is not valid).</summary>
    internal static void SanitizeAttributes(Attributes attrs)
    {
        // Names are cleaned before the sort fields are derived, so the sort names are built from
        // the cleaned values.
        attrs.SongName = DlcNameRules.Field(attrs.SongName);
        attrs.ArtistName = DlcNameRules.Field(attrs.ArtistName);
        attrs.AlbumName = DlcNameRules.Field(attrs.AlbumName);

        // Tempo is formatted to text, validated by GetValidTempo and parsed with the invariant
        // culture. When parsing fails, the old tempo stays.
        if (attrs.SongAverageTempo is { } tempo
            && float.TryParse(tempo.ToString().GetValidTempo(),
                              NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedTempo))
        {
            attrs.SongAverageTempo = parsedTempo;
        }

        // Whenever the validated year text does not parse, the year becomes 0 rather than keeping
        // the old value.
        attrs.SongYear = int.TryParse(attrs.SongYear?.ToString(CultureInfo.InvariantCulture).GetValidYear(),
                                      NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedYear)
            ? parsedYear : 0;

        attrs.SongNameSort = DlcNameRules.TitleSort(attrs.SongNameSort, attrs.SongName);
        attrs.AlbumNameSort = DlcNameRules.AlbumSort(attrs.AlbumNameSort, attrs.AlbumName);
        attrs.ArtistNameSort = DlcNameRules.ArtistSort(attrs.ArtistNameSort, attrs.ArtistName);

        // An empty Japanese song name is stored as null.
        if (attrs.JapaneseSongName == string.Empty)
            attrs.JapaneseSongName = null;
    }

    /// <summary>
    /// Batch entry point. It refuses to run while the game is running, cleans the DLC folder and
    /// resolves the paths to work on. Each file reached gets one result and one progress increment.
    /// Failures are appended to the error log with a timestamp, and SongsChanged is sent when
    /// anything succeeded.
    /// </summary>
    public async Task<List<SongRepairResult>> RepairSongs(List<Song> songs, RepairOptions options, IProgress<FileOperationProgress> progress, CancellationToken ct = default)
    {
        if (IsGameRunning())
        {
            throw new RocksmithRunningException("repairing songs");
        }

        var results = new List<SongRepairResult>();
        var sbErrors = new StringBuilder();

        await fileTools.CleanDlcFolder();

        logger.Log("Applying selected repair options ...");

        List<string> songFilesPaths;
        if (options.UsingOrgFiles)
        {
            logger.Log("Using [.org] files for all selected repairs ...");
            // With UsingOrgFiles, the work list is the backups whose name without extension equals
            // a selected song's file name plus .org. Example: selected Song_p.psarc matches backup
            // Song_p.org.psarc.
            songFilesPaths = Directory.Exists(Constants.RemasteredOrgFolder)
                ? Directory.EnumerateFiles(Constants.RemasteredOrgFolder, "*.org*").ToList()
                : new List<string>();
            var selectedOrgNames = FileArchivingService.SongFilePaths(songs)
                .Select(p => Path.GetFileNameWithoutExtension(p) + ".org")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            songFilesPaths = songFilesPaths
                .Where(x => selectedOrgNames.Contains(Path.GetFileNameWithoutExtension(x)))
                .ToList();
            if (songFilesPaths.Count == 0)
            {
                // An empty list is only logged. The loop then runs zero times and the summary
                // reports that nothing was repaired.
                logger.Log(LogLevel.Error, "Did not find any [.org] files ...");
            }
        }
        else
        {
            songFilesPaths = FileArchivingService.SongFilePaths(songs);
        }

        // Total is the number of paths resolved, which can differ from the number of songs passed
        // in for .org runs.
        var progressReport = new FileOperationProgress { Total = songFilesPaths.Count };

        foreach (var srcFilePath in songFilesPaths)
        {
            // Cancellation stops the batch between files, and files not reached get no result.
            // Cancellation inside a file is turned into a Skipped result by RemasterSong.
            if (ct.IsCancellationRequested) { logger.Log(LogLevel.Warning, $"Repair batch cancelled"); break; }
            {
                progressReport.CurrentFile = Path.GetFileName(srcFilePath);

                // Log progress
                logger.Log($"Processing: {progressReport.CurrentFile}");

                // Get song data
                var songData = songs.FirstOrDefault(s => s.FilePath == srcFilePath);

                // When the direct path lookup fails in an .org run, every ".org" is removed from
                // the backup's base name and the result is matched to song file base names, for
                // example Song_p.org.psarc to Song_p.
                if (songData == null && options.UsingOrgFiles)
                {
                    var baseName = Path.GetFileNameWithoutExtension(srcFilePath).Replace(".org", "");
                    songData = songs.FirstOrDefault(s => Path.GetFileNameWithoutExtension(s.FilePath) == baseName);
                }

                if (songData == null)
                {
                    logger.Log(LogLevel.Warning, $" - No song data found, skipping");
                    var skippedResult = new SongRepairResult { Song = null, FilePath = srcFilePath, Failed = true, Error = "No matching song data" };
                    skippedResult.AddStep("Lookup", RepairStepStatus.Failed, "No song data found");
                    results.Add(skippedResult);
                    progressReport.IncrementFailed();
                    progressReport.IncrementProcessed();
                    progress?.Report(progressReport);
                    continue;
                }

                // A file that disappeared since the last rescan must be a Skip, not a
                // Fail: a failure re-reports on every run for a song that no longer exists.
                if (!File.Exists(srcFilePath))
                {
                    logger.Log(LogLevel.Warning, $" - Skipped, The file is no longer on disk. Rescan to update the library. ({srcFilePath})");
                    var missingResult = new SongRepairResult { Song = songData, FilePath = srcFilePath, Skipped = true };
                    missingResult.AddStep("Pre-check", RepairStepStatus.Skipped, "The file is no longer on disk. Rescan to update the library.");
                    results.Add(missingResult);
                    progressReport.IncrementSkipped();
                    progressReport.IncrementProcessed();
                    progress?.Report(progressReport);
                    continue;
                }

                // Skip official DLC
                if (songData.IsOfficialDlc)
                {
                    logger.Log($" - Skipped: official DLC");
                    var officialResult = new SongRepairResult { Song = songData, FilePath = srcFilePath, Skipped = true };
                    officialResult.AddStep("Pre-check", RepairStepStatus.Skipped, "Official DLC");
                    results.Add(officialResult);
                    progressReport.IncrementSkipped();
                    progressReport.IncrementProcessed();
                    progress?.Report(progressReport);
                    continue;
                }

                // Skip already remastered: the song's own repair state first, the
                // PSARC's toolkit.version marker as the fallback.
                bool alreadyRemastered = options.SkipRemastered
                    && (songData.RepairStatus != RepairStatus.NotRepaired
                        || await ToolkitVersionWriter.HasRemasterMarkerAsync(srcFilePath));
                // With SkipRemastered off, neither the status nor the marker is read. Otherwise
                // the package is opened for the marker only when the song's status is NotRepaired,
                // because || short-circuits.
                if (alreadyRemastered)
                {
                    logger.Log($" - Skipped: already remastered");
                    var alreadyRepairedResult = new SongRepairResult { Song = songData, FilePath = srcFilePath, Skipped = true };
                    alreadyRepairedResult.AddStep("Pre-check", RepairStepStatus.Skipped, "Already remastered (untick Skip Already Remastered to repair it again)");
                    results.Add(alreadyRepairedResult);
                    progressReport.IncrementSkipped();
                    progressReport.IncrementProcessed();
                    progress?.Report(progressReport);
                    continue;
                }

                // Skip disabled
                if (songData.Enabled == "No")
                {
                    logger.Log($" - Skipped: disabled");
                    var disabledResult = new SongRepairResult { Song = songData, FilePath = srcFilePath, Skipped = true };
                    disabledResult.AddStep("Pre-check", RepairStepStatus.Skipped, "Song is disabled");
                    results.Add(disabledResult);
                    progressReport.IncrementSkipped();
                    progressReport.IncrementProcessed();
                    progress?.Report(progressReport);
                    continue;
                }

                // Perform repair
                SongRepairResult repairResult;
                try
                {
                    SongRepairResult? buildResult = null;
                    // The build engine is tried first when it is enabled and reports it can handle
                    // these options. A null result falls back to RemasterSong.
                    if (options.UseImportBuildEngine
                        && BuildBasedRepair.CanHandle(options))
                    {
                        buildResult = await buildBasedRepair.RepairInPlaceAsync(
                            srcFilePath, songData, options, ct);
                    }

                    repairResult = buildResult
                        ?? await RemasterSong(srcFilePath, songData, options, ct);
                }
                catch (Exception ex)
                {
                    // Exceptions escaping either engine become a Failed result here, so one crash
                    // does not stop the rest of the batch.
                    logger.LogError($"Repair crashed for {srcFilePath}: {ex.Message}");

                    repairResult = new SongRepairResult
                    {
                        Song = songData,
                        FilePath = srcFilePath,
                        Failed = true,
                        Error = ex.Message
                    };
                    repairResult.AddStep("Repair", RepairStepStatus.Failed, ex.Message);
                }

                // Hints are added after the repair, so they only see steps the repair itself
                // recorded.
                AddUntickedFixHints(repairResult, songData, options);

                results.Add(repairResult);

                if (repairResult.Failed)
                {
                    progressReport.IncrementFailed();
                    sbErrors.AppendLine($"{srcFilePath}, {repairResult.Error}");

                    // A failed remaster may have moved the original to _RemasteredMax.
                    // Drop the song from the model so the grid doesn't keep a dead path.
                    if (!File.Exists(srcFilePath))
                    {
                        bool removed = false;
                        // The collection is changed inside WriteCollection. SongsChanged is sent
                        // only after it returns, and only if a song was actually removed.
                        sharedData.WriteCollection(collection =>
                        {
                            var match = collection.FirstOrDefault(s => s.FilePath == srcFilePath);
                            if (match != null)
                            {
                                removed = collection.Remove(match);
                            }
                        });
                        if (removed)
                        {
                            messenger.Send(new SongsChanged { Source = nameof(RepairTools) });
                        }
                    }
                }
                progressReport.IncrementProcessed();
                progress?.Report(progressReport);
            }
        }

        // Write error log
        if (sbErrors.Length > 0)
        {
            // Both inserts go to position 0, so the file reads: timestamp line, header line, then
            // one "path, error" line per failure.
            sbErrors.Insert(0, $"File Path, Error Message{Environment.NewLine}");
            sbErrors.Insert(0, $"{DateTime.Now:yyyy/MM/dd HH:mm:ss}{Environment.NewLine}");

            // The log is opened in append mode, so successive batches accumulate in one file.
            await using StreamWriter tw = new(Constants.RepairsErrorLogPath, true);
            await tw.WriteLineAsync(sbErrors.ToString());
            logger.Log($" - Error details written to: {Constants.RepairsErrorLogPath}");
        }

        // Report final progress
        progress?.Report(progressReport);

        // Final summary
        var successful = results.Count(r => r.Success);
        var failed = results.Count(r => r.Failed);
        var skippedCount = results.Count(r => r.Skipped);

        // SongsChanged is sent here only when at least one repair succeeded. A batch with only
        // failures may still have sent one earlier, after removing a moved song.
        if (successful > 0)
        {
            logger.Log($"Repairs completed: {successful} succeeded, {failed} failed, {skippedCount} skipped");
            messenger.Send(new SongsChanged { Source = nameof(RepairTools) });
        }
        else if (failed > 0)
        {
            logger.Log(LogLevel.Warning, $"Repairs finished with errors: {failed} failed, {skippedCount} skipped");
        }
        else
        {
            logger.Log("No CDLC were repaired.");
        }

        return results;
    }

    /// <summary>Add a softer line to a song's result when an auto-detected
    /// issue has no repair option ticked, so a CDLC still carrying
    /// "Needs Dynamic Difficulty" after a successful repair is explicable:
    /// the toggle has to be on, and this run never tried (or never
    /// verified) the fix.</summary>
    internal static void AddUntickedFixHints(SongRepairResult result, Song song, RepairOptions options)
    {
        // Only successful repairs get hints. Failed and skipped results are left as they are.
        if (!result.Success)
            return;

        // A hint is added only when the option is off, the song carries the matching issue, and no
        // step of that name exists yet. A result that already reports the step is left alone.
        if (!options.AddDynamicDifficulty
            && song.QualityIssues.Contains(SongIssueType.NoDynamicDifficulty)
            && result.Steps.All(s => s.StepName != "Add DD"))
        {
            result.AddStep("Add DD", RepairStepStatus.Skipped,
                "not ticked, so Needs DD stays (tick Add DD in the Repairs menu)");
        }

        if (!options.FixAppId
            && song.QualityIssues.Contains(SongIssueType.WrongAppId)
            && result.Steps.All(s => s.StepName != "Fix AppID"))
        {
            result.AddStep("Fix AppID", RepairStepStatus.Skipped,
                "not ticked, so Wrong App ID stays (tick Fix AppID in the Repairs menu)");
        }
    }

    /// <summary>
    /// Per-SNG outcome handed from the SNG loop to ApplyDensityPlan and ModifyFiles. NewData is
    /// null when the stored SNG is kept. The counts, phrases, DNA times and difficulties describe
    /// whichever SNG ends up in the package.
    /// </summary>
    private sealed record SngPlan(
        MemoryStream? NewData,
        int LevelCount,
        ManifestPhrase[] ManifestPhrases,
        ManifestPhraseIteration[] ManifestPhraseIterations,
        int NotesEasy, int NotesMedium, int NotesHard,
        double DnaChords, double DnaRiffs, double DnaSolo,
        double SongDiffEasy, double SongDiffMedium, double SongDiffHard);
}
