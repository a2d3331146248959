namespace OBVERA.LocalTools.PsarcTools;

/// <summary>
/// An all-or-nothing edit of a PSARC: the archive is opened as a temp copy in its
/// own folder, and on <see cref="Commit"/> it's moved over the original once
/// it's flushed and closed. Anything that goes wrong in between - the archive
/// failing to write on dispose, the move itself being blocked - leaves the
/// original untouched.
/// </summary>
public sealed class PsarcEditSession : IAsyncDisposable
{
    private readonly string _targetPath;
    private readonly string _tempPath;
    private readonly DateTime _originalCreationUtc;
    private bool _committed;

    public Rocksmith2014.PSARC.PSARC Psarc { get; }

    private PsarcEditSession(
        string targetPath,
        string tempPath,
        DateTime originalCreationUtc,
        Rocksmith2014.PSARC.PSARC psarc)
    {
        _targetPath = targetPath;
        _tempPath = tempPath;
        _originalCreationUtc = originalCreationUtc;
        Psarc = psarc;
    }

    /// <summary>
    /// Copies <paramref name="targetPath"/> into its own folder and opens that for
    /// editing. If the copy or the open fails, nothing is left behind.
    /// </summary>
    public static PsarcEditSession Begin(string targetPath)
    {
        // Next to the original so the final move stays on one volume and a crash
        // leftover (*.cfsmtmp) is easy to spot.
        var tempPath = targetPath + ".cfsmtmp";
        // A leftover temp from an earlier crash is cleared first so the copy starts fresh.
        TryDelete(tempPath);

        // Taken before the copy, since the final move would give the original path a new creation
        // date.
        var originalCreationUtc = File.GetCreationTimeUtc(targetPath);
        Rocksmith2014.PSARC.PSARC psarc;
        try
        {
            File.Copy(targetPath, tempPath, overwrite: true);
            psarc = PsarcFile.OpenForEdit(tempPath);
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }

        return new PsarcEditSession(targetPath, tempPath, originalCreationUtc, psarc);
    }

    /// <summary>Marks the work as done; disposal replaces the original with it.</summary>
    public void Commit() => _committed = true;

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Disposing flushes the archive to the temp file; this must finish before the move, or
            // a partial file could replace the original.
            if (Psarc is not null)
                await Psarc.DisposeAsync();
        }
        catch
        {
            // The archive never got written properly - the original mustn't end
            // up replaced by the wreckage.
            TryDelete(_tempPath);
            throw;
        }

        // Without Commit the temp copy is discarded and the original is never touched.
        if (!_committed)
        {
            TryDelete(_tempPath);
            return;
        }

        try
        {
            // Temp and target share a folder, so the overwrite stays on one volume.
            File.Move(_tempPath, _targetPath, overwrite: true);

            // A replace is a delete-and-create; the original's creation date is
            // restored on the new file.
            try
            {
                File.SetCreationTimeUtc(_targetPath, _originalCreationUtc);
            }
            catch
            {
                // Best effort.
            }
        }
        catch (Exception ex)
        {
            TryDelete(_tempPath);

            // No path in the message.
            throw new PathFreeIOException(
                $"Couldn't replace the original with the edited copy " +
                $"({ex.GetType().Name}, 0x{ex.HResult:X8})",
                ex);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best effort - a leftover is noise, not an error.
        }
    }
}

/// <summary>
/// An <see cref="IOException"/> whose message carries no file path.
/// </summary>
internal sealed class PathFreeIOException(string message, Exception inner)
    : IOException(message, inner);
