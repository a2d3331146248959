using System.Collections.ObjectModel;
using System.Text.Json;
using OBVERA.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Core;

public class SharedData : ObservableObject
{
    /// <summary>
    /// The default lock policy forbids recursion, so a reader or writer delegate must not call back
    /// into another locking method here; doing so throws LockRecursionException.
    /// </summary>
    private readonly ReaderWriterLockSlim _collectionLock = new();

    // Why: serializing saves guarantees disk holds snapshots in the order they were taken.
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    /// <summary>
    /// ReplaceCollection swaps in a new instance, so a reference taken earlier keeps pointing at
    /// the old collection.
    /// </summary>
    public ObservableCollection<Song> MasterCollection { get; private set; } = [];
    /// <summary>
    /// "0" counts as unset; the first save writes a fixed default version instead.
    /// </summary>
    public string LoadedSongCollectionVersion { get; set; } = "0";
    public string SongsInfoPath { get; init; } = Constants.SongsInfoPath;

    // Counting, not boolean: scans can overlap, so the "scanning" flag must hold until all of them finish.
    private int _scansInProgress;
    /// <summary>
    /// Volatile.Read pairs with the Interlocked updates so other threads see the current count.
    /// </summary>
    public bool IsScanInProgress => Volatile.Read(ref _scansInProgress) > 0;

    /// <summary>Marks a scan as active until the returned scope is disposed; nestable and overlap-safe.</summary>
    public IDisposable BeginScan()
    {
        Interlocked.Increment(ref _scansInProgress);
        return new ScanScope(this);
    }

    private sealed class ScanScope(SharedData owner) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Exchange makes repeated Dispose calls decrement only once, so the counter cannot go
            // below the number of open scopes.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Interlocked.Decrement(ref owner._scansInProgress);
            }
        }
    }

    /// <summary>
    /// The lock covers only the reader call; anything returned that still refers to the live
    /// collection is unprotected afterwards.
    /// </summary>
    public T ReadCollection<T>(Func<ObservableCollection<Song>, T> reader)
    {
        _collectionLock.EnterReadLock();
        try { return reader(MasterCollection); } finally { _collectionLock.ExitReadLock(); }
    }

    public void ReplaceCollection(IEnumerable<Song> songs)
    {
        _collectionLock.EnterWriteLock();
        // Official DLC is dropped here too, so it never enters the collection through this path.
        try { MasterCollection = new ObservableCollection<Song>(songs.Where(s => !s.IsOfficialDlc)); }
        finally { _collectionLock.ExitWriteLock(); }
    }

    /// <summary>Merges imported songs into the collection by file path (case-insensitive): songs with a
    /// new path are added; an existing match (same DlcKey, or the only song at that path) only gets a
    /// missing DateAdded and empty IgnoredIssues filled in from the import. Official DLC and songs
    /// without a file path are skipped.</summary>
    public ImportMergeResult MergeImportedSongs(IEnumerable<Song> imported)
    {
        ImportMergeResult result = new();
        _collectionLock.EnterWriteLock();
        try
        {
            // Grouped rather than keyed per song because several existing songs can share a path
            // that differs only in case.
            var byPath = MasterCollection
                .GroupBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            foreach (Song song in imported)
            {
                if (song.IsOfficialDlc || string.IsNullOrEmpty(song.FilePath))
                {
                    result.Skipped++;
                    continue;
                }

                if (!byPath.TryGetValue(song.FilePath, out var existing))
                {
                    MasterCollection.Add(song);
                    // Registering the new path makes a later duplicate in the same import take the
                    // match branch instead of being added twice.
                    byPath[song.FilePath] = [song];
                    result.Added++;
                    continue;
                }

                // A DlcKey match wins; otherwise the lone song at that path matches even with a
                // different key. With several candidates and no key match the import is counted as
                // Kept.
                Song? match = existing.FirstOrDefault(s => s.DlcKey == song.DlcKey)
                              ?? (existing.Count == 1 ? existing[0] : null);
                if (match is null)
                {
                    result.Kept++;
                    continue;
                }

                bool dirty = false;
                // Only gaps are filled: values already on the existing song are never overwritten
                // by the import.
                if (match.DateAdded is null && song.DateAdded is not null)
                {
                    match.DateAdded = song.DateAdded;
                    dirty = true;
                }
                if (match.IgnoredIssues.Count == 0 && song.IgnoredIssues.Count > 0)
                {
                    // A new set, so the two songs do not share one set.
                    match.IgnoredIssues = new HashSet<string>(song.IgnoredIssues);
                    dirty = true;
                }

                if (dirty) result.Updated++; else result.Kept++;
            }
        }
        finally { _collectionLock.ExitWriteLock(); }
        return result;
    }

    /// <summary>Runs a synchronous writer under the exclusive lock; the lock is released before it
    /// returns, so the writer must not await.</summary>
    public void WriteCollection(Action<ObservableCollection<Song>> writer)
    {
        _collectionLock.EnterWriteLock();
        try { writer(MasterCollection); } finally { _collectionLock.ExitWriteLock(); }
    }

    /// <summary>
    /// Writes the collection (without official DLC) to the songs info file through a temp file,
    /// keeping rolling backups of the previous file. Returns true when the file was written; false
    /// when the collection is empty and allowEmpty is not set, or when the write failed.
    /// </summary>
    public async Task<bool> SaveSongCollectionToFileAsync(bool allowEmpty = false)
    {
        await _saveLock.WaitAsync().ConfigureAwait(false);

        // Snapshot under the shared reader lock first: serializing the live ObservableCollection
        // concurrently with an importer merge throws InvalidOperationException.
        _collectionLock.EnterReadLock();
        List<Song> snapshot;
        try { snapshot = MasterCollection.Where(s => !s.IsOfficialDlc).ToList(); }
        finally { _collectionLock.ExitReadLock(); }

        // An empty collection usually means a failed or mid-flight scan, not a librarywide removal:
        // overwriting the backup with "0 songs" would turn a recoverable state into permanent data
        // loss. Callers that genuinely intend an empty save opt in explicitly.
        if (snapshot.Count == 0 && !allowEmpty)
        {
            _saveLock.Release();
            return false;
        }

        try
        {
            string version = LoadedSongCollectionVersion == "0" ? "0.1.4" : LoadedSongCollectionVersion;
            string targetPath = SongsInfoPath;
            // A unique name per save avoids clashing with a leftover temp file, and writing beside
            // the target keeps the final move on the same volume.
            string tempPath = $"{targetPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                // The using block closes the temp file before the move, which would fail on an
                // open handle.
                await using (var stream = File.Create(tempPath))
                {
                    var songInfo = new SongInfo { SongDataVersion = version, Songs = snapshot };
                    await JsonSerializer.SerializeAsync(stream, songInfo, SongInfoJsonContext.Default.SongInfo);
                }

                // Rotation copies the current file before it is replaced, so bak1 always holds the
                // version this save overwrites.
                RotateBackups(targetPath, maxBackups: 3);
                await MoveWithRetryAsync(tempPath, targetPath);

                // Only advance the version once the file is actually committed.
                LoadedSongCollectionVersion = version;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The target is untouched when the move fails; only the orphaned temp file is
                // removed.
                TryDelete(tempPath);
                return false;
            }
        }
        finally { _saveLock.Release(); }
    }

    /// <summary>
    /// Replaces the collection with the songs in the songs info file and takes its data version
    /// as LoadedSongCollectionVersion. A file that exists but can't be read is replaced by its
    /// newest readable backup, which is then loaded. Returns false, leaving the collection
    /// alone, when there is no file (a first run or a reset) or nothing readable.
    /// </summary>
    public async Task<bool> LoadSongCollectionFromFileAsync()
    {
        // Shares the save lock so a load never reads, or restores over, a file mid-save.
        await _saveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            string path = SongsInfoPath;
            // A missing file is left missing: restoring a backup here would undo a deliberate
            // reset, which deletes only the primary file.
            if (!File.Exists(path)) return false;

            SongInfo? songInfo = await ReadSongInfoAsync(path).ConfigureAwait(false);
            if (songInfo?.Songs is null)
            {
                if (!TryRestoreFromBackup(path)) return false;
                songInfo = await ReadSongInfoAsync(path).ConfigureAwait(false);
                if (songInfo?.Songs is null) return false;
            }

            ReplaceCollection(songInfo.Songs);
            LoadedSongCollectionVersion = string.IsNullOrEmpty(songInfo.SongDataVersion) ? "0" : songInfo.SongDataVersion;
            return true;
        }
        finally { _saveLock.Release(); }
    }

    private static async Task<SongInfo?> ReadSongInfoAsync(string path)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync(stream, SongInfoJsonContext.Default.SongInfo).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    private static async Task MoveWithRetryAsync(string tempPath, string targetPath, int attempts = 4)
    {
        // Why retry at all: replacing the target can transiently fail with a sharing violation or
        // access denied while another process (AV/backup) holds the file; a brief backoff usually clears it.
        for (int attempt = 1; ; attempt++)
        {
            // With the default 4 attempts the waits are 50, 100 and 150 ms; the fourth failure
            // propagates to the caller.
            try { File.Move(tempPath, targetPath, overwrite: true); return; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < attempts)
            {
                await Task.Delay(50 * attempt).ConfigureAwait(false);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Keeps numbered rolling backups next to a file before it is overwritten, so a crash or bad
    /// write mid-save can never destroy the only good copy.
    /// </summary>
    private static void RotateBackups(string filePath, int maxBackups)
    {
        if (!File.Exists(filePath)) return;
        try
        {
            // Walks from oldest to newest: bak3 is deleted, bak2 becomes bak3, then bak1 becomes
            // bak2, so no backup is overwritten before it has moved.
            for (int i = maxBackups; i >= 1; i--)
            {
                string source = $"{filePath}.bak{i}";
                if (i == maxBackups)
                {
                    if (File.Exists(source)) File.Delete(source);
                }
                else
                {
                    string destination = $"{filePath}.bak{i + 1}";
                    if (File.Exists(source)) File.Move(source, destination, overwrite: true);
                }
            }
            // Copy, not move, so the primary file still exists if the later move fails.
            File.Copy(filePath, filePath + ".bak1", overwrite: true);
        }
        catch { /* backup rotation is best-effort and must never block the actual save */ }
    }

    /// <summary>
    /// Restores the newest readable backup over a corrupt primary file. Returns false when no
    /// parseable backup exists; a backup that throws reading skips onto the next-older one.
    /// </summary>
    public static bool TryRestoreFromBackup() =>
        TryRestoreFromBackup(Constants.SongsInfoPath);

    public static bool TryRestoreFromBackup(string targetPath)
    {
        // bak1 is the newest; the limit of 3 must match maxBackups in the save path.
        for (int i = 1; i <= 3; i++)
        {
            string source = $"{targetPath}.bak{i}";
            if (!File.Exists(source)) continue;
            try
            {
                // Tiny files are rejected without parsing; anything larger must still deserialize
                // below.
                if (new FileInfo(source).Length < 10) continue;
                if (!IsReadableSongInfo(source)) continue;
                File.Copy(source, targetPath, overwrite: true);
                return true;
            }
            catch { }
        }
        return false;
    }

    public static bool IsReadableSongInfo(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // A file counts as readable when it parses and has a non-null Songs list; an empty
            // list still qualifies.
            return JsonSerializer.Deserialize(stream, SongInfoJsonContext.Default.SongInfo)?.Songs is not null;
        }
        catch { return false; }
    }
}
