/*
 * Takes downloaded .psarc paths, filters them, and tracks each one as a Job keyed by its full path
 * in _jobs under _sync, while a matching InboxItem is shown in Items. Every processing step is
 * posted to a single-reader channel, and the one WorkerAsync loop started by the constructor
 * drains it, so steps run one at a time in the order they were posted. Changes to an item go
 * through Update and Dispatch and then raise ItemChanged. A file ends up in the dlc folder (or a
 * template subfolder under it), in the archive, duplicates or quarantine folder, or stays where it
 * is until ResolveAsync answers its question. Release removes the job from _jobs, and only then
 * can the same path be enqueued again.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.LocalTools.FileOperations;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Rocksmith2014.PSARC;
using DialogHostAvalonia;

namespace OBVERA.LocalTools.Inbox;

/// <summary>
/// Works on each downloaded *.psarc put on its queue: check it, repair it, put it in the dlc folder.
///
/// A file that can't be read is quarantined or left where it is. A conflict never results in an
/// overwrite on its own: the file waits for a decision.
///
/// Progress is published through <see cref="Dispatch"/>.
/// </summary>
public sealed partial class DownloadsInboxService : IDisposable
{
    /// <summary>
    /// Accepts refuses any file whose name starts with this prefix, ignoring case.
    /// </summary>
    internal const string BuildTempPrefix = "__cfsmbuild_";

    /// <summary>
    /// This class changes Items only inside Dispatch (Enqueue, Retry, ClearFinished,
    /// PruneOldItems), so a host that marshals Dispatch to the UI thread sees every change there.
    /// </summary>
    public ObservableCollection<InboxItem> Items { get; } = new();

    /// <summary>
    /// Raised once for each accepted path, right after its item is added to Items.
    /// </summary>
    public event Action<InboxItem>? ItemAdded;
    /// <summary>
    /// Raised after every change made through Update, on the thread Dispatch runs on.
    /// </summary>
    public event Action<InboxItem>? ItemChanged;

    /// <summary>
    /// Runs an action on the thread the UI reads from. The default runs it inline, which is right for
    /// tests and for a host where the service is created on the UI thread.
    /// </summary>
    public Action<Action> Dispatch { get; set; } = a => a();

    /// <summary>How long to wait for a file to become readable (browsers keep them write-locked).</summary>
    public TimeSpan FileReadyTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long to wait before a file that could not be read is checked once more.</summary>
    internal TimeSpan UnreadableRecheckDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long to wait for a file's size to hold steady, and how long it must hold steady once seen.
    /// </summary>
    internal TimeSpan StableSizeTimeout { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Also sets the polling interval in WaitForStableSizeAsync: a third of this window, clamped to
    /// 50–1000 ms, so the default of 3 s polls every 1000 ms.
    /// </summary>
    internal TimeSpan StableSizeWindow { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Read on each use, so a settings change applies to the next step that reads it.
    /// </summary>
    InboxSettings Settings => _appSettings.Inbox;

    readonly ILoggingService _logger;
    readonly AppSettings _appSettings;
    readonly SharedData _sharedData;
    readonly IMessenger _messenger;
    readonly IInboxRepairer _repairer;
    readonly IInboxSongReader _reader;

    /// <summary>
    /// Each entry is one step for WorkerAsync, the only reader, to run. Because the channel is
    /// unbounded, Post's TryWrite succeeds until Dispose completes the writer.
    /// </summary>
    readonly Channel<Func<CancellationToken, Task>> _work = Channel.CreateUnbounded<Func<CancellationToken, Task>>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Its token goes to every work item, and Dispose cancels it.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Active jobs keyed by full path, ignoring case. While an entry exists, Accepts and Enqueue
    /// refuse that path, until Release or Retry removes it.
    /// </summary>
    readonly Dictionary<string, Job> _jobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _jobs and _held. It is held only around dictionary and set access, never across an
    /// await or a Dispatch call.
    /// </summary>
    readonly Lock _sync = new();
    /// <summary>
    /// Paths listed here are never accepted. Hold adds entries and nothing here removes them.
    /// </summary>
    readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);

    private readonly InboxFolders _folders;

    public DownloadsInboxService(ILoggingService logger, AppSettings appSettings, SharedData sharedData,
        IMessenger messenger, IInboxRepairer repairer, IInboxSongReader reader,
        InboxFolders? folders = null)
    {
        _logger = logger;
        _appSettings = appSettings;
        _sharedData = sharedData;
        _messenger = messenger;
        _repairer = repairer;
        _reader = reader;
        _folders = folders ?? new InboxFolders();
        // The worker runs for the service's lifetime. It catches its own errors, so the discarded
        // task is not observed.
        _ = Task.Run(() => WorkerAsync(_cts.Token));
    }

    /// <summary>Adds a downloaded file to the inbox queue. Null when it isn't one to take.</summary>
    public InboxItem? Enqueue(string path)
    {
        // Accepts already refuses paths that are queued or held. The same check is repeated under
        // the lock below because another caller may enqueue the path in between.
        if (!Accepts(path)) return null;
        // The full path is the job key, so relative and absolute spellings of one file share a
        // single job.
        var full = Path.GetFullPath(path);
        if (!File.Exists(full)) return null;

        Job job;
        lock (_sync)
        {
            if (_jobs.ContainsKey(full)) return null;
            // SongName starts as the file name, since nothing has been read from the archive yet.
            var item = new InboxItem { FileName = Path.GetFileName(full), SongName = Path.GetFileName(full), SourcePath = full };
            job = new Job(item, full);
            _jobs[full] = job;
        }

        // Pruning and adding happen in one dispatched action, so yesterday's finished items are
        // dropped before the new one appears.
        Dispatch(() =>
        {
            PruneOldItems();
            Items.Add(job.Item);
            ItemAdded?.Invoke(job.Item);
        });
        // The job's processing runs on the worker after any steps posted earlier.
        Post(ct => RunNewAsync(job, ct));
        return job.Item;
    }

    /// <summary>Queues every *.psarc in the monitored folders, or in the given one, right now.</summary>
    public Task<int> ProcessFolderNowAsync(string? folder = null) => Task.Run(() =>
    {
        // ToList takes a snapshot of the monitored folders for this run.
        var folders = folder is null ? _appSettings.MonitoredFolders.ToList() : new List<string> { folder };
        var queued = 0;
        // Folders that don't exist are skipped silently.
        foreach (var f in folders.Where(Directory.Exists))
        {
            IEnumerable<string> files;
            // ToList forces the whole recursive walk inside the try, so access errors met while
            // walking are caught and logged here rather than in the loop below.
            try { files = Directory.EnumerateFiles(f, "*.psarc", SearchOption.AllDirectories).ToList(); }
            catch (Exception ex) { _logger.Log(LogLevel.Warning, $"Inbox: can't read {f}: {ex.Message}"); continue; }
            foreach (var file in files)
                if (Enqueue(file) is not null) queued++;
        }
        _logger.Log(LogLevel.Information, $"Inbox: queued {queued} file(s) from the downloads folder.");
        return queued;
    });

    /// <summary>Applies the user's answer to a file that needs a decision.</summary>
    public Task<bool> ResolveAsync(InboxItem item, InboxDecision decision)
    {
        Job? job;
        // The item is matched by reference. A released item has no job left, so the answer is
        // refused with false.
        lock (_sync) job = _jobs.Values.FirstOrDefault(j => j.Item == item);
        if (job is null) return Task.FromResult(false);

        // Continuations run asynchronously so that the awaiting caller does not run inline on the
        // worker and stall the queue.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The decision runs on the worker in queue order, so it never overlaps the job's own
        // processing.
        Post(async ct =>
        {
            // True means the answer was acted on, even when it ended in failure. RunDecisionAsync
            // returns false when the item no longer waits for a decision.
            try { done.TrySetResult(await RunDecisionAsync(job, decision, ct)); }
            catch (Exception ex) { done.TrySetException(ex); }
        });
        return done.Task;
    }

    /// <summary>Puts a finished or failed file back on the queue, e.g. after changing a repair setting.</summary>
    public InboxItem? Retry(InboxItem item)
    {
        // Only finished items whose source file still exists can be retried. A filed item has
        // moved away from SourcePath, so it returns null.
        if (!item.IsFinished || !File.Exists(item.SourcePath)) return null;
        KeyValuePair<string, Job> removed;
        lock (_sync)
        {
            // When no job matches, the default pair has a null Key and nothing is removed.
            removed = _jobs.FirstOrDefault(kv => kv.Value.Item == item);
            if (removed.Key is not null) _jobs.Remove(removed.Key);
        }
        // Accepts runs after the removal because it refuses paths that still have a job. If the
        // path is refused for another reason, the old entry is put back, so nothing changes.
        if (!Accepts(item.SourcePath))
        {
            if (removed.Key is not null)
                lock (_sync) _jobs.TryAdd(removed.Key, removed.Value);
            return null;
        }
        // The old item leaves the list, and Enqueue creates a fresh item for the same file.
        Dispatch(() => Items.Remove(item));
        return Enqueue(item.SourcePath);
    }

    public void ClearFinished() => Dispatch(() =>
    {
        // ToList is needed because removing from Items while enumerating it would throw.
        foreach (var item in Items.Where(i => i.IsFinished).ToList()) Items.Remove(item);
    });

    /// <summary>Completes once the queue has drained. For tests and shutdown.</summary>
    public Task WhenIdleAsync()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // There is one worker and the channel is first in, first out, so this marker runs only
        // after everything posted before it has finished. Work posted after it is not waited for.
        Post(_ =>
        {
            done.TrySetResult();
            return Task.CompletedTask;
        });
        return done.Task;
    }

    /// <summary>
    /// A watcher event arrived for a held file. If it is one of our jobs, note that its content changed
    /// while it waited, so the job re-checks before filing it instead of using what it found earlier.
    /// </summary>
    internal bool NoteChangedWhileHeld(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return false; }
        lock (_sync)
        {
            if (!_jobs.TryGetValue(full, out var job)) return false;
            // The flag is set under _sync so that ReleaseAndCheckChanged orders its read against
            // this write.
            job.ChangedWhileHeld = true;
            return true;
        }
    }

    /// <summary>
    /// Removes the job and reads its flag under one lock. A watcher event either lands before the
    /// removal and is reported here, or finds no job and gets false from NoteChangedWhileHeld.
    /// </summary>
    bool ReleaseAndCheckChanged(Job job)
    {
        lock (_sync)
        {
            // The entry is removed only when it is still this very job. A newer job for the same
            // path, made by Retry, is left alone.
            if (_jobs.TryGetValue(job.Path, out var current) && current == job) _jobs.Remove(job.Path);
            return job.ChangedWhileHeld;
        }
    }

    /// <summary>Whether a name looks like a CDLC: a psarc, not a toolkit build in progress.</summary>
    internal bool Accepts(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (!path.EndsWith(".psarc", StringComparison.OrdinalIgnoreCase)) return false;
        if (Path.GetFileName(path).StartsWith(BuildTempPrefix, StringComparison.OrdinalIgnoreCase)) return false;

        string full;
        // GetFullPath throws on malformed paths, and such paths are refused.
        try { full = Path.GetFullPath(path); }
        catch { return false; }

        // never work on a file we've just put into the destination folder ourselves
        var destination = DestinationRoot();
        // IsUnder matches the folder with a trailing separator, so D:\dlc2\a.psarc does not count
        // as being under D:\dlc.
        if (destination is not null && IsUnder(full, destination)) return false;

        lock (_sync) return !_jobs.ContainsKey(full) && !_held.Contains(full);
    }

    /// <summary>Excludes a file from the inbox entirely.</summary>
    internal void Hold(string path)
    {
        lock (_sync) _held.Add(Path.GetFullPath(path));
    }

    private async Task<bool> RunDecisionAsync(Job job, InboxDecision decision, CancellationToken ct)
    {
        // An answer for an item that has already moved on does nothing and returns false.
        if (job.Item.CurrentStage != InboxStage.NeedsDecision) return false;

        try
        {
            // If the download was deleted while it waited, the job fails and is released.
            if (!File.Exists(job.Path))
            {
                Fail(job, null, "The download is gone.", release: true);
                return true;
            }

            // The prompt is cleared before branching, so the UI drops the question while repair
            // runs.
            Update(job, i => i.NeedsDecision = false);
            switch (decision)
            {
                case InboxDecision.Skip:
                    Skip(job, "Skipped. Left in the downloads folder.");
                    break;

                case InboxDecision.KeepBoth:
                    // These answers come only after the check stage stopped at a question, so that
                    // stage is closed as done before repairing.
                    Update(job, i => i.CheckState = InboxStageState.Done);
                    await RepairAndFileAsync(job, Plan.KeepBoth, target: null, ct);
                    break;

                case InboxDecision.ReplaceArchiveOld:
                    Update(job, i => i.CheckState = InboxStageState.Done);
                    // If the conflicting file is gone, the plan becomes Plan.File. That files
                    // normally, and it asks again if another file has taken the name in the
                    // meantime.
                    var keep = job.ConflictPath is not null && File.Exists(job.ConflictPath) ? job.ConflictPath : null;
                    await RepairAndFileAsync(job, keep is null ? Plan.File : Plan.Replace, keep, ct);
                    break;
            }
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"Inbox: {job.Item.FileName} failed: {ex.Message}");
            // The job is released only when the download is gone. If the file is still there, the
            // path stays blocked until Retry.
            Fail(job, null, ex.Message, release: !File.Exists(job.Path));
            return true;
        }
    }

    private async Task RepairAndFileAsync(Job job, Plan plan, string? target, CancellationToken ct)
    {
        // RepairAsync returns at once when the job was already repaired, so a pass made after a
        // decision doesn't repair twice.
        var repairNote = await RepairAsync(job, ct);
        // The repairer can take the file away, which shows up only as the file no longer existing.
        if (!File.Exists(job.Path))
        {
            // repairing threw the file away
            Fail(job, InboxStageState.Failed, "The repair moved the file aside (too many arrangements?).", release: true);
            return;
        }

        Update(job, i =>
        {
            i.CurrentStage = InboxStage.File;
            i.FileState = InboxStageState.Running;
        });

        var fileName = Path.GetFileName(job.Path);
        // The outcome comes from the plan before anything moves: Plan.File gives Filed.
        var outcome = plan switch
        {
            Plan.KeepBoth => InboxOutcome.KeptBoth,
            Plan.Replace or Plan.ReplaceRecycle => InboxOutcome.Replaced,
            _ => InboxOutcome.Filed
        };

        string dest;
        var recycled = false;
        // A replace plan with a null target falls through to the else branch and files into the
        // template folder like a new download.
        if (plan is Plan.Replace or Plan.ReplaceRecycle && target is not null)
        {
            // They chose to overwrite. The old version goes to the Recycle Bin when the plan allows it;
            // otherwise it is moved to the archive folder, tagged .org, to be fetched back later.
            var dir = Path.GetDirectoryName(target)!;
            if (plan == Plan.ReplaceRecycle && await FileExtensions.RecycleFileAsync(target))
            {
                recycled = true;
                _logger.Log(LogLevel.Information, $"Inbox: sent old version to the Recycle Bin: {target}");
            }
            else
            {
                // For example, target Song_p.psarc goes to Archive\Song_p.org.psarc, or to
                // Song_p_2.org.psarc when that name is taken.
                var archived = MoveWithTag(target, _folders.Archive, ".org");
                job.Item.ArchivedPath = archived;
                _logger.Log(LogLevel.Information, $"Inbox: archived old version to {archived}");
            }
            // The new file goes into the old version's folder, not the template folder, under the
            // download's own name.
            dest = Path.Combine(dir, fileName);
            if (File.Exists(dest)) dest = UniqueDlcPath(dest);
        }
        else
        {
            // TemplateFolder throws when no dlc folder is set. That exception reaches
            // RunDecisionAsync or the worker.
            dest = Path.Combine(TemplateFolder(job.Song), fileName);
            if (File.Exists(dest))
            {
                // When an identical copy is already filed, the download is deleted and no rescan
                // is requested.
                if (SameContent(dest, job.Path))
                {
                    await FileExtensions.DeleteFileAsync(job.Path);
                    Finish(job, InboxOutcome.DroppedIdentical, $"Already in the dlc folder: {dest}", dest);
                    return;
                }
                // Plan.File never renames or overwrites on a clash. It asks instead and keeps the
                // job in _jobs for ResolveAsync. KeepBoth takes a numbered name.
                if (plan == Plan.File)
                {
                    AskDecision(job, dest, "A different file with this name is already in the dlc folder.");
                    return;
                }
                dest = UniqueDlcPath(dest);
            }
        }

        // Creates the template subfolder on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // With overwrite off, a file that appeared at dest since the check makes Move throw. The
        // caller then marks the item failed.
        File.Move(job.Path, dest, overwrite: false);
        _logger.Log(LogLevel.Information, $"Inbox: filed {fileName} to {dest}");
        // Set only after the move has succeeded.
        if (recycled) job.Item.OldVersionRecycled = true;

        var message = outcome switch
        {
            InboxOutcome.Replaced when recycled => "Replaced the older version (old one sent to the Recycle Bin).",
            InboxOutcome.Replaced => "Replaced the older version (old one archived as .org).",
            InboxOutcome.KeptBoth => "Filed next to the existing version.",
            _ => "Filed."
        };
        // For example, "Filed." becomes "Filed. Repaired." when the repair gave no summary.
        if (!string.IsNullOrEmpty(repairNote)) message += " " + repairNote;
        Finish(job, outcome, message, dest);

        // A rescan is requested only after a file has actually landed in a dlc folder.
        _messenger.Send(new SongsRescanRequested { Source = "DownloadsInbox" });
    }

    /// <summary>
    /// Repairs the file in place. Skipped when repairing on arrival is off, for official songs and for
    /// song packs. Returns a note for the file's message, or empty.
    /// </summary>
    private async Task<string> RepairAsync(Job job, CancellationToken ct)
    {
        if (job.Repaired) return string.Empty;

        var song = job.Song;
        // Job.Song is null unless the archive held exactly one song, so packs and empty reads skip
        // repair.
        if (!Settings.RepairOnArrival || song is null || song.IsOfficialDlc)
        {
            Update(job, i => i.RepairState = InboxStageState.Skipped);
            // The pack note appears only when repair-on-arrival is on. Otherwise the note is
            // empty.
            return song is null && Settings.RepairOnArrival ? "Song packs aren't repaired." : string.Empty;
        }

        Update(job, i =>
        {
            i.CurrentStage = InboxStage.Repair;
            i.RepairState = InboxStageState.Running;
            i.RepairProgress = 0;
        });

        // Each report is clamped to 0..1 and applied through Update, so it reaches the item
        // through Dispatch.
        var progress = new InlineProgress(p => Update(job, i => i.RepairProgress = Math.Clamp(p, 0, 1)));

        InboxRepairResult result;
        try
        {
            result = await _repairer.RepairAsync(job.Path, song, PresetFor(song), progress, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // An exception from the repairer counts as a failed repair, and the file is still
            // filed unrepaired.
            result = new InboxRepairResult(false, ex.Message, null);
        }

        // Set even after a failure, so this job never tries to repair again.
        job.Repaired = true;
        Update(job, i =>
        {
            i.RepairState = result.Success ? InboxStageState.Done : InboxStageState.Failed;
            i.RepairProgress = 1;
        });

        if (!result.Success)
        {
            _logger.Log(LogLevel.Warning, $"Inbox: repair failed for {job.Item.FileName}: {result.Error}");
            return $"Repair failed, filed unrepaired: {result.Error}";
        }
        return string.IsNullOrEmpty(result.Summary) ? "Repaired." : $"Repaired: {result.Summary}.";
    }

    private RepairOptions PresetFor(Song song)
    {
        var preset = Settings.RepairPreset;
        // When volume fixing is limited to toolkit builds and this song isn't one, a clone with
        // FixVolume off is used. In every other case the settings' preset object is passed as is.
        if (preset.FixVolume && Settings.VolumeFixToolkitOnly && !IsToolkitBuilt(song))
        {
            var copy = preset.Clone();
            copy.FixVolume = false;
            return copy;
        }
        return preset;
    }

    /// <summary>
    /// True when the song is not official and its toolkit version text does not contain the marker
    /// string checked here. A null version text counts as toolkit-built.
    /// </summary>
    internal static bool IsToolkitBuilt(Song song) =>
        !song.IsOfficialDlc
        && (song.ToolkitVersion?.Contains("DLC Builder", StringComparison.OrdinalIgnoreCase) ?? false) != true;

    #region Matching against the library

    /// <summary>
    /// Sorts the download against the library. A pack is New. With no other existing copy of the
    /// same song, it is New. With no copy by the same charter, it is DifferentCharter, using the
    /// first candidate. Otherwise the highest same-charter version decides, with a missing version
    /// taken as 0. For example, incoming 3 against library versions 2 and 1 gives OlderInLibrary
    /// with the version 2 path, while incoming 2 gives SameOrNewerInLibrary.
    /// </summary>
    private (Match Match, string? ExistingPath) Classify(Job job)
    {
        var song = job.Song;
        if (song is null) return (Match.New, null);

        // The path and disk checks run on the list ReadCollection returns, not inside its
        // callback.
        var candidates = _sharedData.ReadCollection<List<Song>>(c => c
            .Where(s => !s.IsPartOfPack && !string.IsNullOrEmpty(s.FilePath) && IsSameSong(s, song)).ToList())
            .Where(s => !PathEquals(s.FilePath!, job.Path) && File.Exists(s.FilePath!)).ToList();

        if (candidates.Count == 0) return (Match.New, null);

        var sameCharter = candidates.Where(s => IsSameCharter(s, song)).ToList();
        if (sameCharter.Count == 0)
            return (Match.DifferentCharter, candidates[0].FilePath);

        var held = sameCharter.OrderByDescending(s => s.Version ?? 0).First();
        return (song.Version ?? 0) > (held.Version ?? 0)
            ? (Match.OlderInLibrary, held.FilePath)
            : (Match.SameOrNewerInLibrary, held.FilePath);
    }

    private static bool IsSameSong(Song a, Song b)
    {
        // A matching DlcKey wins. When the keys differ or are blank, the artist and title, both
        // non-blank, decide.
        if (!string.IsNullOrWhiteSpace(a.DlcKey) && string.Equals(a.DlcKey.Trim(), b.DlcKey?.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;
        return Same(a.ArtistName?.Value, b.ArtistName?.Value) && Same(a.Title?.Value, b.Title?.Value);
    }

    /// <summary>
    /// A blank package author never matches, so such a download is treated as being by a different
    /// charter.
    /// </summary>
    private static bool IsSameCharter(Song a, Song b) => Same(a.PackageAuthor, b.PackageAuthor);

    private static bool Same(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A library file of the same size and same content; null if there is none.</summary>
    private string? FindIdenticalLibraryFile(string path)
    {
        // Filtering by size first means only same-size library files are hashed.
        var size = new FileInfo(path).Length;
        var candidates = _sharedData.ReadCollection<List<string>>(c => c
            .Where(s => s.FileSize == size && !string.IsNullOrEmpty(s.FilePath))
            .Select(s => s.FilePath!).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            .Where(p => !PathEquals(p, path) && File.Exists(p)).ToList();

        if (candidates.Count == 0) return null;

        var hash = HashFile(path);
        // The length is checked again because the size stored in the library may no longer match
        // the file on disk.
        return candidates.FirstOrDefault(p => new FileInfo(p).Length == size && HashFile(p).AsSpan().SequenceEqual(hash));
    }

    private static bool SameContent(string a, string b) =>
        new FileInfo(a).Length == new FileInfo(b).Length && HashFile(a).AsSpan().SequenceEqual(HashFile(b));

    /// <summary>
    /// Hashes the whole file with SHA-256. FileShare.Read lets others read the file but not write
    /// it while it is hashed.
    /// </summary>
    private static byte[] HashFile(string path)
    {
        // enough to tell copies apart and cheap enough for any archive
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return System.Security.Cryptography.SHA256.HashData(stream);
    }

    #endregion

    #region Outcomes

    private void Unreadable(Job job)
    {
        if (!Settings.QuarantineUnreadable)
        {
            // Left where it is. Move it by hand.
            Fail(job, InboxStageState.Failed,
                "Can't read this file. Left in the downloads folder.",
                release: false);
            return;
        }

        // Quarantine keeps the file's name with no tag and numbers it when the name is taken.
        var destination = MoveWithTag(job.Path, _folders.Quarantine, string.Empty);
        _logger.Log(LogLevel.Warning, $"Inbox: {job.Item.FileName} can't be read, quarantined to {destination}");
        Update(job, i =>
        {
            i.CheckState = InboxStageState.Failed;
            i.RepairState = InboxStageState.Skipped;
            i.FileState = InboxStageState.Skipped;
            i.Outcome = InboxOutcome.Quarantined;
            i.FinalPath = destination;
            i.Message = "Can't read this file. Moved to Quarantine.";
            i.CurrentStage = InboxStage.Failed;
        });
        // Released because the file has left the watched path.
        Release(job);
    }

    private void MoveToDuplicates(Job job, string? existing)
    {
        // For example, Song_p.psarc becomes Duplicates\Song_p.dup.psarc.
        var destination = MoveWithTag(job.Path, _folders.Duplicates, ".dup");
        Finish(job, InboxOutcome.AlreadyInLibrary, "The library has the same or a newer version. Moved to Duplicates.", destination, existing);
    }

    /// <summary>
    /// The job is not released. It stays in _jobs, so the path is refused until the question is
    /// answered or the item is retried.
    /// </summary>
    private void AskDecision(Job job, string? conflictPath, string message)
    {
        job.ConflictPath = conflictPath;
        Update(job, i =>
        {
            i.ConflictPath = conflictPath;
            i.NeedsDecision = true;
            i.Message = message;
            i.CurrentStage = InboxStage.NeedsDecision;
        });
        // the file stays in the downloads folder until they answer
    }

    /// <summary>
    /// Unlike Finish, this doesn't release the job, so the path stays blocked for Enqueue until
    /// Retry.
    /// </summary>
    private void Skip(Job job, string message)
    {
        Update(job, i =>
        {
            // Only stages still running or pending are closed. Stages that already ended keep
            // their state.
            if (i.CheckState == InboxStageState.Running) i.CheckState = InboxStageState.Done;
            if (i.RepairState == InboxStageState.Pending) i.RepairState = InboxStageState.Skipped;
            i.FileState = InboxStageState.Skipped;
            i.Outcome = InboxOutcome.Skipped;
            i.NeedsDecision = false;
            i.Message = message;
            i.CurrentStage = InboxStage.Done;
        });
    }

    private void Finish(Job job, InboxOutcome outcome, string message, string finalPath, string? conflictPath = null)
    {
        Update(job, i =>
        {
            if (i.CheckState == InboxStageState.Running) i.CheckState = InboxStageState.Done;
            if (i.RepairState == InboxStageState.Pending) i.RepairState = InboxStageState.Skipped;
            // FileState is Done only for outcomes in which a file was moved into a dlc folder.
            i.FileState = outcome is InboxOutcome.Filed or InboxOutcome.Replaced or InboxOutcome.KeptBoth
                ? InboxStageState.Done : InboxStageState.Skipped;
            i.Outcome = outcome;
            i.FinalPath = finalPath;
            if (conflictPath is not null) i.ConflictPath = conflictPath;
            i.NeedsDecision = false;
            i.Message = message;
            i.CurrentStage = InboxStage.Done;
        });
        Release(job);
    }

    private void Fail(Job job, InboxStageState? stageState, string message, bool release)
    {
        // A null state means Failed, and only stages that are still running take it.
        var state = stageState ?? InboxStageState.Failed;
        Update(job, i =>
        {
            if (i.CheckState == InboxStageState.Running) i.CheckState = state;
            if (i.RepairState == InboxStageState.Running) i.RepairState = state;
            if (i.FileState == InboxStageState.Running) i.FileState = state;
            i.Outcome = InboxOutcome.Failed;
            i.NeedsDecision = false;
            i.Message = message;
            i.CurrentStage = InboxStage.Failed;
        });
        // Callers keep the job when the file stays in place, so that path isn't picked up again by
        // itself.
        if (release) Release(job);
    }

    private void Release(Job job)
    {
        lock (_sync)
        {
            if (_jobs.TryGetValue(job.Path, out var current) && current == job) _jobs.Remove(job.Path);
        }
    }

    /// <summary>
    /// Every change to an item goes through Dispatch, so the change and ItemChanged reach listeners
    /// on the UI thread.
    /// </summary>
    private void Update(Job job, Action<InboxItem> change)
    {
        Dispatch(() =>
        {
            change(job.Item);
            ItemChanged?.Invoke(job.Item);
        });
    }

    /// <summary>Drops finished items that arrived before today.</summary>
    private void PruneOldItems()
    {
        // Uses local time: an item that finished at 23:59 yesterday is removed by the first
        // Enqueue today. Unfinished items are kept whatever their age.
        var today = DateTime.Today;
        foreach (var item in Items.Where(i => i.IsFinished && i.ArrivedAt.Date < today).ToList())
            Items.Remove(item);
    }

    /// <summary>Where the monitor files downloads, when set; otherwise the game's dlc folder.</summary>
    private string? DestinationRoot()
    {
        // The monitor's own destination folder takes precedence.
        if (!string.IsNullOrWhiteSpace(_appSettings.DlMonitorDestinationFolder))
            return Path.GetFullPath(_appSettings.DlMonitorDestinationFolder);
        // Rs2DlcFolder is used only when RsInstalledDir is set.
        if (!string.IsNullOrWhiteSpace(_appSettings.RsInstalledDir))
            return Path.GetFullPath(_appSettings.Rs2DlcFolder);
        // With no root, Accepts skips the destination check and TemplateFolder throws.
        return null;
    }

    /// <summary>
    /// Expands the &lt;field&gt; and {field} placeholders of one part of the subfolder template with the
    /// song's values; unknown ones stay as written.
    /// </summary>
    internal static string ExpandTemplate(Song song, string template) =>
        Regex.Replace(template, @"[<{]([a-z_]+)[>}]", m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "artist" => song.ArtistName.Value,
            "title" => song.Title.Value,
            "album" => song.AlbumName.Value,
            "year" => song.Year > 0 ? song.Year.ToString() : "",
            "author" => song.PackageAuthor,
            "version" => song.VersionText ?? "",
            _ => m.Value
        }, RegexOptions.IgnoreCase);

    /// <summary>
    /// The template is split on slashes before expansion, so a slash inside a value ends up as '_'.
    /// For example, with root D:\dlc, template "&lt;artist&gt;/{year}", artist Foo and year 0, the
    /// empty year part is dropped and the result is D:\dlc\Foo.
    /// </summary>
    internal string TemplateFolder(Song? song)
    {
        var root = DestinationRoot() ?? throw new InvalidOperationException("No dlc folder set.");
        var template = Settings.SubfolderTemplate;
        if (song is null || string.IsNullOrWhiteSpace(template)) return root;

        var parts = template.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => SafeFolderName(ExpandTemplate(song, part))).Where(part => part.Length > 0).ToArray();
        // When every part expands to nothing, files go straight into the root.
        return parts.Length == 0 ? root : Path.Combine([root, .. parts]);
    }

    /// <summary>
    /// Adds the characters Windows forbids to the platform's list, so names stay valid even where
    /// that list is shorter.
    /// </summary>
    private static readonly char[] BadNameChars =
        Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|").Distinct().ToArray();

    private static string SafeFolderName(string name)
    {
        // For example, " Live: 1999.. " becomes "Live_ 1999". A part made only of dots becomes
        // empty, and TemplateFolder drops it.
        var cleaned = new string(name.Select(c => BadNameChars.Contains(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.').Trim();
        return cleaned is "." or ".." ? "_" : cleaned;
    }

    #endregion

    /// <summary>Moves a file into a folder under a tagged name, numbering when that one is taken too.</summary>
    private static string MoveWithTag(string source, string folder, string tag)
    {
        // Example: source Song_p.psarc with tag .dup gives Song_p.dup.psarc, then
        // Song_p_2.dup.psarc, then _3 and so on.
        Directory.CreateDirectory(folder);
        var name = Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        var destination = Path.Combine(folder, name + tag + extension);
        for (var n = 2; File.Exists(destination); n++)
            destination = Path.Combine(folder, $"{name}_{n}{tag}{extension}");
        // Never overwrites. If a file appears at the chosen name after the check, Move throws to
        // the caller.
        File.Move(source, destination, overwrite: false);
        return destination;
    }

    /// <summary>The file name to use in the dlc folder, without overwriting what is there.</summary>
    internal static string UniqueDlcPath(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        string stem, ext;
        // The _p or _m suffix is kept last: "_p.psarc" is 8 characters, so Song_p.psarc is tried
        // as Song_2_p.psarc, then Song_3_p.psarc.
        if (name.EndsWith("_p.psarc", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("_m.psarc", StringComparison.OrdinalIgnoreCase))
        {
            stem = name[..^8];
            ext = name[^8..];
        }
        else
        {
            stem = Path.GetFileNameWithoutExtension(name);
            ext = Path.GetExtension(name);
        }

        var result = path;
        // The path itself is tried first and returned unchanged when it is free.
        for (var n = 2; File.Exists(result); n++)
            result = Path.Combine(folder, $"{stem}_{n}{ext}");
        return result;
    }

    private static bool PathEquals(string a, string b)
    {
        // A malformed path never equals anything.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static bool IsUnder(string path, string folder)
    {
        // The trailing separator keeps a sibling folder whose name merely starts with the same
        // text from counting as inside.
        var root = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, one song gives "Artist - Title", and three give "3 songs (pack.psarc)".
    /// </summary>
    private static string DisplayName(List<Song> songs, string path) =>
        songs.Count == 1 ? $"{songs[0].ArtistName?.Value} - {songs[0].Title?.Value}"
                         : $"{songs.Count} songs ({Path.GetFileName(path)})";

    /// <summary>
    /// Waits until the file's size has held steady for <see cref="StableSizeWindow"/>. False when the
    /// file stays missing that long or the timeout passes first.
    /// </summary>
    private async Task<bool> WaitForStableSizeAsync(string path, TimeSpan timeout, CancellationToken ct)
    {
        // The last size starts at -1, so the first reading always counts as a change. A size of
        // zero never counts as stable. With a 3 s window and 1 s polls, sizes 10, 20, 20, 20, 20
        // return true once 3 s have passed since the first 20.
        var deadline = DateTime.UtcNow + timeout;
        var poll = TimeSpan.FromMilliseconds(Math.Clamp(StableSizeWindow.TotalMilliseconds / 3, 50, 1000));
        long last = -1;
        var stableSince = DateTime.UtcNow;
        DateTime? missingSince = null;
        while (DateTime.UtcNow < deadline)
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                missingSince ??= DateTime.UtcNow;
                if (DateTime.UtcNow - missingSince >= StableSizeWindow) return false;
                // The size is reset so that a file which comes back must hold steady for a full
                // window again.
                last = -1;
                await Task.Delay(poll, ct);
                continue;
            }
            missingSince = null;
            if (info.Length != last)
            {
                last = info.Length;
                stableSince = DateTime.UtcNow;
            }
            else if (last > 0 && DateTime.UtcNow - stableSince >= StableSizeWindow)
                return true;
            await Task.Delay(poll, ct);
        }
        return false;
    }

    /// <summary>
    /// Opening with FileShare.None succeeds only when no other handle is open. A sharing failure
    /// (IOException) is retried with delays of 250, 500, 1000 and then 2000 ms. A missing file or
    /// denied access returns false at once.
    /// </summary>
    internal static async Task<bool> WaitForFileReadyAsync(string path, TimeSpan timeout, CancellationToken token)
    {
        var deadline = DateTime.UtcNow + timeout;
        var delay = 250;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException)
            {
                // The deadline is checked only after a failed attempt, so there is always at least
                // one try, and the last wait can run up to 2 s past the deadline.
                if (DateTime.UtcNow >= deadline) return false;
                await Task.Delay(delay, token);
                delay = Math.Min(delay * 2, 2000);
            }
        }
    }

    /// <summary>
    /// After Dispose has completed the writer, TryWrite returns false and the work is dropped
    /// without notice.
    /// </summary>
    void Post(Func<CancellationToken, Task> work) => _work.Writer.TryWrite(work);

    async Task WorkerAsync(CancellationToken ct)
    {
        try
        {
            // The enumeration ends when the writer is completed and the queue is empty, or throws
            // once the token is cancelled.
            await foreach (var task in _work.Reader.ReadAllAsync(ct))
            {
                // A failing step is logged and the loop moves on to the next one. Only shutdown
                // cancellation ends the worker.
                try { await task(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { _logger.Log(LogLevel.Error, $"Inbox worker: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        // Completing the writer first stops new work from being queued before the running step is
        // cancelled.
        _work.Writer.TryComplete();
        _cts.Cancel();
    }

    /// <summary>Reports progress on whatever thread the caller is on.</summary>
    private sealed class InlineProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Calls the callback synchronously, on whatever thread reports.
        /// </summary>
        public void Report(double value) => report(value);
    }

    /// <summary>
    /// One per accepted path. It holds the songs read from the archive, the conflict found and
    /// whether repair has run.
    /// </summary>
    private sealed class Job(InboxItem item, string path)
    {
        public InboxItem Item { get; } = item;
        public string Path { get; } = path;
        public List<Song> Songs { get; set; } = [];
        /// <summary>
        /// Null for packs and for archives from which no song was read.
        /// </summary>
        public Song? Song => Songs.Count == 1 ? Songs[0] : null;
        /// <summary>
        /// The existing file a decision is about, set by AskDecision and used by ReplaceArchiveOld.
        /// </summary>
        public string? ConflictPath { get; set; }
        public bool Repaired { get; set; }
        // set by the downloads watcher when the file event fires before the job is released; checked
        // after release, atomically, so an event can't slip into the window between the two
        volatile bool _changedWhileHeld;
        public bool ChangedWhileHeld { get => _changedWhileHeld; set => _changedWhileHeld = value; }
    }

    /// <summary>
    /// The result of Classify: how a single-song download relates to files already in the library.
    /// </summary>
    private enum Match { New, OlderInLibrary, SameOrNewerInLibrary, DifferentCharter }

    /// <summary>
    /// File asks on a name clash, KeepBoth takes a numbered name, Replace archives the old file,
    /// and ReplaceRecycle tries the Recycle Bin first.
    /// </summary>
    private enum Plan { File, KeepBoth, Replace, ReplaceRecycle }
}
