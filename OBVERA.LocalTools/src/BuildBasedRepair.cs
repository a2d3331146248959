using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.DD;
using Rocksmith2014.DD.Types;
using Rocksmith2014.DLCProject;
using Arrangement = Rocksmith2014.DLCProject.Arrangement;
using static Rocksmith2014.DLCProject.PackageBuilder;
using Rocksmith2014.PSARC;
using Rocksmith2014.Essentials;
using Rocksmith2014.XML;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Exceptions;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.Inbox;

namespace OBVERA.LocalTools;

/// <summary>
/// Repairs a PC package by fully rebuilding it from its own extracted project: the same
/// import -> edit -> build pipeline as DLC Builder. Faithful to the original file (every
/// header, default, attribute and loose entry carrying through import and build), with all
/// upgrades addative only.
/// </summary>
public sealed class BuildBasedRepair
{
    private readonly ILoggingService logger;

    public BuildBasedRepair(ILoggingService logger, FileArchivingService fileArchivingService)
    {
        this.logger = logger;
        // Backups go to the remastered .org folder with the .org extension.
        CreateBackup = srcFilePath => fileArchivingService.CreateBackupOfType(
            srcFilePath, Constants.RemasteredOrgFolder, ".org");
    }

    /// <summary>Creates the .org safety backup for a source file. Replaceable for testing.</summary>
    internal Func<string, bool> CreateBackup { get; set; }

    /// <summary>
    /// True when the build engine can service the job: in-place output and no volume
    /// override. The orchestrator falls back to the legacy pipeline otherwise. Addon volume
    /// IS honoured (the fresh manifest already carries the import's volume, and the fix step
    /// only ever fills genuinely missing values).
    /// </summary>
    public static bool CanHandle(RepairOptions o) =>
        !o.UsingOrgFiles && !o.FixVolume;

    /// <summary>
    /// Rebuilds a PC package by import -> build and commits the result via an atomic
    /// temp + File.Replace over the original. The .org backup is created only after the
    /// build succeeds, so a failed or cancelled run leaves the original untouched.
    /// Returns null on non-PC files or a build-engine failure, signalling the orchestrator
    /// to fall back to the in-place pipeline.
    /// </summary>
    public async Task<SongRepairResult?> RepairInPlaceAsync(
        string srcFilePath, Song songData, RepairOptions options,
        CancellationToken ct = default)
    {
        // Only PC packages go through the build engine; null sends other platforms to the in-place
        // pipeline.
        if (!Equals(PlatformModule.fromPackageFileName(srcFilePath), Platform.PC))
            return null;

        string dir = Path.GetDirectoryName(srcFilePath) ?? Directory.GetCurrentDirectory();
        // The temporary output sits next to the source because File.Replace needs both files on
        // the same volume. The GUID keeps concurrent runs from colliding.
        string outBase = Path.Combine(dir, DownloadsInboxService.BuildTempPrefix + Guid.NewGuid().ToString("N"));
        BuildOutcome outcome;
        // Engine-level fallbacks return null so the orchestrator retries with the legacy
        // in-place pipeline. Cancellation keeps surfacing so the UI's cancel button works.
        try
        {
            outcome = await BuildToAsync(srcFilePath, outBase, options, ct);
        }
        catch (OperationCanceledException)
        {
            TryDelete(outBase + "_p.psarc");
            throw;
        }
        catch (MaximumPlayableArragementLimitExceededException)
        {
            TryDelete(outBase + "_p.psarc");
            return null;
        }
        catch (Exception ex)
        {
            logger.Log($" - Import/build engine can't handle this file, falling back to in-place: {ex.Message}");
            TryDelete(outBase + "_p.psarc");
            return null;
        }

        // The backup is passed as a callback so CommitBuild can run it only after the build
        // exists; tests can swap CreateBackup.
        return CommitBuild(outcome, srcFilePath, songData, options,
            () => CreateBackup(srcFilePath));
    }

    /// <summary>Commits a completed build by atomically swapping it over the original.</summary>
    internal SongRepairResult CommitBuild(
        BuildOutcome outcome, string srcFilePath, Song songData, RepairOptions options,
        Func<bool> createBackup)
    {
        string outPsarc = outcome.PsarcPath;
        var result = new SongRepairResult { Song = songData, FilePath = srcFilePath };
        try
        {
            // The backup runs only now that a build exists. A failed build therefore never leaves
            // a stray backup, and a failed backup discards the build and leaves the original as it
            // was.
            if (!createBackup())
            {
                logger.LogError($" - Backup failed, repair not applied: {srcFilePath}");
                TryDelete(outPsarc);
                result.Failed = true;
                result.Error = "Backup failed";
                result.AddStep("Create Backup", RepairStepStatus.Failed,
                    "Backup creation failed; original left unchanged");
                return result;
            }

            // This is called only after the .org backup succeeded, so no second backup is
            // requested. The replace swaps the built package over the original in one step.
            File.Replace(outPsarc, srcFilePath, null);
            result.AddStep("Repair Engine", RepairStepStatus.Applied, "Rebuilt via import->build");
            result.AddStep("Clean Metadata", RepairStepStatus.Applied,
                $"Sanitized names, tempo, year, sort fields");
            if (options.AddDynamicDifficulty)
                result.AddStep("Add DD", outcome.DdGenerated ? RepairStepStatus.Applied : RepairStepStatus.Skipped,
                    DdStepDetail(outcome));
            // Both Preserve and Reset are always reported, since one of them always happens.
            result.AddStep(options.PreserveStats ? "Preserve Stats" : "Reset Stats",
                RepairStepStatus.Applied,
                options.PreserveStats ? "Arrangement IDs kept" : "Arrangement IDs regenerated");
            // Skipped means the package was already at or under 5 playable arrangements.
            if (options.RepairMaxFive)
                result.AddStep("Remove Arrangements",
                    outcome.ArrangementsRemoved > 0 ? RepairStepStatus.Applied : RepairStepStatus.Skipped,
                    outcome.ArrangementsRemoved > 0
                        ? $"Removed {outcome.ArrangementsRemoved} arrangement(s)"
                        : "At or under the 5 playable arrangement limit");
            if (options.FixArrangements)
                result.AddStep("Fix Arrangements", RepairStepStatus.Applied, "Improvements applied");
            if (options.AdjustScrollSpeed)
                result.AddStep("Adjust Scroll Speed", RepairStepStatus.Applied,
                    $"Set to {options.ScrollSpeed}");
            if (options.FixAppId)
                result.AddStep("Fix AppID", RepairStepStatus.Applied, "Set to 248750 (Cherub Rock)");

            result.Success = true;
        }
        catch (Exception ex)
        {
            // This catches a failed File.Replace or a failed report step. The temp output is
            // removed; whether the original changed depends on where Replace failed.
            logger.LogError($"Build-engine write failed for {srcFilePath}: {ex.Message}");
            TryDelete(outPsarc);
            result.Failed = true;
            result.Error = ex.Message;
            result.AddStep("Repair Engine", RepairStepStatus.Failed, ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Whole-package build: full import -> edit -> build, writing a _p.psarc from
    /// <paramref name="sourcePsarc"/>.
    /// </summary>
    public async Task<BuildRepairResult> RepairAsync(
        string sourcePsarc, string outputBaseNoExt,
        RepairOptions options, CancellationToken ct = default)
    {
        var result = new BuildRepairResult();
        try
        {
            // Unlike RepairInPlaceAsync, this keeps the _p.psarc at the given base path and
            // commits nothing; every failure is reported through Error.
            var outcome = await BuildToAsync(sourcePsarc, outputBaseNoExt, options, ct);
            result.OutputPath = outcome.PsarcPath;
            if (outcome.DdGenerated) result.AddStep("Add DD", "DD generated");
            if (outcome.ArrangementsRemoved > 0) result.AddStep("Remove Arrangements", $"Removed {outcome.ArrangementsRemoved}");
            result.AddStep(options.PreserveStats ? "Preserve Stats" : "Reset Stats",
                options.PreserveStats ? "IDs kept" : "IDs regenerated");
            if (options.FixArrangements) result.AddStep("Fix Arrangements", "Improvements applied");
            if (options.FixAppId) result.AddStep("Fix AppID", "248750");
            result.Success = true;
        }
        catch (Exception ex)
        {
            logger.Log($" - Build repair failed: {ex.Message}");
            result.Error = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Renames a PC package's DLC key in place, building the body straight onto the key
    /// string factory (kept verbatim, unsanitized) instead of post-editing entry names.
    /// Same commit pipeline as repair: the .org backup lands only after the build
    /// succeeds, and File.Replace keeps the timestamp.
    /// </summary>
    public async Task<SongRepairResult> ChangeDlcKeyAsync(
        string srcFilePath, Song songData, string newDlcKey,
        CancellationToken ct = default)
    {
        if (!Equals(PlatformModule.fromPackageFileName(srcFilePath), Platform.PC))
            throw new NotSupportedException("Changing the DLC key only works on PC (_p) packages.");
        // A key change keeps the arrangement IDs and the source app id, and every other repair
        // option stays at its default.
        RepairOptions options = new() { PreserveStats = true, FixAppId = false };
        string dir = Path.GetDirectoryName(srcFilePath) ?? Directory.GetCurrentDirectory();
        string outBase = Path.Combine(dir, DownloadsInboxService.BuildTempPrefix + Guid.NewGuid().ToString("N"));
        BuildOutcome outcome;
        try
        {
            outcome = await BuildToAsync(srcFilePath, outBase, options, ct, newDlcKey);
        }
        catch
        {
            TryDelete(outBase + "_p.psarc");
            throw;
        }

        logger.Log($" - DLC key {songData.DlcKey} -> {newDlcKey}: {Path.GetFileName(srcFilePath)}");
        return CommitBuild(outcome, srcFilePath, songData, options,
            () => CreateBackup(srcFilePath));
    }

    private async Task<BuildOutcome> BuildToAsync(
        string sourcePsarc, string outputBaseNoExt,
        RepairOptions options, CancellationToken ct, string? newDlcKey = null)
    {
        string tempDir = Path.Combine(Path.GetTempPath(), "obvera_build_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            // Step 1: import with the library's own importer.
            var imported = await PsarcImporter.import(
                FuncConvert.FromAction(() => { }), sourcePsarc, tempDir);
            // Import takes no token, so cancellation is checked once it returns; the build itself
            // receives ct.
            ct.ThrowIfCancellationRequested();
            DLCProject project = imported.GeneratedProject;

            // Only instrumental arrangements count towards the limit of 5; vocals never do.
            int playable = project.Arrangements.Count(a => OptionModule.IsSome(ArrangementModule.pickInstrumental(a)));
            // Without Max5 repair the job is refused here, and RepairInPlaceAsync turns this
            // exception into a null fallback.
            if (playable > 5 && !options.RepairMaxFive)
                throw new MaximumPlayableArragementLimitExceededException(playable);

            // Force phrase generation when an instrumental arrangement needs it.
            bool forcePhrases = options.AddDynamicDifficulty && ProjectNeedsPhrases(project);

            // Regenerating IDs makes the game treat the arrangements as new. Keeping them keeps
            // the player's stats.
            FSharpList<Arrangement> arrangements = options.PreserveStats
                ? project.Arrangements
                : ListModule.OfSeq(project.Arrangements.Select(ArrangementModule.generateIds));

            // Scroll speed is applied only to instrumental arrangements; MapInstrumental returns
            // other arrangements unchanged.
            if (options.AdjustScrollSpeed)
                arrangements = ListModule.OfSeq(arrangements.Select(a =>
                    MapInstrumental(a, i => WithScrollSpeed(i, (double)options.ScrollSpeed))));

            int removedCount = 0;
            if (options.RepairMaxFive)
            {
                int before = arrangements.Length;
                arrangements = ApplyMaxFive(arrangements, options);
                // Only instrumentals can be removed by ApplyMaxFive, so this difference counts
                // dropped playable arrangements only.
                removedCount = before - arrangements.Length;
            }

            // Project records are immutable, so each edit builds a new project that copies every
            // other field.
            DLCProject editedProject = WithArrangements(project, arrangements);
            if (newDlcKey != null)
                editedProject = WithDlcKey(editedProject, newDlcKey);

            // Remove existing DD before the build when overwriting is requested, so the
            // generator starts from flat arrangements.
            bool ddFlattened = false;
            // Flattening has to come before ArrangementsWithoutDd. After a flatten every
            // instrumental has one level, so ddMissing equals ddTotal and the generator sees flat
            // arrangements.
            if (options is { AddDynamicDifficulty: true, OverwriteDynamicDifficulty: true })
                ddFlattened = await FlattenExistingDd(editedProject);

            // The bend fix edits the imported XML files in the temp directory, so the builder
            // picks up the change without any project edit.
            if (options.FixArrangements)
                FixMissingBends(editedProject);

            // This is counted after the fix and flatten steps have rewritten the XML files, so it
            // reflects what the builder will actually receive.
            var (ddMissing, ddTotal) = ArrangementsWithoutDd(editedProject);
            bool ddGenerated = options.AddDynamicDifficulty && (ddFlattened || ddMissing > 0);

            // The builder needs an author string; fall back to empty when the project has none.
            string author = OptionModule.DefaultValue(string.Empty, project.Author);
            var ddConfig = new GeneratorConfig(
                FSharpOption<int>.Some(options.PhraseSearchThreshold), LevelCountGeneration.Simple);
            // Keep the source's app id unless fixing it was requested.
            Rocksmith2014.Common.AppId appId = options.FixAppId
                ? Rocksmith2014.DLCProject.AppId.CherubRock
                : await ReadSourceAppId(sourcePsarc);

            var buildConfig = new BuildConfig(
                ListModule.OfArray(new[] { Platform.PC }),
                "DLC Builder v3.5.0 (OBVERA2)",
                author,
                appId,
                options.AddDynamicDifficulty,
                forcePhrases,
                ddConfig,
                options.FixArrangements,
                false,
                FSharpAsync.AwaitTask(Task.CompletedTask),
                FSharpOption<IdResetConfig>.None,
                FSharpOption<IProgress<double>>.None);

            logger.Log(" - Building remastered CDLC (import->build)");
            var buildTask = PackageBuilder.buildPackages(
                PackageBuilder.TargetPathType.NewWithoutPlatformOrExtension(outputBaseNoExt),
                buildConfig, editedProject);
            await FSharpAsync.StartAsTask(
                buildTask, FSharpOption<TaskCreationOptions>.None,
                FSharpOption<CancellationToken>.Some(ct));

            // The builder adds the platform suffix and extension to the base path, so the PC
            // output is expected at this exact name.
            string outPsarc = outputBaseNoExt + "_p.psarc";
            if (!File.Exists(outPsarc))
                throw new FileNotFoundException("Build did not produce the expected package", outPsarc);

            // Carry the source package's volume values over to the fresh manifests; the same
            // pass stamps the toolkit comments.
            var (songVolume, previewVolume) = await ReadSourceVolume(sourcePsarc);
            await PostBuildEditAsync(outPsarc, options, songVolume, previewVolume, removedCount > 0, ddGenerated);

            // For example, 3 instrumentals with 1 lacking DD and no flatten gives 1 of 3. After a
            // flatten it gives 3 of 3. It gives 0 whenever DD generation was not requested or
            // nothing needed it.
            int ddArrangementsGenerated = !ddGenerated ? 0
                : ddFlattened ? ddTotal // everything regenerated
                : ddMissing;
            return new BuildOutcome(outPsarc, removedCount, ddGenerated, ddFlattened,
                ddArrangementsGenerated, ddTotal);
        }
        finally
        {
            // The temp project directory is always removed, and a failed delete never masks the
            // build result.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Single post-build pass over the fresh package: sanitizes the manifest attributes,
    /// applies the source volume, fills missing builder values and rewrites the toolkit
    /// version entry with the repair comments.
    /// </summary>
    private static async Task PostBuildEditAsync(
        string psarcPath, RepairOptions options,
        float? songVolume, float? previewVolume, bool arrangementsRemoved, bool ddGenerated)
    {
        var comments = BuildComments(options, arrangementsRemoved, ddGenerated);
        var editOptions = new EditOptions(EditMode.InMemory, true);
        // The editor takes a synchronous function, so the manifest parse blocks on its task.
        var fn = FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>>.FromConverter(files =>
        {
            var result = new List<NamedEntry>(files.Length);
            foreach (var entry in files)
            {
                if (entry.Name.EndsWith(".json") || entry.Name.EndsWith(".hsan"))
                {
                    // The entry stream may already have been read, so it is rewound before
                    // parsing.
                    entry.Data.Position = 0;
                    Manifest m = ManifestModule.fromJsonStream(entry.Data).AsTask().GetAwaiter().GetResult();
                    foreach (var kvp in m.Entries)
                    {
                        RepairTools.SanitizeAttributes(kvp.Value.Attributes);
                        if (songVolume.HasValue)
                            kvp.Value.Attributes.SongVolume = songVolume.Value;
                        if (previewVolume.HasValue)
                            kvp.Value.Attributes.PreviewVolume = previewVolume.Value;
                        // Fill runs after the volume is applied, so it only supplies values that
                        // are still null.
                        FillBuilderNulls(kvp.Value.Attributes);
                    }

                    result.Add(new NamedEntry(entry.Name, PsarcEditor.MakeManifestData(m)));
                }
                else if (entry.Name.Contains("toolkit.version"))
                {
                    // Each comment becomes a key with an empty value. ToDictionary would throw on
                    // a duplicate key, which BuildComments never produces.
                    var lines = comments.ToDictionary(c => c, _ => string.Empty);
                    lines["Toolkit version"] = "DLC Builder v3.5.0 (OBVERA2)";
                    result.Add(new NamedEntry(
                        entry.Name, OBVERA.LocalTools.PsarcTools.ToolkitVersionWriter.UpdateTkVersionStream(
                            entry.Data, lines)));
                }
                else
                {
                    result.Add(entry);
                }
            }

            return ListModule.OfSeq(result);
        });

        await using var psarc = OBVERA.LocalTools.PsarcTools.PsarcFile.OpenForEdit(psarcPath);
        await psarc.Edit(editOptions, fn);
    }

    /// <summary>
    /// Fills missing nullable manifest values with zero defaults.
    /// </summary>
    internal static void FillBuilderNulls(Attributes attrs)
    {
        // Only nulls are replaced; any existing value, including a non-zero one, is kept.
        attrs.CapoFret ??= 0.0;
        attrs.MaxPhraseDifficulty ??= 0;
        attrs.Score_MaxNotes ??= 0.0f;
        attrs.Score_PNV ??= 0.0f;
        attrs.SongAverageTempo ??= 0.0f;
        attrs.SongPartition ??= 0;
        attrs.TargetScore ??= 0;
    }

    /// <summary>Round headers riding in the package comment block (build-engine output).</summary>
    internal static List<string> BuildComments(RepairOptions options, bool arrangementsRemoved, bool ddGenerated)
    {
        var comments = new List<string> { "(Remastered by OBVERA)" };
        // The tags line up with the steps taken. The DD tag needs generation to have happened, not
        // just the option.
        if (!options.PreserveStats) comments.Add("(Arrangement ID by OBVERA)");
        if (options.AddDynamicDifficulty && ddGenerated) comments.Add("(DD by OBVERA)");
        if (arrangementsRemoved) comments.Add("(Max5 by OBVERA)");
        return comments;
    }

    /// <summary>Reads the source package's volume values from its first non-vocals manifest.</summary>
    private static async Task<(float? song, float? preview)> ReadSourceVolume(string sourcePsarc)
    {
        Rocksmith2014.PSARC.PSARC ps = OBVERA.LocalTools.PsarcTools.PsarcFile.OpenRead(sourcePsarc);
        await using var _ = ps;
        // Volume comes from the first non-vocals JSON manifest. A package with none returns nulls,
        // and the fresh manifests keep their own values.
        string? path = ps.Manifest.FirstOrDefault(f => f.EndsWith(".json") && !f.Contains("vocals"));
        if (path == null) return (null, null);
        await using Microsoft.IO.RecyclableMemoryStream stream = await ps.GetEntryStream(path);
        Manifest manifest = await ManifestModule.fromJsonStream(stream);
        // First() throws on a manifest with no entries. The exception leaves BuildToAsync, and
        // RepairInPlaceAsync then falls back.
        var attrs = manifest.Entries.Values.First().Attributes;
        return (attrs.SongVolume, attrs.PreviewVolume);
    }

    /// <summary>
    /// Reads the app id from the source's appid.appid entry, defaulting to Cherub Rock.
    /// </summary>
    private static async Task<Rocksmith2014.Common.AppId> ReadSourceAppId(string sourcePsarc)
    {
        // Any read or parse failure drops through to the CherubRock default instead of failing the
        // build.
        try
        {
            Rocksmith2014.PSARC.PSARC ps = OBVERA.LocalTools.PsarcTools.PsarcFile.OpenRead(sourcePsarc);
            await using var _ = ps;
            string? path = ps.Manifest.FirstOrDefault(
                f => f.EndsWith("appid.appid", StringComparison.OrdinalIgnoreCase));
            if (path != null)
            {
                await using Microsoft.IO.RecyclableMemoryStream stream = await ps.GetEntryStream(path);
                using var reader = new StreamReader(stream);
                // Surrounding whitespace and newlines are trimmed before parsing.
                var raw = (await reader.ReadToEndAsync()).Trim();
                FSharpOption<Rocksmith2014.Common.AppId> parsed = Rocksmith2014.DLCProject.AppId.ofString(raw);
                if (OptionModule.IsSome(parsed))
                    return parsed.Value;
            }
        }
        catch (Exception)
        {
            // leave the default if the source appid entry can't be read
        }

        return Rocksmith2014.DLCProject.AppId.CherubRock;
    }

    private static (int missing, int total) ArrangementsWithoutDd(DLCProject project)
    {
        int missing = 0;
        int total = 0;
        foreach (Arrangement arr in project.Arrangements)
        {
            FSharpOption<Instrumental> inst = ArrangementModule.pickInstrumental(arr);
            if (!OptionModule.IsSome(inst))
                continue;

            total++;
            // An arrangement with at most one difficulty level is treated as having no DD.
            if (InstrumentalArrangement.Load(inst.Value.XmlPath).Levels.Count <= 1)
                missing++;
        }

        return (missing, total);
    }

    /// <summary>Detail text for the DD repair step.</summary>
    internal static string DdStepDetail(BuildOutcome outcome)
    {
        // A flatten always implies regeneration, so it is checked before the partial-count case.
        if (outcome.DdFlattened)
            return "Existing DD replaced";
        if (!outcome.DdGenerated)
            return "All arrangements already have DD (tick Overwrite Existing DD to replace it)";
        if (outcome.DdArrangementsGenerated < outcome.DdArrangementsTotal)
            return $"DD generated for {outcome.DdArrangementsGenerated} of {outcome.DdArrangementsTotal} arrangements; the others already had it";
        return "Dynamic difficulty generated";
    }

    /// <summary>Strips existing dynamic difficulty from every arrangement in place.</summary>
    private static async Task<bool> FlattenExistingDd(DLCProject project)
    {
        bool flattened = false;
        foreach (Arrangement arr in project.Arrangements)
        {
            FSharpOption<Instrumental> inst = ArrangementModule.pickInstrumental(arr);
            if (!OptionModule.IsSome(inst))
                continue;

            string path = inst.Value.XmlPath;
            InstrumentalArrangement ia = InstrumentalArrangement.Load(path);
            if (ia.Levels.Count > 1)
            {
                await ia.RemoveDD(false);
                ia.Save(path, true);
                flattened = true;
            }
        }

        return flattened;
    }

    /// <summary>
    /// Rewrites each arrangement XML in place, filling in missing bend values.
    /// </summary>
    private void FixMissingBends(DLCProject project)
    {
        foreach (Arrangement arr in project.Arrangements)
        {
            FSharpOption<Instrumental> inst = ArrangementModule.pickInstrumental(arr);
            if (!OptionModule.IsSome(inst))
                continue;

            string path = inst.Value.XmlPath;
            var xml = System.Xml.Linq.XDocument.Load(path);
            OBVERA.LocalTools.PsarcTools.ArrangementFixer.FixResult fix =
                OBVERA.LocalTools.PsarcTools.ArrangementFixer.FixMissingBendValues(xml);
            if (fix.Count == 0)
                continue;

            xml.Save(path);
            logger.Log($" - {fix.Details} in {Path.GetFileName(path)}");
        }
    }

    /// <summary>
    /// True when any instrumental arrangement needs phrase generation.
    /// </summary>
    private static bool ProjectNeedsPhrases(DLCProject project)
    {
        foreach (Arrangement arr in project.Arrangements)
        {
            FSharpOption<Instrumental> inst = ArrangementModule.pickInstrumental(arr);
            if (!OptionModule.IsSome(inst))
                continue;
            if (RepairTools.NeedsPhraseGeneration(
                    InstrumentalArrangement.Load(inst.Value.XmlPath)))
            {
                return true;
            }
        }

        return false;
    }

    // -- project data helpers (used on imported projects only) --

    private static Arrangement MapInstrumental(Arrangement arr, Func<Instrumental, Instrumental> f)
    {
        FSharpOption<Instrumental> inst = ArrangementModule.pickInstrumental(arr);
        if (!OptionModule.IsSome(inst))
            return arr;

        // Replacing the instrumental creates a new Arrangement value; the original list entry is
        // left unchanged.
        return Arrangement.NewInstrumental(f(inst.Value));
    }

    /// <summary>
    /// Keeps playable arrangements up to min(total, 5) in original order, optionally
    /// dropping no-DD, bass, guitar or bonus arrangements first (vocals always kept),
    /// mirroring the force-support options of the repair dialog.
    /// </summary>
    private static FSharpList<Arrangement> ApplyMaxFive(
        FSharpList<Arrangement> arrangements, RepairOptions o)
    {
        var kept = new List<Arrangement>(arrangements);
        int playable = kept.Count(a => OptionModule.IsSome(ArrangementModule.pickInstrumental(a)));
        if (playable <= 5)
            return arrangements;

        int budget = playable - 5;
        int kept5 = 0;
        var result = new List<Arrangement>();

        foreach (Arrangement arr in kept)
        {
            FSharpOption<Instrumental> inst = ArrangementModule.pickInstrumental(arr);
            if (!OptionModule.IsSome(inst))
                continue;

            Instrumental i = inst.Value;
            bool keepByPolicy = true;
            if (o.RemoveNoDynamicDifficultyArrangements && ArrangementMaxDifficulty(i) == 0) keepByPolicy = false;
            if (o.RemoveBass && i.Name == ArrangementName.Bass) keepByPolicy = false;
            // Every instrumental that is not named Bass counts as guitar here, including any other
            // non-bass name.
            if (o.RemoveGuitar && i.Name != ArrangementName.Bass) keepByPolicy = false;
            if (o.RemoveBonus && i.Priority == ArrangementPriority.Bonus) keepByPolicy = false;

            // Up to budget (playable minus 5) arrangements that fail the policy are dropped; once
            // the budget reaches zero the rest are kept whatever the policy says, so the drops
            // never push the count below 5. With 7 playable and budget 2, the first two policy
            // failures are dropped and any later failure is kept. The loop also stops at 5 kept,
            // so with no policy options set the trailing instrumentals are cut.
            if (keepByPolicy || budget == 0)
            {
                result.Add(arr);
                if (++kept5 == 5) break;
                continue;
            }

            budget--;
        }

        // keep vocals in place regardless of policy options
        foreach (Arrangement arr in kept)
        {
            if (!OptionModule.IsSome(ArrangementModule.pickInstrumental(arr)))
                result.Add(arr);
        }

        return ListModule.OfSeq(result);
    }

    private static int ArrangementMaxDifficulty(Instrumental inst)
    {
        InstrumentalArrangement ia = InstrumentalArrangement.Load(inst.XmlPath);
        // An arrangement with no phrases reports 0, the same as an arrangement without DD, so
        // RemoveNoDynamicDifficultyArrangements treats it as a removal candidate.
        return ia.Phrases.Count == 0 ? 0 : ia.Phrases.Max(p => p.MaxDifficulty);
    }

    private static Instrumental WithScrollSpeed(Instrumental i, double speed) =>
        new(i.Id, i.XmlPath, i.Name, i.RouteMask, i.Priority, speed,
            i.BassPicked, i.Tuning, i.TuningPitch, i.BaseTone, i.Tones,
            i.CustomAudio, i.ArrangementProperties, i.MasterId, i.PersistentId);

    private static DLCProject WithArrangements(DLCProject p, FSharpList<Arrangement> arrangements) =>
        new(p.Version, p.Author, p.DLCKey, p.ArtistName, p.JapaneseArtistName, p.JapaneseTitle,
            p.Title, p.AlbumName, p.Year, p.AlbumArtFile, p.AudioFile, p.AudioFileLength,
            p.AudioPreviewFile, p.AudioPreviewStartTime, p.PitchShift, p.IgnoredIssues,
            arrangements, p.Tones);

    private static DLCProject WithDlcKey(DLCProject p, string dlcKey) =>
        new(p.Version, p.Author, dlcKey, p.ArtistName, p.JapaneseArtistName, p.JapaneseTitle,
            p.Title, p.AlbumName, p.Year, p.AlbumArtFile, p.AudioFile, p.AudioFileLength,
            p.AudioPreviewFile, p.AudioPreviewStartTime, p.PitchShift, p.IgnoredIssues,
            p.Arrangements, p.Tones);

    private static void TryDelete(string path)
    {
        // Cleanup errors are swallowed so they never hide the failure that caused the cleanup.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Result of a build: the produced _p.psarc path and what the arrangement limit and
    /// DD steps did.
    /// </summary>
    internal sealed record BuildOutcome(
        string PsarcPath,
        int ArrangementsRemoved,
        bool DdGenerated,
        bool DdFlattened,
        int DdArrangementsGenerated = 0,
        int DdArrangementsTotal = 0);
}
