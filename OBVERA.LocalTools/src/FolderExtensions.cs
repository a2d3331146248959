namespace OBVERA.LocalTools
{
    public static class FolderExtensions
    {
        /// <summary>
        /// Checks if a directory contains no files or subdirectories.
        /// </summary>
        /// <param name="path">The directory to check if it is empty.</param>
        public static bool IsDirectoryEmpty(string path) => !Directory.EnumerateFileSystemEntries(path).Any();

        /// <summary>
        /// Deletes all empty subdirectories from the current directory.
        /// </summary>
        /// <param name="dir">The directory to delete empty subdirectories from.</param>
        public static void DeleteEmptyDirs(this DirectoryInfo dir)
        {
            // Children go first, so a parent emptied by removing them can itself be deleted.
            // Directory.Delete without recursion fails on non-empty folders; those errors are
            // swallowed, which is how non-empty folders are kept.
            foreach (var d in dir.GetDirectories()) DeleteEmptyDirs(d);
            try { dir.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Swaps the working directory for the duration of an action (swapping back
        /// even if the action fails).
        /// </summary>
        /// <param name="directory">The directory to make the working directory while executing the action.</param>
        /// <param name="act">The Action to execute.</param>
        public static void TempChangeDirectory(string directory, Action act)
        {
            // The working directory is process-wide, so other threads see the swap while the
            // action runs.
            string startingPath = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(directory);
                act();
            }
            finally
            {
                Directory.SetCurrentDirectory(startingPath);
            }
        }

        /// <summary>
        /// Deletes a directory and its subdirectories and files.
        /// </summary>
        /// <param name="dirPath">Directory path to delete.</param>
        /// <param name="includeSubDirs">If true, recursively deletes subdirectories and files.</param>
        public static bool DeleteDirectory(string dirPath, bool includeSubDirs = true)
        {
            // Returns false when the folder is already gone, so callers cannot tell "absent" from
            // "failed".
            if (!Directory.Exists(dirPath)) return false;

            // Up to 10 attempts, with a 50 ms pause after each in-use failure.
            for (int retry = 1; retry <= 10; retry++)
            {
                try
                {
                    Directory.Delete(dirPath, includeSubDirs);
                    return true;
                }
                catch (DirectoryNotFoundException) { return false; }
                catch (ArgumentNullException) { return false; }
                catch (IOException)
                {
                    // Something inside is still in use. Delete the files one by one,
                    // then retry.
                    foreach (var file in Directory
                        .EnumerateFiles(dirPath, "*", includeSubDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                        .ToList())
                    {
                        // Folders are left for the next Directory.Delete pass; this only clears
                        // files that may be blocking it.
                        FileOperations.FileExtensions.DeleteFile(file);
                    }
                    Thread.Sleep(50);
                }
                catch (UnauthorizedAccessException) { return false; }
            }

            return false;
        }

        /// <summary>
        /// Probes whether a folder can actually be written to, by creating and
        /// deleting a throwaway file.
        /// </summary>
        public static bool EnsureWritableDirectory(string directory, OBVERA.Core.Interfaces.ILoggingService? logger = null)
        {
            // A random name avoids clashing with an existing file or a concurrent probe.
            var probe = Path.Combine(directory, $".obvera_write_test_{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(probe, string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                logger?.Log(Microsoft.Extensions.Logging.LogLevel.Warning,
                    $"Directory not writable: {directory} - {ex.Message}");
                return false;
            }
            finally
            {
                // Runs on both paths; a failed delete is ignored so it cannot change the result.
                try { File.Delete(probe); } catch { }
            }
        }

        /// <summary>
        /// Copy all the files AND ALL the subdirectories in a folder to another folder
        /// </summary>
        public static bool CopyDir(string srcFolder, string destFolder, bool isRecursive = true)
        {
            // Check if the source directory exists
            if (!Directory.Exists(srcFolder)) return false;

            // Create the destination directory
            if (!Directory.Exists(destFolder))
            {
                try
                {
                    Directory.CreateDirectory(destFolder);
                }
                catch (IOException)
                {
                    return false;
                }
            }

            // Get the files in the source directory and copy to the destination directory
            bool result = true;
            // Existing files at the destination are overwritten. A failed copy marks the result
            // false but the rest still copy.
            foreach (string file in Directory.GetFiles(srcFolder))
            {
                string targetFilePath = Path.Combine(destFolder, Path.GetFileName(file));
                try { File.Copy(file, targetFilePath, true); }
                catch (Exception) { result = false; }
            }

            if (isRecursive)
            {
                // Copy directories recursively
                foreach (string subDir in Directory.GetDirectories(srcFolder))
                {
                    string newDestinationDir = Path.Combine(destFolder, Path.GetFileName(subDir));
                    // A failure in any subfolder makes the whole result false, though copying
                    // continues.
                    if (!CopyDir(subDir, newDestinationDir, true)) result = false;
                }
            }

            return result;
        }
    }
}
