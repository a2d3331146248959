using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.FileOperations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using OBVERA.UserInterface.Palette;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OBVERA.UserInterface;

namespace OBVERA.Plugins.SongManager;

internal partial class SongManagerViewModel : ViewModelBase, IExportableGrid, ILeavable,
    IActivatable, IRecipient<SongsChanged>, IRecipient<SongsRescanRequested>, IRecipient<SelectSongsRequested>, IRecipient<SongUserDataChanged>,
    IPaletteCommandSource
{
    /// <summary>
    /// Ask where the artist folders go. Only the 'dlc' folder or a folder inside it is
    /// accepted, as the game loads songs from nowhere else. The choice is remembered.
    /// </summary>
    private async Task<string> PickOrganizeRootAsync()
    {
        var dlc = _appSettings.Rs2DlcFolder;
        // Start the dialog at the remembered root, then the cdlc folder, then dlc, whichever
        // exists first. If none exists it falls back to dlc even when that is empty or missing.
        var start = new[] { _appSettings.OrganizeArtistFoldersRoot, _appSettings.Rs2CdlcFolder, dlc }
            .FirstOrDefault(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)) ?? dlc;

        var picked = await _dialogService.ShowOpenFolderDialogAsync("Choose where to create the artist folders", start);
        if (string.IsNullOrEmpty(picked)) return null;

        // Any pick outside dlc is refused and nothing is saved, so a bad choice is never
        // remembered for next time.
        if (!IsSameOrInside(picked, dlc))
        {
            await _dialogService.ShowSimpleDialogAsync(
                "Pick the 'dlc' folder or a folder inside it. Rocksmith doesn't load songs from anywhere else." +
                Environment.NewLine + Environment.NewLine + dlc);
            return null;
        }

        _appSettings.OrganizeArtistFoldersRoot = picked;
        _appSettings.SaveSettingsToFile("", false);
        return picked;
    }

    /// <summary>
    /// True when folder is root itself or lies below it, compared as full paths without case.
    /// Appending the separator before StartsWith keeps a sibling such as "dlc2" from matching
    /// "dlc". Null or empty on either side gives false.
    /// </summary>
    internal static bool IsSameOrInside(string folder, string root)
    {
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(root)) return false;

        // Trimming the trailing separator lets "C:\dlc\" and "C:\dlc" compare equal, and stops the
        // separator being doubled in the prefix check below.
        var fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

        return string.Equals(fullFolder, fullRoot, StringComparison.OrdinalIgnoreCase)
            || fullFolder.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Move the selected songs back from their artist folders into the 'dlc' folder.
    /// </summary>
    [RelayCommand]
    public async Task UndoOrganizeSongsIntoSubfolders()
    {
        var selection = SelectedItems.Cast<Song>().ToList();
        if (selection.Count == 0)
        {
            await _dialogService.ShowSimpleDialogAsync(
                "First select some songs using the 'Select' checkbox then try restoring them again.");
            return;
        }

        var message = $"{selection.Count} song file(s) will be moved back to the 'dlc' folder." +
            Environment.NewLine + Environment.NewLine +
            "Files that \"Organize Artist Name Subfolders\" renamed keep their new names - that rename can not be undone." +
            Environment.NewLine + Environment.NewLine +
            "Are you sure you want to continue?";
        if (!await _dialogService.ShowYesNoDialogAsync(message, null, null))
            return;

        var progress = CreateFileOperationProgress();
        await _fileTools.OrganizeArtistFolders(_appSettings.Rs2DlcFolder, selection, true, progress);

        // The selection is cleared before repopulating, so no stale song objects stay selected
        // after the rows are rebuilt.
        ClearSongSelection();
        _messenger.Send(new SongsChanged { Source = "SongManager" });
        PopulateSongManager(true);
    }

    /// <summary>
    /// True when folder is a scan root or lies under one: the dlc folder or any additional dlc
    /// directory. Blank entries are skipped. The root's trailing separator is trimmed before one is
    /// appended, so a root given as "D:\songs\" still matches "D:\songs\x".
    /// </summary>
    private bool IsInScanRoot(string folder)
    {
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        return new[] { _appSettings.Rs2DlcFolder }
            .Concat(_appSettings.AdditionalDlcDirectories ?? new ObservableCollection<string>())
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r)))
            .Any(root => target.Equals(root, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Below 1 MiB shows KB, below 1 GiB shows MB, otherwise GB. For example, 1,572,864 bytes gives
    /// "1.5 MB" and 3,221,225,472 gives "3.00 GB". Units are powers of 1024.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const long mb = 1024L * 1024;
        const long gb = mb * 1024;

        if (bytes < mb) return $"{bytes / 1024d:F1} KB";
        if (bytes < gb) return $"{bytes / (double)mb:F1} MB";
        return $"{bytes / (double)gb:F2} GB";
    }

    /// <summary>
    /// A warning line when the drive holding <paramref name="destRoot"/> has less free space than
    /// <paramref name="bytes"/>; empty when there is room or the drive can't be read.
    /// </summary>
    private static string FreeSpaceWarning(string destRoot, long bytes)
    {
        try
        {
            // Any failure is treated as "no warning": a relative path that won't resolve, a path
            // with no drive root, or a drive that isn't ready.
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destRoot))).AvailableFreeSpace;
            if (free >= bytes) return "";
            return Environment.NewLine + Environment.NewLine +
                $"Heads up: that drive has {FormatSize(free)} free, less than the {FormatSize(bytes)} this needs.";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// One line per supported extension found among <paramref name="files"/>: the extension,
    /// how many there are and the folder they go to.
    /// </summary>
    private static string BuildCleanSummary(List<string> files)
    {
        // Matching is on the end of the file name without case. An extension with no files found
        // produces no line.
        var lines = Constants.ExtensionToFolder
            .Select(kvp => (Ext: kvp.Key, Folder: kvp.Value,
                Count: files.Count(f => f.EndsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Count > 0)
            .Select(x => $"{x.Ext}  {x.Count,5} -> {x.Folder}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Archive the backups of one kind into a zip, optionally deleting the originals.
    /// </summary>
    [RelayCommand]
    public async Task ArchiveBackup(string srcExt)
    {
        // The default name is a local timestamp plus the extension, for example
        // "20240102T030405.bak.zip", passed through the file-name cleaner before the user can edit
        // it.
        var archiveFileName = GenExtensions.GetValidFileName($"{DateTime.Now:yyyyMMddTHHmmss}{srcExt}.zip");
        archiveFileName = await _dialogService.ShowTextInputDialog("Enter the archive name file...", archiveFileName);
        // Null means the input dialog was cancelled.
        if (archiveFileName == null) return;

        if (!archiveFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            await _dialogService.ShowSimpleDialogAsync("File name must end with .zip...");
            return;
        }

        if (!Constants.ExtensionToFolder.TryGetValue(srcExt, out var folder))
        {
            _logger.LogWarning("Invalid file extension...");
            return;
        }

        // The setting is read once, so the confirmation shown and the archive call use the same
        // value.
        var deleteAfter = DeleteAfterArchiving;
        if (deleteAfter && !await ConfirmDeleteBackupFolderAsync(folder, srcExt))
            return;

        await _fileTools.ArchiveFiles(srcExt, folder, archiveFileName, deleteAfter);
    }

    private async Task<bool> ConfirmDeleteBackupFolderAsync(string folder, string srcExt)
    {
        // This counts files in all subfolders, because deleting the folder removes them too.
        // CountBackupFiles counts only the top level, matching the extension anywhere in the name.
        var count = await Task.Run(() => Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count()
            : 0);
        // An empty or missing folder has nothing to lose, so there is no need to ask.
        if (count == 0) return true;

        var message = $"\"Delete after Archiving\" is on. Once the zip is made, this backup folder and all {count} " +
            $"file{(count == 1 ? "" : "s")} in it are deleted. The zip is then the only copy.";
        return await _dialogService.ShowYesNoDialogAsync(
            message + Environment.NewLine + Environment.NewLine + "Continue?",
            folder, "Archive " + srcExt + " Backups");
    }

    internal static int CountBackupFiles(string srcExt)
    {
        if (!Constants.ExtensionToFolder.TryGetValue(srcExt, out var folder) || !Directory.Exists(folder))
            return 0;
        // The pattern "*.bak*" also matches names where ".bak" is not the last extension, such as
        // "x.bak.psarc".
        return Directory.EnumerateFiles(folder, "*" + srcExt + "*").Count();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BakHeader), nameof(HasBak))]
    public partial int BakCount { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CorHeader), nameof(HasCor))]
    public partial int CorCount { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MaxHeader), nameof(HasMax))]
    public partial int MaxCount { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OrgHeader), nameof(HasOrg))]
    public partial int OrgCount { get; set; }

    /// <summary>Deletes the backup folder once its archive is made.</summary>
    [ObservableProperty]
    public partial bool DeleteAfterArchiving { get; set; }

    public string BakHeader => $".bak ({BakCount})";
    public string CorHeader => $".cor ({CorCount})";
    public string MaxHeader => $".max ({MaxCount})";
    public string OrgHeader => $".org ({OrgCount})";

    public bool HasBak => BakCount > 0;
    public bool HasCor => CorCount > 0;
    public bool HasMax => MaxCount > 0;
    public bool HasOrg => OrgCount > 0;

    /// <summary>
    /// Recount the .bak/.cor/.max/.org files in their backup folders - the numbers
    /// on the headers, and whether the restore buttons enable.
    /// </summary>
    [RelayCommand]
    public async Task RefreshBackupCounts()
    {
        // The four counts are taken together off the UI thread, then assigned on it.
        var (bak, cor, max, org) = await Task.Run(() => (
            CountBackupFiles(".bak"),
            CountBackupFiles(".cor"),
            CountBackupFiles(".max"),
            CountBackupFiles(".org")));
        BakCount = bak;
        CorCount = cor;
        MaxCount = max;
        OrgCount = org;
    }

    /// <summary>
    /// Copy one kind of backup back over the song files of the same name in the 'dlc' folder.
    /// Irreversible, so it confirms first.
    /// </summary>
    [RelayCommand]
    public async Task RestoreBackup(string srcExt)
    {
        if (!Constants.ExtensionToFolder.TryGetValue(srcExt, out var folder))
        {
            _logger.LogWarning("Invalid backup extension...");
            return;
        }

        var count = await Task.Run(() => CountBackupFiles(srcExt));
        if (count == 0)
        {
            await _dialogService.ShowSimpleDialogAsync("There are no " + srcExt + " backups to restore.");
            return;
        }

        // The count here comes from the same filter CountBackupFiles uses, so it may differ from
        // what RestoreBackups actually copies.
        var question = $"Restore {count} {srcExt} backup file{(count == 1 ? "" : "s")} to your 'dlc' folder?";
        if (!await _dialogService.ShowYesNoDialogAsync(
                question + Environment.NewLine + Environment.NewLine +
                "Each one is copied over the song file of the same name. Any repair or edit made to those songs since the backup is lost. This can't be undone.",
                folder, "Restore " + srcExt + " Backups"))
            return;

        var progress = CreateFileOperationProgress();
        await _fileTools.RestoreBackups(srcExt, folder, progress);
    }

    /// <summary>
    /// Move the selected songs into a folder the user picks with a folder dialog. Songs share a
    /// file when they come from one pack, so the whole pack file moves and the confirmation says
    /// how many other songs go with it. Files keep their names; an existing file at the destination
    /// is skipped. The move can be undone right after.
    /// </summary>
    [RelayCommand]
    public async Task MoveSongs()
    {
        var songs = await RequireSelectionAsync("move");
        if (songs == null) return;

        // Get the destination folder first, so the confirmation below can name it.
        var destFolder = await _dialogService.ShowOpenFolderDialogAsync(
            "Select destination folder", _appSettings.Rs2DlcFolder);
        if (string.IsNullOrEmpty(destFolder)) return;

        var groups = SongFileGroups.Plan(
            songs, _sharedData.ReadCollection(c => c.ToList()));
        // selectedRows counts selected songs. carried counts the unselected songs that share a
        // pack file with them. groups.Count counts the files.
        var selectedRows = groups.Sum(g => g.SelectedRows.Count);
        var carried = groups.Sum(g => g.Rows.Count - g.SelectedRows.Count);

        // Songs that share a pack file with a selected song move with it.
        var confirm = $"Move {selectedRows} song{(selectedRows == 1 ? "" : "s")} " +
            $"({groups.Count} file{(groups.Count == 1 ? "" : "s")}) to this folder?" +
            (carried > 0 ? $" {carried} other song(s) share the same pack file(s) and move with " +
                "them." : "") + " You can undo it right after.";

        if (!await _dialogService.ShowYesNoDialogAsync(confirm, destFolder, "Move Songs"))
            return;

        // Move per FILE, not per row: one pack file carries several songs, so the whole pack moves.
        IProgress<FileOperationProgress> progress = CreateFileOperationProgress();
        var progressData = new FileOperationProgress { Total = groups.Count };
        var movedRows = new List<Song>();
        var moves = new List<MovedFile>();
        int movedFiles = 0, skippedFiles = 0, failedFiles = 0;

        // The moves run off the UI thread. The counters and lists are only read after the await,
        // so they need no locking.
        await Task.Run(() =>
        {
            foreach (var group in groups)
            {
                try
                {
                    var targetPath = Path.Combine(destFolder, group.FileName);
                    // An existing target is skipped, never overwritten, and its rows keep their
                    // old path.
                    if (File.Exists(targetPath))
                    {
                        _logger.Log(LogLevel.Warning, "File already exists at destination, skipping: " + group.FileName);
                        progressData.IncrementSkipped();
                        skippedFiles++;
                        continue;
                    }
                    var sourcePath = group.FilePath;
                    File.Move(sourcePath, targetPath);
                    // Paths are updated only after File.Move succeeds. A failed move throws first
                    // and leaves every row of that pack unchanged.
                    foreach (var song in group.Rows) song.FilePath = targetPath;
                    // The exact rows of this pack's file, so the move can be undone.
                    moves.Add(new MovedFile(sourcePath, targetPath, group.Rows.ToList()));
                    movedRows.AddRange(group.Rows);
                    movedFiles++;
                    _logger.Log(LogLevel.Information, group.Rows.Count > 1
                        ? $"Moved pack: {group.FileName} ({group.Rows.Count} songs, " +
                          $"{group.SelectedRows.Count} selected)"
                        : "Moved: " + group.FileName);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, "Failed to move " + group.FileName + ": " + ex.Message);
                    progressData.IncrementFailed();
                    failedFiles++;
                }
                // Every group counts as processed whether it moved, was skipped or failed, so
                // processed reaches Total, which is groups.Count.
                progressData.IncrementProcessed(1);
                progress.Report(progressData);
            }
        });

        _logger.Log(LogLevel.Information, $"Moved {movedFiles} file(s) / {movedRows.Count} song(s) to {destFolder}");
        _messenger.Send(new SongsChanged { Source = "SongManager" });

        var summary = SummarizeFileOp("moved", movedFiles, skippedFiles, failedFiles);
        // The undo action is offered only when at least one file moved. It is handed exactly those
        // files and their rows.
        if (moves.Count > 0)
            ShowNotice(summary, 0, "Undo move", () => UndoMoveAsync(moves));
        else
            ShowNotice(summary, 10);

        // A destination inside a scan root keeps the songs in the library, so a full repopulate
        // picks them up at their new paths. Outside every root, the moved rows are taken out of
        // both the view and the shared collection instead.
        if (IsInScanRoot(destFolder))
        {
            ClearSongSelection();
            PopulateSongManager(false);
        }
        else
        {
            // These are all the rows of each moved pack file, carried songs included, not only the
            // selected ones.
            SongCollection.RemoveRange(movedRows);
            _sharedData.WriteCollection(c => { foreach (var s in movedRows) c.Remove(s); });
            ClearSongSelection();
            RebuildSongList(false, false);
        }
    }

    /// <summary>
    /// Fold a finished file pass's counts into one summary line.
    /// </summary>
    /// <param name="verb">"moved".</param>
    internal static string SummarizeFileOp(string verb, int done, int skipped, int failed) =>
        $"{done:N0} {verb}, {skipped:N0} skipped (already exist), {failed:N0} failed";

    /// <summary>
    /// Take a move back: each file to the place its songs came from. A destination that has
    /// appeared since, or a moved file that is gone, is counted as failed rather than overwritten -
    /// the same refusal a move makes of a file already there.
    /// </summary>
    private async Task UndoMoveAsync(List<MovedFile> moves)
    {
        var restored = 0;
        var failed = 0;
        await Task.Run(() =>
        {
            foreach (var m in moves)
            {
                try
                {
                    // Skip when the moved file is gone or something now sits at the old path.
                    // Either case counts as failed, and nothing is overwritten.
                    if (!File.Exists(m.To) || File.Exists(m.From)) { failed++; continue; }
                    File.Move(m.To, m.From);
                    // Rows are pointed back at the old path only after the file is actually back
                    // there.
                    foreach (var song in m.Rows) song.FilePath = m.From;
                    restored++;
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, "Failed to undo the move of " + Path.GetFileName(m.To) + ": " + ex.Message);
                    failed++;
                }
            }
        });
        _logger.Log(LogLevel.Information, $"Undo move: {restored} file(s) back, {failed} failed.");
        _messenger.Send(new SongsChanged { Source = "SongManager" });
        ShowNotice($"{restored:N0} moved back, {failed:N0} failed", 10);
        // Always repopulates, because undo can bring files back into a scan root the move had
        // taken them out of.
        PopulateSongManager(false);
    }
}
