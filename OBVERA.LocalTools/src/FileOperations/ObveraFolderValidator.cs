using OBVERA.Core;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.FileOperations;

/// <summary>Makes sure the folders OBVERA2 keeps its backups in exist.</summary>
public class ObveraFolderValidator(ILoggingService logger)
{
    /// <summary>Creates the work folder and every backup folder that is missing.</summary>
    public void VerifyFolders()
    {
        var folders = new[] { Constants.WorkFolder, Constants.DuplicatesFolder, Constants.ProfileBackupsFolder }
            .Concat(Constants.ExtensionToFolder.Values);
        foreach (var folder in folders)
        {
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.Log(LogLevel.Error, $"Couldn't create the folder {folder}: {ex.Message}");
            }
        }
    }
}
