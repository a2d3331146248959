using Microsoft.Extensions.Logging;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.ErrorReporting;
using OBVERA.LocalTools.PsarcTools;

namespace OBVERA.LocalTools;

/// <summary>Logs a song tool's failure and words it for the results list.</summary>
internal static class SongToolFailure
{
    /// <summary>
    /// Logs the failure with the file's name and where it came from, and returns a message that
    /// carries no path: a file error is told by its type and code, since its own message names
    /// the path.
    /// </summary>
    public static string Log(ILoggingService logger, string operation, string songName, string path, Exception ex)
    {
        var cause = PsarcExplorer.FindFileError(ex) ?? ex;
        var reason = cause is (IOException and not PathFreeIOException) or UnauthorizedAccessException
            ? $"{cause.GetType().Name}, 0x{cause.HResult:X8}"
            : cause.Message;
        logger.Log(LogLevel.Error,
            $"{operation} failed for {songName} ({Path.GetFileName(path)}): {reason}{ErrorOrigin.Suffix(ex)}");
        return $"{operation} failed: {reason}";
    }
}
