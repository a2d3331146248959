using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OBVERA.Core.Utils;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// The inline "find your Rocksmith" prompt the Song Manager shows when it has nothing to read and no
/// folder to look in.
/// </summary>
internal partial class SongManagerViewModel
{
    /// <summary>
    /// True when the empty-state prompt should show: there is no usable saved folder, and the library came out empty.
    /// </summary>
    [ObservableProperty] public partial bool NeedsRocksmithFolder { get; set; }

    /// <summary>True while OBVERA is still looking for a Rocksmith folder behind the prompt.</summary>
    [ObservableProperty] public partial bool IsDetectingFolder { get; set; }

    /// <summary>Each Rocksmith folder found on disk, for one tap. Several Steam libraries can each hold the game.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetectedFolder))]
    [NotifyPropertyChangedFor(nameof(DetectedFolder))]
    [NotifyPropertyChangedFor(nameof(DetectedExtrasText))]
    [NotifyPropertyChangedFor(nameof(HasDetectedExtras))]
    [NotifyPropertyChangedFor(nameof(FirstRunChooseText))]
    public partial IReadOnlyList<string> DetectedFolders { get; set; } = [];

    public bool HasDetectedFolder => DetectedFolders.Count > 0;
    /// <summary>
    /// The first entry is the main folder offered by the one-tap button; the rest are extras.
    /// </summary>
    public string DetectedFolder => DetectedFolders.Count > 0 ? DetectedFolders[0] : string.Empty;
    public bool HasDetectedExtras => DetectedFolders.Count > 1;

    /// <summary>
    /// Example: three folders read "Also found 2 more Rocksmith folders"; two name the second
    /// folder; one or none give empty text.
    /// </summary>
    public string DetectedExtrasText => DetectedFolders.Count switch
    {
        > 2 => $"Also found {DetectedFolders.Count - 1} more Rocksmith folders. Their CDLC is scanned too.",
        2 => "Also found " + DetectedFolders[1] + ". Its CDLC is scanned too.",
        _ => string.Empty
    };

    public string FirstRunChooseText => HasDetectedFolder ? "Choose another" : "Choose folder";

    /// <summary>True when the empty screen is about a folder OBVERA remembers but cannot find any more.</summary>
    public bool SavedFolderMissing => !string.IsNullOrEmpty(_appSettings?.RsInstalledDir);

    /// <summary>
    /// A saved path that is set is taken to mean missing, since the panel only shows when that
    /// folder no longer exists.
    /// </summary>
    public string FirstRunTitle => SavedFolderMissing ? "Can't find your Rocksmith folder" : "No Rocksmith folder yet";

    public string FirstRunMessage => SavedFolderMissing
        ? _appSettings.RsInstalledDir + " isn't there any more. If it's on a drive that's unplugged, connect it and restart. Or pick where Rocksmith is now. Nothing is scanned until you do."
        : "Song Manager reads your CDLC from Rocksmith's dlc folder. Nothing is scanned until you pick it.";

    /// <summary>
    /// Whether the first-run panel belongs on screen: the library came out empty and the saved folder is either
    /// not set or no longer exists.
    /// </summary>
    internal static bool RocksmithFolderNeeded(string rsInstalledDir, int songCount)
        => songCount == 0 && (string.IsNullOrEmpty(rsInstalledDir) || !Directory.Exists(rsInstalledDir));

    /// <summary>
    /// The folder counts as Rocksmith only when it has a dlc subfolder; blank paths are rejected
    /// before any disk check.
    /// </summary>
    internal static bool IsRocksmithFolder(string path)
        => !string.IsNullOrWhiteSpace(path) && Directory.Exists(Path.Combine(path, "dlc"));

    /// <summary>Arm the panel and start the detection pass.</summary>
    internal void ShowFirstRunPanel()
    {
        NeedsRocksmithFolder = true;
        // These read the saved folder but are not generated properties, so they are raised by hand
        // each time the panel is armed.
        OnPropertyChanged(nameof(FirstRunTitle));
        OnPropertyChanged(nameof(FirstRunMessage));
        IsDetectingFolder = true;
        // Not awaited: the panel shows at once, and Finish clears IsDetectingFolder when the
        // search ends.
        DetectFoldersAsync();
    }

    /// <summary>
    /// Look for Rocksmith behind the prompt. The result is written to the log.
    /// Flipping <see cref="IsDetectingFolder"/> off is what lets the prompt fall back to Browse.
    /// </summary>
    private async Task DetectFoldersAsync()
    {
        // Each pass takes a new number; a later ShowFirstRunPanel makes earlier passes stale.
        int seq = ++_detectSeq;
        IReadOnlyList<string> found;
        try
        {
            found = await Task.Run(() => DetectRocksmithFolders());
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, "Looking for Rocksmith failed: " + ex.Message);
            // A failed search counts as finding nothing, so the prompt still leaves the detecting
            // state and offers Browse.
            found = [];
        }

        // The continuation may resume off the UI thread, and the bound properties must be set on
        // it.
        if (Dispatcher.UIThread.CheckAccess()) Finish();
        else Dispatcher.UIThread.Post(Finish);

        void Finish()
        {
            // A panel that re-shows owns its own lookup; a stale one must not rewrite its answer.
            if (seq != _detectSeq) return;
            if (found.Count > 0)
                _logger.Log(LogLevel.Information, "Found Rocksmith: " + string.Join(", ", found));
            DetectedFolders = found;
            IsDetectingFolder = false;
        }
    }

    /// <summary>
    /// The panel's own offer: one tap to the Rocksmith folder OBVERA already found. Every found folder goes in.
    /// </summary>
    [RelayCommand]
    private void UseDetectedFolder()
    {
        if (!HasDetectedFolder) return;
        // The first folder becomes the main one and every other found folder is added as an extra
        // dlc folder.
        CommitRocksmithFolder(DetectedFolders[0], DetectedFolders.Skip(1));
    }

    /// <summary>The panel's fallback: let the user point at the folder, defaulting to the found folder or Steam's.</summary>
    [RelayCommand]
    private async Task ChooseRocksmithFolder()
    {
        string? suggested = HasDetectedFolder ? DetectedFolder : SteamExtensions.GetSteamDirectory();
        string? path = await _dialogService.ShowOpenFolderDialogAsync(
            "Choose your Rocksmith 2014 folder", suggested);
        if (string.IsNullOrEmpty(path)) return; // dismissed - the panel stays put

        // A wrong pick keeps the panel open and saves nothing.
        if (!IsRocksmithFolder(path))
        {
            await _dialogService.ShowSimpleDialogAsync(
                "That folder has no dlc folder inside. Pick the Rocksmith 2014 folder itself, the one with Rocksmith2014.exe.");
            return;
        }

        CommitRocksmithFolder(path, []);
    }

    /// <summary>Remember the chosen folder(s) persistently and reload the library.</summary>
    private void CommitRocksmithFolder(string main, IEnumerable<string> extras)
    {
        _appSettings.RsInstalledDir = main;
        foreach (string extra in extras)
        {
            // Case-insensitive checks keep the main folder and existing entries from being added
            // twice.
            if (string.Equals(extra, main, StringComparison.OrdinalIgnoreCase)) continue;
            if (_appSettings.AdditionalDlcDirectories.Any(d => string.Equals(d, extra, StringComparison.OrdinalIgnoreCase))) continue;
            _appSettings.AdditionalDlcDirectories.Add(extra);
        }
        _appSettings.SaveSettingsToFile(_appSettings.CurrentDataGrid, false);

        _logger.Log(LogLevel.Information, "Rocksmith folder set from Song Manager: " + main);
        NeedsRocksmithFolder = false;
        PopulateSongManager(false); // rescans the new dlc folder
    }

    /// <summary>
    /// Re-evaluate the first-run condition, so the prompt is hidden once a usable folder is known.
    /// </summary>
    private void RecheckFirstRunPanel()
    {
        // Passes 0 songs so the check turns on the folder alone: a folder that now exists hides
        // the prompt.
        if (NeedsRocksmithFolder && !RocksmithFolderNeeded(_appSettings.RsInstalledDir, 0))
            NeedsRocksmithFolder = false;
    }
}
