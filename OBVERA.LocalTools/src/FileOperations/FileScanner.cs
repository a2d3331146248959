using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Analysis;
using OBVERA.LocalTools.PsarcTools;

namespace OBVERA.LocalTools.FileOperations
{
    public class FileScanner
    {
        private readonly ILoggingService logger;
        private readonly AppSettings appSettings;
        private readonly PsarcExplorer psarcExplorer;
        private readonly SharedData sharedData;

        private List<Song> _scannerSongCollection;
        private Stopwatch _counterStopwatch;
        //  One stat call per file for the whole scan, reused by both the cache check and the
        //  no-songs ignore list instead of each doing its own.
        private readonly ConcurrentDictionary<string, (long Size, DateTime Modified)> _fileMetadata =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loaded on the first parse and kept for the life of this scanner. Changing
        /// NoSongFilesPath after that has no effect.
        /// </summary>
        private NoSongFiles _noSongFiles;

        //  Which PSARCs hold no loadable songs.
        internal string NoSongFilesPath { get; set; } = "";

        public FileScanner(ILoggingService logger, AppSettings appSettings, PsarcExplorer psarcExplorer, SharedData sharedData)
        {
            this.logger = logger;
            this.appSettings = appSettings;
            this.psarcExplorer = psarcExplorer;
            this.sharedData = sharedData;
            _scannerSongCollection = new List<Song>();
            _counterStopwatch = new Stopwatch();
        }

        //  Size and date of the file as listed in this scan, falling back to disk for a file
        //  the listing did not see.
        private (long Size, DateTime Modified) MetadataFor(string filePath) =>
            _fileMetadata.TryGetValue(filePath, out var known)
                ? known :
                  new FileInfo(filePath) is { Length: var size, LastWriteTime: var modified }
                      ? (size, modified)
                      : (0, default);

        public List<string> FilesList(string filePath, bool includeCustomPacks = false)
        {
            ArgumentException.ThrowIfNullOrEmpty(filePath);

            using var scan = sharedData.BeginScan();

            //  Never leaves the filesystem we were pointed at: a reparse point may lead
            //  anywhere, possibly back into the tree being walked. A directory we cannot read
            //  is skipped rather than aborting the scan.
            var enumOptions = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true
            };
            // Sizes and dates from an earlier scan are dropped. A path not listed this time is
            // read from disk instead.
            _fileMetadata.Clear();

            //  The listing already hands back each file's size and modified time; they are
            //  kept by path for the cache check and the no-songs list.
            List<string> FilesIn(string dir)
            {
                var dirInfo = new DirectoryInfo(dir);
                return dirInfo.EnumerateFiles($"*{appSettings.EnabledExtension}", enumOptions)
                    .Concat(dirInfo.EnumerateFiles($"*{appSettings.DisabledExtension}", enumOptions))
                    .Where(fi => !fi.FullName.Contains("rs1compatibility", StringComparison.OrdinalIgnoreCase)
                        && (includeCustomPacks || !Constants.IsSongPackPath(fi.FullName)))
                    .Select(fi =>
                    {
                        // When roots overlap, the same path is written twice with the same values;
                        // the dictionary is safe for that.
                        _fileMetadata[fi.FullName] = (fi.Length, fi.LastWriteTime);
                        return fi.FullName;
                    })
                    .ToList();
            }

            //  A folder that does not exist is not an error: log it and take whatever the
            //  extra folders give.
            List<string> filesList;
            if (Directory.Exists(filePath))
            {
                filesList = FilesIn(filePath);
            }
            else
            {
                logger.Log(LogLevel.Warning, $"Song folder not found: {filePath}");
                filesList = [];
            }

            //  Additional folders, each walked from its dlc subfolder when it has one, unless
            //  that is the folder already walked above.
            foreach (var extra in appSettings.AdditionalDlcDirectories)
            {
                // Empty entries and folders that do not exist are skipped without a warning.
                if (string.IsNullOrWhiteSpace(extra) || !Directory.Exists(extra))
                    continue;

                var extraDlc = Directory.Exists(Path.Combine(extra, "dlc"))
                                ? Path.Combine(extra, "dlc")
                                : extra;
                // Both sides are turned into full paths without a trailing separator, so "dlc" and
                // "dlc\" count as the same folder.
                if (string.Equals(Path.GetFullPath(extraDlc).TrimEnd(Path.DirectorySeparatorChar),
                                  Path.GetFullPath(filePath).TrimEnd(Path.DirectorySeparatorChar),
                                  StringComparison.OrdinalIgnoreCase))
                    continue;

                // A failure in an extra folder is logged and skipped. A failure in the main folder
                // is not caught here and ends the call.
                try { filesList.AddRange(FilesIn(extraDlc)); }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Warning, $"Could not scan additional directory '{extra}': {ex.Message}");
                }
            }

            //  Overlapping roots list a file twice. Comparing full paths instead of plain
            //  strings: the two may be written differently.
            return filesList
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        //  Detector instance shared across scans.
        private static readonly SongIssueDetector IssueDetector = new();

        public async Task ParseSongs(RangeObservableCollection<Song> songs, List<string> filesList, IProgress<FileOperationProgress> progress, CancellationToken ct = default, IReadOnlyList<Song>? existingSongs = null)
        {
            using var scan = sharedData.BeginScan();
            {
                logger.Log($"Raw songs count: {filesList.Count}");
                // An empty listing returns before anything is removed, so cached rows stay
                // untouched.
                if (filesList.Count == 0)
                    return;

                // A cache passed in is used in place of the shown list. The working copy is a
                // separate list, so removing rows from it leaves the source untouched.
                _scannerSongCollection = existingSongs?.ToList() ?? songs.ToList();

                //  How many distinct files the cache holds, to judge below whether it matched.
                int cachedFiles = _scannerSongCollection.Select(s => s.FilePath)
                                                        .Where(p => !string.IsNullOrEmpty(p))
                                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                                        .Count();

                // This snapshot of what is shown is taken before any removal. It decides which
                // cached rows still need adding.
                var present = songs.ToHashSet();

                _counterStopwatch = new Stopwatch();
                _counterStopwatch.Restart();
                var oldCount = _scannerSongCollection.Count;

                var filesSet = new HashSet<string>(filesList, StringComparer.OrdinalIgnoreCase);

                // A row counts as missing only when its file is absent from this listing and also
                // gone from disk. Only these rows are taken out of the shown list here.
                var missingFiles = _scannerSongCollection.Where(sd => !filesSet.Contains(sd.FilePath) && !File.Exists(sd.FilePath)).ToHashSet();
                if (missingFiles.Count > 0)
                {
                    _scannerSongCollection.RemoveAll(missingFiles.Contains);
                    //  songs is touched on the UI thread once rather than once per song.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => songs.RemoveRange(missingFiles));
                }

                // This also drops rows whose file still exists but was left out of this listing,
                // for example by the extension filter or the custom-pack rule. It drops them from
                // the working copy only; the shown list keeps them.
                _scannerSongCollection.RemoveAll(sd => !filesSet.Contains(sd.FilePath));

                //  A file and DLC key pair should be unique: keep the first row.
                {
                    var duplicateGroups = _scannerSongCollection.GroupBy(x => new { x.FilePath, x.DlcKey }).Where(group => group.Count() > 1).ToList();
                    if (duplicateGroups.Count > 0)
                    {
                        var toRemove = duplicateGroups.SelectMany(g => g.Skip(1)).ToHashSet();
                        _scannerSongCollection.RemoveAll(toRemove.Contains);
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => songs.RemoveRange(toRemove));
                    }
                }

                // The working copy only shrinks above, so this is the number of rows dropped. For
                // example, 1200 rows before and 1180 after gives 20.
                var tempCounter = Math.Abs(_scannerSongCollection.Count - oldCount);
                if (tempCounter > 0)
                {
                    logger.Log($"Removed ({tempCounter}) obsolete songs/inlays from songsInfo.json ...");
                }

                var progressReport = new FileOperationProgress { Total = filesList.Count };

                //  How many files the cache let us skip versus how many we read.
                int cacheHits = 0,
                    changedOnDisk = 0,
                    incompleteCache = 0,
                    notInCache = 0,
                    formatChanged = 0,
                    knownNoSongs = 0;

                //  A PSARC holding no songs is recorded so it is not parsed again while it
                //  stays unchanged.
                var noSongFiles = _noSongFiles ??= NoSongFiles.Load(
                    NoSongFilesPath.Length > 0 ? NoSongFilesPath : Path.Combine(Constants.WorkFolder, "noSongFiles.json"),
                    logger);

                //  A cache written by another version is re-read in full.
                var cachedVersion = sharedData.LoadedSongCollectionVersion;
                // Only "0" and "0.1.4" count as matching this build. Any other stored version,
                // including an empty one, forces every cached file to be parsed again.
                var reparseAll = cachedVersion != "0" && cachedVersion != "0.1.4";
                if (reparseAll)
                {
                    logger.Log(LogLevel.Information,
                        $"Song cache is version {cachedVersion}, this build uses 0.1.4: re-reading every song.");
                }

                //  Index existing songs by file path so each file checks only its own rows
                //  instead of rescanning the whole collection (quadratic on 1000+ collections).
                var songLookupByFile = new Dictionary<string, List<Song>>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in _scannerSongCollection)
                {
                    if (!songLookupByFile.TryGetValue(s.FilePath, out var bucket))
                    {
                        bucket = [];
                        songLookupByFile[s.FilePath] = bucket;
                    }
                    bucket.Add(s);
                }

                // A MultiThread setting of 0 processes files one at a time. Any other value uses
                // one worker per processor.
                var parallelism = appSettings.MultiThread == 0 ? 1 : Environment.ProcessorCount;
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct };

                long lastReportMs = 0;

                //  Songs are handed to the UI in batches of this size.
                const int BatchSize = 250;
                var pendingSongs = new List<Song>(BatchSize);
                var pendingRemovals = new List<Song>();
                var pendingLock = new object();

                //  The no-songs list is saved even when the scan is cancelled or fails.
                try
                {
                    await Parallel.ForEachAsync(filesList, parallelOptions, async (filePath, ctInner) =>
                    {
                        // A cancelled scan stops before it starts the next file. The finally block
                        // below still saves the no-songs list.
                        ctInner.ThrowIfCancellationRequested();
                        try
                        {
                            //  Reuse the cached rows when the file's size and date match and
                            //  every row has note data; otherwise parse the file. A cache from
                            //  another version is always parsed again.
                            bool doParse = true;
                            bool knownNoSong = false;
                            bool reparsedExisting = false;
                            //  Only the rows a parse may replace. None when there are none.
                            List<Song>? existing = null;

                            if (songLookupByFile.TryGetValue(filePath, out var cachedRows) && cachedRows.Count > 0)
                            {
                                existing = cachedRows;
                                var meta   = MetadataFor(filePath);
                                // Only the first row is compared, so all rows of one file are
                                // expected to carry the same size and date. The date must match
                                // exactly, to the tick.
                                var sameFile = meta.Size == existing[0].FileSize && meta.Modified == existing[0].FileDate;
                                var complete = existing.All(s =>
                                {
                                    // Vocals arrangements carry no note data, so they are left
                                    // out. A song whose only arrangements are vocals counts as
                                    // complete.
                                    var named = s.Arrangements.Where(a => !(a.ArrangementName?.Contains("Vocals", StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
                                    return named.Count == 0 || named.Any(a => a.NoteCount.HasValue || a.ChordCount.HasValue);
                                });
                                // A file whose size or date changed, or whose cache entry is
                                // incomplete, is parsed anyway and counted under that reason
                                // instead.
                                if (sameFile && complete && reparseAll)
                                {
                                    doParse = true;
                                    Interlocked.Increment(ref formatChanged);
                                    reparsedExisting = true;
                                }
                                else if (sameFile && complete)
                                {
                                    doParse = false;
                                    Interlocked.Increment(ref cacheHits);
                                    foreach (var s in existing)
                                        s.DateAdded ??= s.FileDate;
                                }
                                else if (!sameFile)
                                    Interlocked.Increment(ref changedOnDisk);
                                else
                                    Interlocked.Increment(ref incompleteCache);
                            }
                            else if (noSongFiles.IsUnchanged(filePath, MetadataFor(filePath)))
                            {
                                //  This PSARC holds no songs: skip it without opening it.
                                doParse = false;
                                knownNoSong = true;
                                Interlocked.Increment(ref knownNoSongs);
                            }
                            else
                            {
                                Interlocked.Increment(ref notInCache);
                            }

                            if (doParse)
                            {
                                // progressReport is shared by all workers. The file name shown is
                                // whichever worker wrote last.
                                progressReport.CurrentFile = Path.GetFileName(filePath);
                                var tempSongs = await psarcExplorer.ParseFile(filePath);

                                if (tempSongs != null && tempSongs.Count > 0)
                                {
                                    // Official DLC is dropped here. A package holding only
                                    // official songs ends up with zero songs and is then recorded
                                    // in the no-songs list.
                                    tempSongs = tempSongs.Where(s => !s.IsOfficialDlc).ToList();
                                }

                                // Null means the parse failed. An empty list means the package
                                // parsed but held nothing usable.
                                if (tempSongs == null)
                                {
                                    //  The parse failed: while the file is still there, its cached
                                    //  rows are kept.
                                    if (existing != null && File.Exists(filePath))
                                    {
                                        logger.Log(LogLevel.Warning, $"Could not re-parse, keeping cached row(s): {filePath}");
                                        progressReport.IncrementFailed();

                                        // Rows already shown are not added again. This happens
                                        // only when a separate cache was passed in; otherwise the
                                        // rows came from the shown list itself.
                                        var keep = existing.Where(s => !present.Contains(s)).ToList();
                                        if (existingSongs != null && keep.Count > 0)
                                        {
                                            lock (pendingLock)
                                            {
                                                pendingSongs.AddRange(keep);
                                                if (pendingSongs.Count >= BatchSize)
                                                {
                                                    FlushPending();
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (existing != null)
                                        {
                                            // The parse failed and either the file is gone or it
                                            // had no cached rows. Any cached rows are queued for
                                            // removal.
                                            lock (pendingLock) { pendingRemovals.AddRange(existing); }
                                        }
                                        progressReport.IncrementSkipped();
                                    }
                                }
                                else if (tempSongs.Count == 0)
                                {
                                    // The current size and date are recorded, so the next scan
                                    // skips this file until either one changes.
                                    noSongFiles.Add(filePath, MetadataFor(filePath));
                                    if (existing != null)
                                    {
                                        lock (pendingLock) { pendingRemovals.AddRange(existing); }
                                    }
                                    progressReport.IncrementSkipped();
                                }
                                else
                                {
                                    // The package holds songs again, so its no-songs entry is
                                    // dropped.
                                    noSongFiles.Remove(filePath);

                                    //  A song already known keeps the date it was first added; a
                                    //  cache from another version also keeps the state a parse
                                    //  cannot restore.
                                    foreach (var song in tempSongs)
                                    {
                                        // cachedRows is null when the file had no cached rows, and
                                        // then every song counts as new. Matching by DLC key comes
                                        // first; failing that, any row of the same file supplies
                                        // the state.
                                        var knownState = cachedRows?.FirstOrDefault(c => c.DlcKey == song.DlcKey)
                                                         ?? cachedRows?.FirstOrDefault(c => string.Equals(c.FilePath, song.FilePath, StringComparison.OrdinalIgnoreCase));
                                        // The first date added is kept across re-parses. A cached
                                        // row without one falls back to its file date, and a new
                                        // song takes the current time.
                                        song.DateAdded = knownState?.DateAdded ?? knownState?.FileDate ?? DateTime.Now;
                                        if (reparsedExisting && knownState != null)
                                            CarryOverUnparsedState(song, knownState);
                                    }
                                    progressReport.IncrementProcessed(1);

                                    lock (pendingLock)
                                    {
                                        // Removals and additions for one file are queued under the
                                        // same lock, so one flush never carries only half of a
                                        // replacement.
                                        if (existing != null) pendingRemovals.AddRange(existing);
                                        pendingSongs.AddRange(tempSongs);
                                        if (pendingSongs.Count >= BatchSize) FlushPending();
                                    }
                                }
                            }
                            else
                            {
                                if (knownNoSong)
                                {
                                    progressReport.IncrementSkipped();
                                }
                                else
                                {
                                    progressReport.IncrementProcessed(1);

                                    //  Cached rows not yet in the list are added to it.
                                    var notPresent = cachedRows?
                                        .Where(c => !present.Contains(c))
                                        .ToList();

                                    if (existingSongs != null && notPresent != null
                                        && notPresent.Count > 0)
                                    {
                                        lock (pendingLock)
                                        {
                                            pendingSongs.AddRange(notPresent);
                                            if (pendingSongs.Count >= BatchSize) FlushPending();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // One bad file is counted as failed and does not stop the other
                            // workers.
                            logger.Log(LogLevel.Error, $"Failed to parse {filePath}: {ex}");
                            progressReport.IncrementFailed();
                        }

                        // Progress is reported at most once per 200 ms. The compare-exchange lets
                        // only one worker claim each window; the others skip their report rather
                        // than wait.
                        long now = Environment.TickCount64;
                        long prev = Interlocked.Read(ref lastReportMs);
                        if (now - prev >= 200 && Interlocked.CompareExchange(ref lastReportMs, now, prev) == prev)
                        {
                            progress.Report(progressReport);
                        }
                    });
                }
                finally
                {
                    // The current listing is passed so the saved list can be judged against the
                    // files that exist now. This runs on cancellation or failure too, so packages
                    // already found empty are not parsed again.
                    noSongFiles.SaveIfChanged(filesList.ToHashSet(StringComparer.OrdinalIgnoreCase), logger);
                }

                //  Push what is left, then report the final progress.
                FlushPending();
                progress.Report(progressReport);

                _counterStopwatch.Stop();
                logger.Log($"Processed {progressReport.Processed} songs in {_counterStopwatch.Elapsed.TotalSeconds:0.00}s");

                // Files known to hold no songs are not counted as parsed.
                int parsedFiles = changedOnDisk + incompleteCache + notInCache + formatChanged;
                logger.Log($"Scan cache: {cacheHits} hit, {parsedFiles} parsed " +
                           $"({changedOnDisk} changed on disk, {incompleteCache} incomplete cache entry, " +
                           $"{notInCache} not cached, {formatChanged} older cache format); " +
                           $"{knownNoSongs} skipped, known to hold no loadable songs");

                //  A cache that matches almost nothing re-reads every song on every scan.
                if (cachedFiles == 0)
                {
                    if (parsedFiles > 0)
                        logger.Log($"No song cache to reuse; read all {parsedFiles} files.");
                }
                else if (parsedFiles > 0 && changedOnDisk == 0 && cacheHits == 0 && formatChanged == 0
                         && parsedFiles * 2 >= cachedFiles)
                {
                    logger.Log(LogLevel.Warning,
                        $"The song cache held {cachedFiles} files but none matched ({notInCache} not cached, {incompleteCache} incomplete), so all {parsedFiles} were re-read. Did the dlc folder move?");
                }

                //  Hands the pending additions and removals to the UI thread in one go.
                void FlushPending()
                {
                    List<Song>? toRemove;
                    List<Song>? toAdd;
                    lock (pendingLock)
                    {
                        // An empty flush posts nothing to the UI thread.
                        if (pendingSongs.Count == 0 && pendingRemovals.Count == 0) return;
                        toAdd = pendingSongs.Count > 0 ? pendingSongs.ToList() : null;
                        toRemove = pendingRemovals.Count > 0 ? pendingRemovals.ToList() : null;
                        pendingSongs.Clear();
                        pendingRemovals.Clear();
                    }
                    // Each flush sends one combined change, so the shown list updates once per
                    // batch instead of once per song.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        songs.ApplyRange(toRemove, toAdd));
                }
            }
        }

        /// <summary>
        /// Copies to a freshly parsed song the state that parsing a package cannot produce.
        /// </summary>
        internal static void CarryOverUnparsedState(Song fresh, Song cached)
        {
            //  `fresh` is from the latest re-parse; `cached` is the prior scan's entry.
            fresh.IgnoredIssues  = new HashSet<string>(cached.IgnoredIssues);
            fresh.AudioCache     = cached.AudioCache;
            fresh.Tagged         = cached.Tagged;
            fresh.RepairStatus   = cached.RepairStatus;
            fresh.IgnitionId      = cached.IgnitionId;
            fresh.IgnitionVersion = cached.IgnitionVersion;
            fresh.LeadingSilence  = cached.LeadingSilence;
            fresh.FirstNoteTime   = cached.FirstNoteTime;
            //  The issue rows are rebuilt from these values by the detector.
            if (fresh.LeadingSilence.HasValue || fresh.FirstNoteTime.HasValue)
                IssueDetector.Detect(fresh);
        }
    }
}
