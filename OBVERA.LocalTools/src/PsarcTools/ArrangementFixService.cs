/*
 * Repairs arrangement data inside each song's PSARC package and returns one result per song. For
 * each song it opens an edit session and decodes every non-vocal SNG entry to an instrumental
 * arrangement for ArrangementFixer; only arrangements with fixes are re-encoded. It separately
 * loads arrangement XML entries and keeps only those that ApplyAllFixes changed. The replacement
 * streams, keyed by entry name, are swapped in by a single Edit call before the session is
 * committed. A failure in one song is recorded in that song's result, and the loop moves on to the
 * next song.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.IO;
using Rocksmith2014.Common;
using Rocksmith2014.Conversion;
using Rocksmith2014.PSARC;
using Rocksmith2014.SNG;
using Rocksmith2014.XML;

namespace OBVERA.LocalTools.PsarcTools;

/// <summary>
/// Service for fixing arrangement issues in Rocksmith CDLC files.
/// </summary>
public class ArrangementFixService
{
    private readonly ILoggingService _logger;
    private readonly PsarcExplorer _psarcExplorer;

    public ArrangementFixService(ILoggingService logger, PsarcExplorer psarcExplorer)
    {
        _logger = logger;
        _psarcExplorer = psarcExplorer;
    }

    /// <summary>
    /// Fixes all arrangements in the specified songs.
    /// </summary>
    /// <param name="songs">List of songs to fix.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <returns>List of results for each song.</returns>
    public async Task<List<SongFixResult>> FixSongsAsync(
        List<Song> songs,
        IProgress<int>? progress = null)
    {
        // Results keep input order, including songs that failed.
        var results = new List<SongFixResult>();
        int processed = 0;

        foreach (var song in songs)
        {
            var songName = $"{song.ArtistName} - {song.Title}";
            try
            {
                if (!File.Exists(song.FilePath))
                {
                    results.Add(new SongFixResult(songName, 0, [], "File not found"));
                    continue;
                }

                // The platform comes from the package file name and is used for both reading and
                // writing SNG data, so re-encoded entries use the same platform as the package.
                var platform = PlatformModule.fromPackageFileName(song.FilePath);
                var editOptions = new EditOptions(EditMode.InMemory, true);
                await using var session = PsarcEditSession.Begin(song.FilePath);
                var psarc = session.Psarc;
                var fileAttributes = await _psarcExplorer.GetFileAttributesListAsync(psarc);
                var allFixes = new List<ArrangementFixer.FixResult>();

                // Pre-compute replacement memory streams outside the Edit callback.
                var sngPlans = new Dictionary<string, MemoryStream>();
                // Any path containing "vocals" is skipped, because only instrumental arrangements
                // go through FixInstrumental.
                foreach (string sngFile in psarc.Manifest.FilterFilesWithExtension("sng"))
                {
                    if (sngFile.Contains("vocals")) continue;
                    SNG sng;
                    await using (RecyclableMemoryStream sngStream = await psarc.GetEntryStream(sngFile))
                    {
                        sng = await FSharpAsync.StartAsTask(SNGModule.fromStream(sngStream, platform), null, null);
                    }
                    // The attributes matched to this SNG entry are passed to sngToXml with the
                    // decoded SNG.
                    var (instrumental, fixes) = ArrangementFixer.FixInstrumental(
                        ConvertInstrumental.sngToXml(_psarcExplorer.GetAttributesForGivenSng(fileAttributes, sngFile), sng));
                    if (fixes.Count > 0)
                    {
                        SNG converted = ConvertInstrumental.xmlToSng(instrumental);
                        // This pooled stream is not disposed here, because it must stay readable
                        // until Edit consumes it. Rewinding to position 0 lets the writer read it
                        // from the start.
                        MemoryStream ms = MemoryStreamPool.Default.GetStream();
                        await FSharpAsync.StartAsTask(SNGModule.savePacked(ms, platform, converted), null, null);
                        ms.Position = 0;
                        sngPlans[sngFile] = ms;
                        allFixes.AddRange(fixes);
                    }
                }

                var xmlPlans = new Dictionary<string, MemoryStream>();
                foreach (string xmlFile in psarc.Manifest)
                {
                    // These path checks are case-sensitive. For example, "songs/arr/x_lead.xml" is
                    // kept, while "songs/arr/x_showlights.xml" and any vocals file are skipped.
                    if (!xmlFile.StartsWith("songs/arr/") || !xmlFile.EndsWith(".xml") ||
                        xmlFile.Contains("showlights") || xmlFile.Contains("vocals")) continue;
                    await using RecyclableMemoryStream xmlStream = await psarc.GetEntryStream(xmlFile);
                    var doc = XDocument.Load(xmlStream);
                    // The document is saved only when ApplyAllFixes reports something. Its
                    // individual fix results are dropped here and replaced by the summary entry
                    // below.
                    if (ArrangementFixer.ApplyAllFixes(doc).Count == 0) continue;
                    var outStream = MemoryStreamPool.Default.GetStream();
                    doc.Save(outStream);
                    outStream.Position = 0;
                    xmlPlans[xmlFile] = outStream;
                }

                if (xmlPlans.Count > 0)
                {
                    // One summary entry counts changed XML files, not individual fixes. For
                    // example, SNG fixes totalling 3 plus 2 changed XML files give a totalFixes
                    // value of 5.
                    allFixes.Add(new ArrangementFixer.FixResult(
                        "SyncArrangementXml",
                        xmlPlans.Count,
                        $"Updated {xmlPlans.Count} XML file(s)"));
                }

                // When nothing changed, the package is neither edited nor committed.
                if (sngPlans.Count > 0 || xmlPlans.Count > 0)
                {
                    // Each entry is checked against the SNG replacements first, then the XML
                    // replacements; entries with no replacement pass through unchanged. Keys are
                    // the exact manifest names, so a name must match exactly to be replaced.
                    await psarc.Edit(editOptions, FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>>.FromConverter(files =>
                        ListModule.OfSeq(files.Select(file =>
                            sngPlans.TryGetValue(file.Name, out var replacementStream)
                                ? new NamedEntry(file.Name, replacementStream)
                                : xmlPlans.TryGetValue(file.Name, out var xmlReplacement)
                                    ? new NamedEntry(file.Name, xmlReplacement)
                                    : file))));
                    // Commit is only reached after Edit returns. An exception jumps to the catch
                    // block without committing.
                    session.Commit();
                }

                int totalFixes = allFixes.Sum(f => f.Count);

                results.Add(new SongFixResult(songName, totalFixes, allFixes));
                if (totalFixes > 0)
                    _logger.Log(LogLevel.Information, $"Fixed {totalFixes} issues in: {songName}");
            }
            catch (Exception ex)
            {
                // The message returned by SongToolFailure.Log becomes the result's Error, with a
                // fix count of 0.
                string safeError = SongToolFailure.Log(_logger, "Arrangement fix", songName, song.FilePath, ex);
                results.Add(new SongFixResult(songName, 0, [], safeError));
            }

            // Reports how many songs have been handled so far, for example 3 after the third song.
            progress?.Report(++processed);
        }

        return results;
    }

    /// <summary>
    /// Error is null on success.
    /// </summary>
    public record SongFixResult(string SongName, int FixCount, List<ArrangementFixer.FixResult> Fixes, string? Error = null);
}
