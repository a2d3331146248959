/*
 * Receives song messages and turns them into view updates on the UI thread, and builds the Command
 * Palette entries for the Song Manager. Both Receive handlers run their work inline when already
 * on the UI thread and post it otherwise. SelectSongsByPath rewrites the ticked state of the whole
 * shared song collection in one write. The palette list is rebuilt from current state on each
 * call, with entries gated by whether normalization is running, whether MenuStripEnabled is set,
 * whether any songs are ticked, and whether updates or saved views exist.
 */
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.LocalTools.DlcImageOperations;
using OBVERA.Core.Messages;
using OBVERA.UserInterface.Palette;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Threading;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// Selection messages and the Command Palette commands for the Song Manager view.
/// </summary>
internal partial class SongManagerViewModel
{
    public void Receive(SongUserDataChanged message)
    {
        // RowVersion is only ever bumped on the UI thread, whichever thread sent the message.
        if (Dispatcher.UIThread.CheckAccess()) RowVersion++; else Dispatcher.UIThread.Post(() => RowVersion++);
    }

    public void Receive(SelectSongsRequested message)
    {
        if (Dispatcher.UIThread.CheckAccess()) SelectSongsByPath(message.FilePaths);
        else Dispatcher.UIThread.Post(() => SelectSongsByPath(message.FilePaths));
    }

    /// <summary>
    /// Tick exactly the songs with the given file paths and untick all others, then clear the click selection and
    /// refresh the status text. Returns the ticked count.
    /// </summary>
    internal int SelectSongsByPath(IReadOnlyList<string> filePaths)
    {
        // Paths match case-insensitively and repeats collapse; paths with no song in the library
        // are ignored. For example, ["C:\\dlc\\A.psarc", "c:\\DLC\\a.PSARC"] against one song at
        // "C:\\dlc\\a.psarc" ticks that song and returns 1.
        var wanted = new HashSet<string>(filePaths, System.StringComparer.OrdinalIgnoreCase);
        int ticked = 0;
        // Every song in the collection is assigned, so songs not in the list are unticked; an
        // empty list unticks all of them and returns 0.
        _sharedData.WriteCollection(c =>
        {
            foreach (Song s in c)
            {
                s.Selected = wanted.Contains(s.FilePath);
                // The count is of songs, not paths, so two songs sharing one file path both count.
                if (s.Selected) ticked++;
            }
        });
        ClickSelectedItems.Clear();
        UpdateStatusText();
        return ticked;
    }

    #region Command Palette (Ctrl+K)

    [RelayCommand]
    public void FullRescan()
    {
        // Passes true to PopulateSongManager, the flag this palette describes as re-reading every
        // file; other callers pass false.
        PopulateSongManager(true);
    }

    public string? PaletteContext
    {
        get
        {
            int n = SelectedItems.OfType<Song>().Count();
            // No ticked songs gives null; larger counts use N0 grouping, so 1234 reads "1,234
            // songs selected" in an English culture.
            return n switch { 0 => null, 1 => "1 song selected", _ => $"{n:N0} songs selected" };
        }
    }

    public IEnumerable<PaletteCommand> GetPaletteCommands()
    {
        // The stop entry is offered whenever normalization is running, even with nothing ticked or
        // the menu strip disabled.
        if (NormalizeAudioVolumeCommand.IsRunning)
            yield return new PaletteCommand("Selected songs", "Stop normalizing volume", NormalizeAudioVolumeCancelCommand, Keywords: "cancel lufs loudness audio");

        // Per-song actions act on the ticked songs, so they are offered only when something is ticked.
        if (MenuStripEnabled && SelectedItems.OfType<Song>().Any())
        {
            yield return new PaletteCommand("Selected songs", "Run repairs…",
                RunSelectedRepairsCommand, Hint: "Uses the ticked repair options", Keywords: "fix");
            yield return new PaletteCommand("Selected songs", "Normalize volume",
                NormalizeAudioVolumeCommand, Keywords: "lufs loudness audio");
            yield return new PaletteCommand("Selected songs", "Fix AppID",
                FixAppIdCommand);
            yield return new PaletteCommand("Selected songs", "Edit song info…",
                EditSongInformationCommand, Gesture: "Ctrl+E");
            yield return new PaletteCommand("Selected songs", "Edit arrangements…",
                EditArrangementsCommand);
            yield return new PaletteCommand("Selected songs", "Enable / disable",
                ToggleEnableDisableSongsCommand, Gesture: "Ctrl+D");
            yield return new PaletteCommand("Selected songs", "Move…",
                MoveSongsCommand);
            yield return new PaletteCommand("Selected songs", "Copy…",
                CopySongsCommand);
            yield return new PaletteCommand("Selected songs", "Back up",
                HandleSongBackupCommand);
            yield return new PaletteCommand("Selected songs", "Delete…", HandleSongDeleteCommand, Gesture: "Del");
            yield return new PaletteCommand("Selected songs", "Show in File Explorer",
                RevealInExplorerCommand, Keywords: "folder open");
            yield return new PaletteCommand("Selected songs", "View on Ignition",
                ViewOnIgnitionCommand);
            yield return new PaletteCommand("Selected songs", "Check for update",
                CheckSongUpdateCommand, Keywords: "ignition version");
            // One entry per theme the theme designer saved.
            if (Directory.Exists(Constants.TaggerTemplatesFolder))
                foreach (string dir in Directory.GetDirectories(Constants.TaggerTemplatesFolder).Where(d => File.Exists(Path.Combine(d, TaggerConstants.DefaultThemeFileName))))
                    yield return new PaletteCommand("Selected songs", "Tag album art: " + Path.GetFileName(dir), TagAlbumArtCommand, Parameter: Path.GetFileName(dir), Keywords: "theme badge");
        }
        // Tagging and rating need ticked songs but not MenuStripEnabled, so they stay available
        // when the per-song file actions are hidden.
        if (SelectedItems.OfType<Song>().Any())
        {
            yield return new PaletteCommand("Selected songs", "Add tag…", OpenTagEditorCommand, Gesture: "Ctrl+T", Keywords: "tags label");
            yield return new PaletteCommand("Selected songs", "New tag…", NewTagForSelectedCommand, Keywords: "tags create label");
            // Counting down lists "Rate 5 stars" first; the star count goes to RateSelectedCommand
            // as a string, "5" to "1", and "Clear rating" below sends "0".
            for (int s = 5; s >= 1; s--)
                yield return new PaletteCommand("Selected songs", s == 1 ? "Rate 1 star" : $"Rate {s} stars", RateSelectedCommand, Parameter: s.ToString(), Gesture: "Alt+" + s, Keywords: "rating rate stars");
            yield return new PaletteCommand("Selected songs", "Clear rating", RateSelectedCommand, Parameter: "0", Gesture: "Alt+0", Keywords: "rating rate stars unrate");
        }
        // Library-wide file work (rescans, comparison, backup, dlc cleanup) is offered only when
        // MenuStripEnabled is set.
        if (MenuStripEnabled)
        {
            yield return new PaletteCommand("Library", "Rescan", TriggerRescanCommand, Gesture: "F5");
            yield return new PaletteCommand("Library", "Full rescan", FullRescanCommand, Hint: "Re-reads every file", Gesture: "Shift+F5", Keywords: "reparse");
            yield return new PaletteCommand("Library", "Compare collection with Ignition", CompareCollectionCommand, Keywords: "updates outdated");
            yield return new PaletteCommand("Library", "Back up song library…", BackupSongLibraryCommand, Keywords: "backup copy dlc");
            yield return new PaletteCommand("Library", "Clean 'dlc' folder…", CleanDlcFolderCommand, Keywords: "leftover bak cor max org dup");
        }
        // Shown only while UpdateCount is above zero, with the banner's count text as its hint.
        if (UpdateCount > 0)
            yield return new PaletteCommand("Library", "Review updates on Ignition", ReviewUpdatesCommand, Hint: UpdateBannerCountText, Keywords: "outdated newer version");
        // From here on every entry is always offered; each saved view adds one entry carrying its
        // name as the command parameter.
        yield return new PaletteCommand("Library", "Save as view…", SaveCurrentViewCommand, Gesture: "Ctrl+Shift+S", Keywords: "saved filter preset");
        yield return new PaletteCommand("Library", "View: All songs", ApplyAllSongsViewCommand, Keywords: "saved view reset show everything");
        foreach (string name in SavedViewNames)
            yield return new PaletteCommand("Library", "View: " + name, ApplySavedViewCommand, Parameter: name, Keywords: "saved view filter preset");
        yield return new PaletteCommand("Library", "Manage tags…", ManageTagsCommand, Keywords: "rename delete create tag");
        yield return new PaletteCommand("Library", "Reload play stats", ReloadPlayStatsCommand, Keywords: "mastery profile plays");
        yield return new PaletteCommand("Library", "Select all", SelectAllSongsCommand, Gesture: "Ctrl+A");
        yield return new PaletteCommand("Library", "Clear search", ClearSearchCommand);
        yield return new PaletteCommand("Library", "Clear filters", ClearAdvancedFiltersCommand);
        yield return new PaletteCommand("Library", "Table options…", OpenTableOptionsCommand, Keywords: "columns");
        yield return new PaletteCommand("Library", "Tag theme designer…", OpenThemeDesignerCommand, Keywords: "album art");
        yield return new PaletteCommand("Library", "Smart list…", OpenSmartListCommand, Keywords: "profile song list favorites");
    }

    /// <summary>
    /// Puts the palette text into SearchText and runs the normal search with it, always reporting
    /// the text as handled.
    /// </summary>
    public bool TryPaletteSearch(string text)
    {
        SearchText = text;
        PerformSearchCommand.Execute(null);
        return true;
    }

    #endregion
}
