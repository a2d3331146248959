using System.IO.Compression;

namespace OBVERA.LocalTools.FileOperations;

/// <summary>Zip archive helpers.</summary>
public class ZipUtilities
{
    /// <summary>
    /// Zips every file under the folder, keeping the subfolders, into a new archive. Throws
    /// IOException when the archive already exists.
    /// </summary>
    public Task ZipFolderAsync(string sourceFolder, string zipPath) => Task.Run(() =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        ZipFile.CreateFromDirectory(sourceFolder, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
    });
}
