/*
 * Opens a PSARC archive from a path, either read-only while other handles may still write or
 * delete the file, or read-write with exclusive access.
 */
using Rocksmith2014.PSARC;
using System.IO;

namespace OBVERA.LocalTools.PsarcTools;

public static class PsarcFile
{
    public static PSARC OpenRead(string path) =>
        Open(path, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    public static PSARC OpenForEdit(string path) =>
        Open(path, FileAccess.ReadWrite, FileShare.None);

    private static PSARC Open(string path, FileAccess access, FileShare share)
    {
        var stream = new FileStream(path, FileMode.Open, access, share,
            bufferSize: 65536, FileOptions.Asynchronous);
        try
        {
            return PSARC.Read(stream);
        }
        catch
        {
            // The stream is disposed here only when parsing throws; otherwise it stays open behind
            // the returned archive.
            stream.Dispose();
            throw;
        }
    }
}
