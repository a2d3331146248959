using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.PsarcTools;
using Microsoft.Extensions.Logging;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OBVERA.LocalTools
{
    /// <summary>
    /// Rewrites the cent offset in each user-made song package's manifests so every non-vocal
    /// arrangement plays at a target pitch; official and pack content is never touched.
    /// </summary>
    public class PitchShiftService
    {
        private readonly ILoggingService _logger;
        private readonly PsarcExplorer _psarcExplorer;

        public PitchShiftService(ILoggingService logger, PsarcExplorer psarcExplorer)
        {
            _logger = logger;
            _psarcExplorer = psarcExplorer;
        }

        public async Task<PitchShiftResult> PitchShiftSongAsync(
            Song song,
            PitchShiftMode mode,
            bool overwrite,
            CancellationToken ct = default)
        {
            var res = new PitchShiftResult { Song = song };

            try
            {
                // Official and pack files are skipped before the archive is opened, so they are
                // never read or rewritten.
                if (song.IsOfficialDlc || song.IsSongPack || song.IsRsCompPack)
                {
                    res.Skipped = true;
                    res.Message = "Skipped (official/pack)";
                    return res;
                }

                var opts = new EditOptions(EditMode.InMemory, true);
                bool modified = false;

                await using (var session = PsarcEditSession.Begin(song.FilePath))
                {
                    // Update manifest JSONs
                    await PsarcEditor.EditFiles(
                        session.Psarc,
                        opts,
                        file => PsarcEntryNames.IsManifest(file.Name),
                        file =>
                        {
                            // The edit callback is synchronous, so the manifest parse is awaited
                            // by blocking on Result.
                            var manifest = ManifestModule.fromJsonStream(file.Data).Result;
                            foreach (var entry in manifest.Entries.Values)
                            {
                                // Vocals have no string tuning to shift.
                                if (entry.Attributes.ArrangementName == "Vocals") continue;

                                var tuningOpt = entry.Attributes.Tuning;
                                if (tuningOpt == null) continue;

                                var tuning = tuningOpt.Value.ToArray();
                                // The lowest string offset sets the shift, e.g. tuning all -2 with
                                // Auto on a standard layout gives 0 - (-2) = 2 semitones, a 200
                                // cent offset.
                                var minStr = tuning.Min();
                                // Read but never used in the calculation; any existing offset is
                                // replaced, not added to.
                                var centOffset = entry.Attributes.CentOffset ?? 0;

                                // Calculate semitone adjustment
                                int targetSemiAdj = mode switch
                                {
                                    PitchShiftMode.ForceEStandard => 0,
                                    PitchShiftMode.ForceDropD => IsDropTuning(tuning) ? -2 : 0,
                                    PitchShiftMode.Auto => IsDropTuning(tuning) ? -2 : 0,
                                    _ => 0
                                };

                                int semitoneDiff = targetSemiAdj - minStr;
                                
                                // Only apply if needed or overwrite is set
                                if (semitoneDiff != 0 || overwrite)
                                {
                                    float cents = semitoneDiff * 100.0f;
                                    entry.Attributes.CentOffset = cents;
                                    modified = true;
                                }
                            }
                            // Every manifest is re-serialized even when no entry changed; only the
                            // commit below decides whether anything is saved.
                            return new NamedEntry(file.Name, PsarcEditor.MakeManifestData(manifest));
                        });

                    // Without a commit the session is disposed and the file on disk stays as it
                    // was.
                    if (modified)
                    {
                        session.Commit();
                    }
                }

                if (modified)
                {
                    _logger.Log(LogLevel.Information, $"Pitch shift: {song.ArtistName} - {song.Title} (Mode: {mode})");
                    res.Success = true;
                    res.Message = $"Pitch shifted ({mode})";
                }
                else
                {
                    res.Skipped = true;
                    res.Message = "Already at target pitch";
                }
            }
            catch (Exception ex)
            {
                // Clears any partial state so exactly one of success, skip or failure is reported.
                res.Success = false;
                res.Skipped = false;
                res.Failed = true;
                res.Message = SongToolFailure.Log(_logger, "Pitch shift", song.Title.Value, song.FilePath, ex);
            }

            return res;
        }

        public async Task<List<PitchShiftResult>> PitchShiftSongsAsync(
            List<Song> songs,
            PitchShiftMode mode,
            bool overwrite,
            IProgress<FileOperationProgress>? progress = null,
            CancellationToken ct = default)
        {
            var results = new List<PitchShiftResult>();
            var progressData = new FileOperationProgress { Total = songs.Count };

            foreach (var song in songs)
            {
                // Cancellation is checked only between songs; a song already in progress runs to
                // completion.
                if (ct.IsCancellationRequested) break;

                var res = await PitchShiftSongAsync(song, mode, overwrite, ct);
                results.Add(res);
                
                // The same progress object is reported each time, so receivers see its latest
                // counts rather than a snapshot.
                progressData.IncrementProcessed(1);
                if (res.Skipped) progressData.IncrementSkipped();
                if (res.Failed) progressData.IncrementFailed();
                
                progress?.Report(progressData);
            }

            return results;
        }

        private static bool IsDropTuning(short[] tuning)
        {
            // Fewer than six strings is never treated as a drop tuning, so such arrangements are
            // shifted to offset 0.
            return tuning.Length >= 6 && TuningCategory.Classify(tuning, false) == TuningFamily.Drop;
        }
    }
}
