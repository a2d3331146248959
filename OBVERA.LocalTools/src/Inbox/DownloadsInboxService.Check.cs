using OBVERA.Core.Entities;
using OBVERA.LocalTools.FileOperations;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Inbox;

public sealed partial class DownloadsInboxService
{
    /// <summary>
    /// The check stage of a new download: wait until it is whole, read its songs, then drop it when
    /// the library holds the same file, move it to Duplicates when the library has this version or a
    /// newer one, ask when another charter's version is there, and otherwise repair and file it
    /// (replacing, keeping or skipping an older version as the settings say).
    /// </summary>
    private async Task RunNewAsync(Job job, CancellationToken ct)
    {
        Update(job, i =>
        {
            i.CurrentStage = InboxStage.Check;
            i.CheckState = InboxStageState.Running;
        });

        try
        {
            if (!await WaitForStableSizeAsync(job.Path, StableSizeTimeout, ct)
                || !await WaitForFileReadyAsync(job.Path, FileReadyTimeout, ct))
            {
                if (!File.Exists(job.Path))
                {
                    Fail(job, null, "The download is gone.", release: true);
                    return;
                }
                Fail(job, null, "The download didn't finish in time. Left in the downloads folder.", release: false);
                // Written to while it was held: it may be whole now, so it goes round again.
                if (ReleaseAndCheckChanged(job)) Retry(job.Item);
                return;
            }

            // A file that reads badly once is given a moment and read again before it counts as unreadable.
            var songs = await _reader.ReadSongsAsync(job.Path, ct);
            if (songs is null)
            {
                await Task.Delay(UnreadableRecheckDelay, ct);
                songs = await _reader.ReadSongsAsync(job.Path, ct);
            }
            if (songs is null)
            {
                Unreadable(job);
                return;
            }

            job.Songs = songs;
            Update(job, i => i.SongName = DisplayName(songs, job.Path));

            if (FindIdenticalLibraryFile(job.Path) is { } identical)
            {
                await FileExtensions.DeleteFileAsync(job.Path);
                Finish(job, InboxOutcome.DroppedIdentical, $"Already in the library: {identical}", identical, identical);
                return;
            }

            var (match, existing) = Classify(job);
            switch (match)
            {
                case Match.SameOrNewerInLibrary:
                    MoveToDuplicates(job, existing);
                    return;
                case Match.DifferentCharter:
                    AskDecision(job, existing, "The library has this song from another charter.");
                    return;
                case Match.OlderInLibrary when Settings.OlderVersionRule == InboxOlderVersionRule.Skip:
                    Skip(job, "An older version is in the library. Skipped, left in the downloads folder.");
                    return;
            }

            Update(job, i => i.CheckState = InboxStageState.Done);
            if (match == Match.OlderInLibrary && Settings.OlderVersionRule != InboxOlderVersionRule.KeepBoth)
            {
                // The replaced file is recorded, so the replace can be undone.
                job.ConflictPath = existing;
                Update(job, i => i.ConflictPath = existing);
                var plan = Settings.OlderVersionRule == InboxOlderVersionRule.ReplaceNoBackup ? Plan.ReplaceRecycle : Plan.Replace;
                await RepairAndFileAsync(job, plan, existing, ct);
            }
            else
            {
                await RepairAndFileAsync(job, match == Match.OlderInLibrary ? Plan.KeepBoth : Plan.File, target: null, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"Inbox: {job.Item.FileName} failed: {ex.Message}");
            Fail(job, null, ex.Message, release: !File.Exists(job.Path));
        }
    }
}
