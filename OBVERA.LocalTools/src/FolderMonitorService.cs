/*
 * Watches each configured monitored folder and its subfolders for .psarc files that are created or
 * renamed into place. Each such file goes to the downloads inbox once it can be opened
 * exclusively. Watcher events arrive on pool threads and are only written to an unbounded channel.
 * A single background consumer drains that channel: it checks that the inbox accepts the path,
 * raises FileDetected, waits for the file to finish writing and enqueues it. Start, stop,
 * folder-list changes and watcher errors change the watcher map and the queue under one lock.
 */
using System.IO;
using System.Threading;
using System.Threading.Channels;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Inbox;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools
{
    /// <summary>
    /// Watches the configured monitored folders for new .psarc files and hands
    /// them to the downloads inbox.
    /// </summary>
    public class FolderMonitorService : IDisposable
    {
        private readonly ILoggingService _logger;
        private readonly AppSettings _appSettings;
        private readonly DownloadsInboxService _inbox;

        // Start/Stop and the folder-list changed handler can both reach into
        // _watchers concurrently; everything below funnels through _sync.
        private bool _isMonitoring;
        /// <summary>
        /// Set once the handler is attached to the settings' folder list, so repeated
        /// StartMonitoring calls attach it only once; it is cleared only in Dispose.
        /// </summary>
        private bool _followingFolderChanges;
        /// <summary>
        /// Volatile because OnFileEvent reads it from watcher threads without taking the lock. It
        /// is null whenever monitoring is stopped, and events that arrive then are dropped.
        /// </summary>
        private volatile Channel<string>? _queue;
        private CancellationTokenSource? _queueCts;

        public event Action<string>? FileDetected;

        public bool IsMonitoring => _isMonitoring;

        /// <summary>
        /// Keyed by folder path ignoring case, so the same folder written in different case gets
        /// only one watcher.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _watchers =
            new(StringComparer.OrdinalIgnoreCase);

        private readonly Lock _sync = new();

        public FolderMonitorService(ILoggingService logger, AppSettings appSettings, DownloadsInboxService inbox)
        {
            _logger = logger;
            _appSettings = appSettings;
            _inbox = inbox;
        }

        public void StartMonitoring()
        {
            using var _ = _sync.EnterScope();
            // The lock is re-entrant for the same thread, so StopMonitoring can take it again
            // here. It clears any earlier watchers and queue so that a restart does not double
            // them.
            StopMonitoring();

            if (!_appSettings.Inbox.Enabled)
            {
                _logger.Log(LogLevel.Information, "Downloads inbox is off; not watching monitored folders.");
                return;
            }

            // Subscribed only after the enabled check, so while the inbox is off, folder-list
            // changes are not followed.
            if (!_followingFolderChanges)
            {
                _appSettings.MonitoredFolders.CollectionChanged += OnMonitoredFoldersChanged;
                _followingFolderChanges = true;
            }

            // FSW events arrive on arbitrary thread-pool threads. Funnel them
            // through a single consumer so files are processed one at a time.
            var queue = Channel.CreateUnbounded<string>(
                new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
            // Each start gets its own channel and token, and the consumer captures them. A
            // consumer from an earlier start therefore ends with its own channel rather than
            // reading the new one.
            var cts = new CancellationTokenSource();
            _queue = queue;
            _queueCts = cts;
            Task.Run(() => ConsumeAsync(queue.Reader, cts.Token));

            _isMonitoring = true;
            foreach (var folder in _appSettings.MonitoredFolders)
                StartWatchingFolder(folder);

            _logger.Log(LogLevel.Information,
                _watchers.Count > 0
                    ? $"Monitoring {_watchers.Count} folder(s) for new .psarc files."
                    : "Folder monitoring active; no folders configured yet.");
        }

        public void StopMonitoring()
        {
            using var _ = _sync.EnterScope();
            StopAllWatchers();
            _isMonitoring = false;

            // Completing the channel and then cancelling ends the consumer even while it is
            // waiting; paths still queued are not processed.
            _queue?.Writer.TryComplete();
            _queue = null;
            _queueCts?.Cancel();
            _queueCts?.Dispose();
            _queueCts = null;
        }

        private void OnMonitoredFoldersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            using var _ = _sync.EnterScope();
            if (!_isMonitoring) return;

            // On Reset every watcher is removed, and none are re-added from the current list until
            // StartMonitoring runs again.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                StopAllWatchers();
                return;
            }

            // Old items are handled before new ones. A Replace of a path with itself therefore
            // drops and recreates its watcher instead of being skipped as already watched.
            if (e.OldItems is not null)
                foreach (var folder in e.OldItems.OfType<string>())
                    StopWatchingFolder(folder);

            if (e.NewItems is not null)
                foreach (var folder in e.NewItems.OfType<string>())
                    StartWatchingFolder(folder);
        }

        private void StartWatchingFolder(string folder)
        {
            if (_watchers.ContainsKey(folder)) return;
            if (!Directory.Exists(folder))
            {
                _logger.Log(LogLevel.Warning, $"Monitored folder not found, skipping: {folder}");
                return;
            }

            // Crossing the two would feed the installer's own output straight back
            // into the inbox.
            if (OverlapsFolder(folder, _appSettings.Rs2DlcFolder))
            {
                _logger.Log(LogLevel.Warning,
                    $"Not monitoring {folder}: it is, or contains, the Rocksmith 'dlc' folder.");
                return;
            }

            try
            {
                // Watches the whole tree below the folder for .psarc names. The 64 KB buffer,
                // above the 8 KB default, leaves more room before the watcher overflows and raises
                // Error.
                var watcher = new FileSystemWatcher
                {
                    Path = folder,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    Filter = "*.psarc",
                    IncludeSubdirectories = true,
                    InternalBufferSize = 65536,
                };
                // Handlers are attached before raising is enabled, and the watcher is stored only
                // if every step succeeds.
                watcher.Created += OnFileEvent;
                watcher.Renamed += OnFileEvent;
                watcher.Error += OnWatcherError;
                watcher.EnableRaisingEvents = true;
                _watchers[folder] = watcher;

                _logger.Log(LogLevel.Information, $"Started watching folder: {folder}");
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"Failed to watch folder {folder}: {ex.Message}");
            }
        }

        private void StopWatchingFolder(string folder)
        {
            if (_watchers.Remove(folder, out var watcher))
                DisposeWatcher(watcher);
        }

        private void StopAllWatchers()
        {
            foreach (var watcher in _watchers.Values)
                DisposeWatcher(watcher);
            _watchers.Clear();
        }

        private void DisposeWatcher(FileSystemWatcher watcher)
        {
            // Raising is turned off before the handlers are detached and the watcher is disposed,
            // so no further events reach them.
            watcher.EnableRaisingEvents = false;
            watcher.Created -= OnFileEvent;
            watcher.Renamed -= OnFileEvent;
            watcher.Error -= OnWatcherError;
            watcher.Dispose();
        }

        /// <summary>
        /// Logs a failed watcher and tears down just that watcher; the other
        /// folders keep working. The failed watcher is identified by the sender.
        /// </summary>
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            var folder = (sender as FileSystemWatcher)?.Path;
            _logger.Log(LogLevel.Error,
                $"Folder watcher failed for {folder ?? "(unknown)"}: {e.GetException().Message}");
            using var _ = _sync.EnterScope();
            if (folder is not null)
                StopWatchingFolder(folder);
            // When the last watcher fails, the service reports that it is not monitoring.
            // OnMonitoredFoldersChanged then ignores added folders until StartMonitoring is
            // called.
            _isMonitoring = _watchers.Count > 0;
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            // Only creations and renames count. The check on the resulting full path keeps only
            // events whose final name ends in .psarc.
            if (e.ChangeType is not (WatcherChangeTypes.Created or WatcherChangeTypes.Renamed))
                return;
            if (!e.FullPath.EndsWith(".psarc", StringComparison.OrdinalIgnoreCase))
                return;

            // Does not block the watcher thread, because the unbounded channel accepts the write
            // unless it has been completed.
            _queue?.Writer.TryWrite(e.FullPath);
        }

        private async Task ConsumeAsync(ChannelReader<string> reader, CancellationToken token)
        {
            try
            {
                await foreach (var path in reader.ReadAllAsync(token))
                    await ProcessFileAsync(path, token);
            }
            catch (OperationCanceledException)
            {
                // Expected when monitoring stops.
            }
            catch (Exception ex)
            {
                // Any other exception ends this consumer, and later paths on the channel are not
                // read until monitoring restarts.
                _logger.Log(LogLevel.Error, $"Folder monitor queue stopped: {ex.Message}");
            }
        }

        private async Task ProcessFileAsync(string path, CancellationToken token)
        {
            // Skip files the inbox does not accept.
            if (!_inbox.Accepts(path))
            {
                // A path the inbox refuses is reported through NoteChangedWhileHeld. It is skipped
                // if that call returns true or if a second Accepts check still refuses it.
                if (_inbox.NoteChangedWhileHeld(path) || !_inbox.Accepts(path))
                    return;
            }

            _logger.Log(LogLevel.Information, $"New PSARC detected: {path}");
            // Raised before the readiness wait, so subscribers also hear of files that are later
            // skipped as unreadable.
            FileDetected?.Invoke(path);

            try
            {
                // The file may still be being written when the event fires, so
                // wait (bounded) for it to become readable before enqueuing it.
                if (!await DownloadsInboxService.WaitForFileReadyAsync(path, TimeSpan.FromSeconds(30), token))
                {
                    _logger.Log(LogLevel.Warning,
                        $"File never became readable, skipping: {path}");
                    return;
                }

                _inbox.Enqueue(path);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that ConsumeAsync ends quietly on cancellation instead of logging an
                // error.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"Failed to process monitored file: {ex.Message}");
            }
        }

        /// <summary>True if <paramref name="path"/> is <paramref name="folder"/> or anything inside it.</summary>
        public static bool IsUnderFolder(string path, string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;

            // Both paths are made absolute and lose any trailing separator, so "C:\Music\" equals
            // "C:\Music".
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

            // Appending the separator stops sibling prefixes from matching: "C:\Music" contains
            // "C:\Music\dlc" but not "C:\Music2\x".
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                   || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checked both ways, so a monitored folder inside the dlc folder and one that contains it
        /// are both rejected; a blank other folder overlaps nothing.
        /// </summary>
        public static bool OverlapsFolder(string folder, string other) =>
            !string.IsNullOrWhiteSpace(other) && (IsUnderFolder(folder, other) || IsUnderFolder(other, folder));

        /// <summary>
        /// Appends a stamp to a file name. For names ending in a known "_p" or "_m"
        /// package suffix the stamp is placed before that suffix, so the suffix
        /// stays at the end of the name.
        /// </summary>
        public static string MakeUniqueFileName(string fileName, string stamp)
        {
            // With stamp "abc", "song_p.psarc" becomes "song_abc_p.psarc", while "song.psarc"
            // falls through to become "song_abc.psarc".
            foreach (var suffix in new[] { "_p.psarc", "_m.psarc" })
                if (fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return fileName[..^suffix.Length] + "_" + stamp + fileName[^suffix.Length..];

            return Path.GetFileNameWithoutExtension(fileName) + "_" + stamp + Path.GetExtension(fileName);
        }

        private static async Task<bool> WaitForFileReadyAsync(string path, TimeSpan timeout, CancellationToken token)
        {
            var deadline = DateTime.UtcNow + timeout;
            // Waits 250, 500 and 1000 ms, then 2000 ms between each later try, until the deadline.
            // A missing file or folder, or denied access, returns false at once, and cancellation
            // throws.
            var delay = 250;
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Exclusive open succeeds only once no one else holds the file;
                    // the handle is released as soon as this scope exits.
                    using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    return true;
                }
                catch (FileNotFoundException) { return false; }
                catch (DirectoryNotFoundException) { return false; }
                catch (IOException)
                {
                    // Still being written (or locked by something else)
                    // - back off a touch, capped, and try again until the
                    // overall deadline.
                    await Task.Delay(delay, token);
                    delay = Math.Min(delay * 2, 2000);
                }
                catch (UnauthorizedAccessException) { return false; }
            }
            return false;
        }

        public void Dispose()
        {
            using var _ = _sync.EnterScope();
            // Detaching first means no folder-list change can start a watcher after StopMonitoring
            // has cleared them.
            if (_followingFolderChanges)
            {
                _appSettings.MonitoredFolders.CollectionChanged -= OnMonitoredFoldersChanged;
                _followingFolderChanges = false;
            }
            StopMonitoring();
        }
    }
}
