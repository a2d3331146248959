/*
 * Copies the ticked songs' files to a chosen folder, and opens the focused song in the file
 * manager, EOF or DLC Builder. The copy runs on a worker thread, counting copied, skipped and
 * failed files and reporting progress after each file; afterwards it sends SongsChanged, shows a
 * summary, clears the selection, and rescans only when the destination lies inside the scan root.
 * The other three commands act only on FocusedSong, check their preconditions first and log
 * failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;

using OBVERA.Core.Entities;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;

using OBVERA.LocalTools.FileOperations;

using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// The song file commands for the Song Manager view: copying songs, revealing a song in the file manager,
/// and opening it in EOF or DLC Builder.
/// </summary>
internal partial class SongManagerViewModel
{
    [RelayCommand]
    public async Task CopySongs()
    {
        // A null result ends the command before any dialog opens.
        List<Song>? songs = await RequireSelectionAsync("copy");
        if (songs == null) return;

        // The folder dialog starts at Rs2DlcFolder; dismissing it returns empty and the command
        // stops.
        string? chosen = await _dialogService.ShowOpenFolderDialogAsync("Select destination folder", _appSettings.Rs2DlcFolder);
        string? destFolder = chosen;
        if (string.IsNullOrEmpty(destFolder)) return;

        // Empty paths are dropped and duplicates removed case-insensitively, so progress Total is
        // the number of distinct files. For example, three ticked songs where two share a path and
        // one has none give one file to copy.
        var srcFiles = songs.Where(s => !string.IsNullOrEmpty(s.FilePath)).Select(s => s.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        IProgress<FileOperationProgress> progress = CreateFileOperationProgress();
        var progressData = new FileOperationProgress { Total = srcFiles.Count };

        int copiedCount = 0;
        int copySkipped = 0;
        int copyFailed = 0;
        // The three counters are written only inside this loop and read after the await, once the
        // loop has finished.
        await Task.Run(() =>
        {
            foreach (string srcFile in srcFiles)
            {
                string fileName = Path.GetFileName(srcFile);
                try
                {
                    string destFile = Path.Combine(destFolder, fileName);
                    // An existing file at the destination is never overwritten; it is logged and
                    // counted as skipped.
                    if (File.Exists(destFile))
                    {
                        _logger.Log(LogLevel.Warning, "File already exists at destination, skipping: " + fileName);
                        progressData.IncrementSkipped();
                        copySkipped++;
                    }
                    else
                    {
                        File.Copy(srcFile, destFile);
                        copiedCount++;
                        _logger.Log(LogLevel.Information, "Copied: " + fileName);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one file is counted and logged, and the loop goes on with the
                    // next file.
                    _logger.Log(LogLevel.Error, "Failed to copy " + fileName + ": " + ex.Message);
                    progressData.IncrementFailed();
                    copyFailed++;
                }
                // Processed advances for every file whatever the outcome, so the reported progress
                // reaches Total.
                progressData.IncrementProcessed(1);
                progress.Report(progressData);
            }
        });

        _logger.Log(LogLevel.Information, $"Copied {copiedCount} file(s) to {destFolder}");
        // SongsChanged is sent even when nothing was copied.
        _messenger.Send(new SongsChanged { Source = "SongManager" });
        ShowNotice(SummarizeFileOp("copied", copiedCount, copySkipped, copyFailed));
        ClearSongSelection();
        // Copying outside the scan root leaves the loaded list as it is, with no rescan.
        if (IsInScanRoot(destFolder))
        {
            PopulateSongManager(false);
        }
    }

    [RelayCommand]
    public void RevealInExplorer()
    {
        Song? song = FocusedSong;
        if (song == null)
        {
            _logger.Log(LogLevel.Warning, "No song selected.");
            return;
        }
        // A song whose file has gone from disk is logged and nothing is opened.
        if (!File.Exists(song.FilePath))
        {
            _logger.Log(LogLevel.Warning, "File not found: " + song.FilePath);
            return;
        }
        try
        {
            ProcessHelper.RevealInFileManager(song.FilePath);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Failed to reveal in file manager: " + ex.Message);
        }
    }

    [RelayCommand]
    public void OpenInEof()
    {
        Song? song = FocusedSong;
        if (song == null)
        {
            _logger.Log(LogLevel.Warning, "No song selected for Open in EOF.");
            return;
        }
        // The EOF path must be set and point to an existing file; otherwise only a warning is
        // logged.
        if (string.IsNullOrEmpty(_appSettings.EofPath) || !File.Exists(_appSettings.EofPath))
        {
            _logger.Log(LogLevel.Warning, "EOF path is not configured.");
            return;
        }
        try
        {
            // With UseShellExecute off and the path added through ArgumentList, .NET quotes the
            // song path as one argument, so spaces in it are kept intact.
            var psi = new ProcessStartInfo(_appSettings.EofPath) { UseShellExecute = false };
            psi.ArgumentList.Add(song.FilePath);
            Process.Start(psi);
            _logger.Log(LogLevel.Information, $"Opened in EOF: {song.Title}");
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Failed to open in EOF: " + ex.Message);
        }
    }

    [RelayCommand]
    public void OpenInDlcBuilder()
    {
        Song? song = FocusedSong;
        if (song == null)
        {
            _logger.Log(LogLevel.Warning, "No song selected for Open in DLC Builder.");
            return;
        }
        // Same checks as for EOF: the DLC Builder path must be set and exist on disk.
        if (string.IsNullOrEmpty(_appSettings.DlcBuilderPath) || !File.Exists(_appSettings.DlcBuilderPath))
        {
            _logger.Log(LogLevel.Warning, "DLC Builder path is not configured.");
            return;
        }
        try
        {
            var psi = new ProcessStartInfo(_appSettings.DlcBuilderPath) { UseShellExecute = false };
            psi.ArgumentList.Add(song.FilePath);
            Process.Start(psi);
            _logger.Log(LogLevel.Information, $"Opened in DLC Builder: {song.Title}");
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Failed to open in DLC Builder: " + ex.Message);
        }
    }

    private bool CacheFromOlderVersion
    {
        get
        {
            string version = _sharedData.LoadedSongCollectionVersion;
            // Any loaded version other than exactly "0" or "0.1.4", including null or empty,
            // counts as true.
            return version != "0" && version != "0.1.4";
        }
    }
}
