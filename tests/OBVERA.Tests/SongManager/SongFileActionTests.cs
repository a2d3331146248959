using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.Plugins.SongManager;
using OBVERA.Tests.Core;
using OBVERA.Tests.LocalTools.Tools;
using static OBVERA.Tests.SongManager.SongManagerHost;

namespace OBVERA.Tests.SongManager;

/// <summary>The Song Manager's jobs on song files: enable/disable, delete, back up, move, copy, artist folders, backup archives.</summary>
[Collection("Work folder files")]
public class SongFileActionTests
{
    private readonly (IDialogService Service, Dialogs Answers) _dialogs = Dialogs.Create();
    private Dialogs Said => _dialogs.Answers;

    /// <summary>The page over a dlc folder holding one package per title, scanned as the page does when its library is empty.</summary>
    private async Task<SongManagerHost> Library(params string[] titles)
    {
        var host = new SongManagerHost(services: s => s.AddSingleton(_dialogs.Service));
        foreach (string title in titles)
            await new TestSong { DlcKey = title + "Key", Title = title, Artist = "Band " + title }
                .WriteAsync(Path.Combine(host.Root, "dlc", title.ToLowerInvariant() + "_p.psarc"));
        var vm = host.ViewModel;
        await WaitUntil(() => vm.SongCollection.Count == titles.Length && vm.MenuStripEnabled && ScanEnded(vm));
        return host;
    }

    private static Task RunFromPalette(SongManagerViewModel vm, string label)
    {
        var entry = vm.GetPaletteCommands().Single(c => c.Label == label);
        return ((IAsyncRelayCommand)entry.Command).ExecuteAsync(entry.Parameter);
    }

    private static string Dlc(SongManagerHost host, string name) => Path.Combine(host.Root, "dlc", name);

    [AvaloniaFact]
    public async Task EnableDisableRenamesTheFileAndTheRowShowsIt()
    {
        var host = await Library("Alpha");
        var vm = host.ViewModel;
        var song = vm.SongCollection.Single();
        song.Selected = true;
        vm.UpdateStatusText();
        Assert.Equal("Disable", vm.ToggleSelectionText);

        await RunFromPalette(vm, "Enable / disable");

        Assert.True(File.Exists(Dlc(host, "alpha_p.disabled.psarc")));
        Assert.False(File.Exists(Dlc(host, "alpha_p.psarc")));
        Assert.Equal(Dlc(host, "alpha_p.disabled.psarc"), song.FilePath);
        Assert.Equal("No", song.Enabled);
        Assert.Equal("Enable", vm.ToggleSelectionText);

        await RunFromPalette(vm, "Enable / disable");

        Assert.True(File.Exists(Dlc(host, "alpha_p.psarc")));
        Assert.Equal("Yes", song.Enabled);
    }

    [AvaloniaFact]
    public async Task DeleteRemovesTheFileAndItsRow()
    {
        var host = await Library("Alpha", "Beta");
        var vm = host.ViewModel;
        vm.SongCollection.Single(s => s.Title.Value == "Alpha").Selected = true;

        await RunFromPalette(vm, "Delete…");

        Assert.False(File.Exists(Dlc(host, "alpha_p.psarc")));
        Assert.Equal(["Beta"], vm.SongCollection.Select(s => s.Title.Value));
        Assert.Equal(["Beta"], host.SharedData.ReadCollection(c => c.Select(s => s.Title.Value).ToList()));
    }

    [AvaloniaFact]
    public async Task BackUpCopiesTheFileIntoTheBackupsFolder()
    {
        var host = await Library("Backupsong");
        var vm = host.ViewModel;
        vm.SongCollection.Single().Selected = true;

        await RunFromPalette(vm, "Back up");

        Assert.Equal(File.ReadAllBytes(Dlc(host, "backupsong_p.psarc")),
            File.ReadAllBytes(Path.Combine(Constants.BackupsFolder, "backupsong_p.psarc")));
        Assert.False(vm.SongCollection.Single().Selected);
    }

    [AvaloniaFact]
    public async Task ASongAnotherPageDeletedIsGoneAfterThePagesNextScan()
    {
        var host = await Library("Alpha", "Beta");
        var vm = host.ViewModel;
        // The first scan has saved and shown the library.
        await WaitUntil(() => vm.SongsMasterVisible);
        var alpha = host.SharedData.ReadCollection(c => c.Single(s => s.Title.Value == "Alpha"));
        // What the Duplicates page's Delete does: the file goes, the song leaves the library, the pages are told.
        File.Delete(alpha.FilePath);
        host.SharedData.WriteCollection(c => c.Remove(alpha));
        host.Services.GetRequiredService<IMessenger>().Send(new SongsChanged { Source = "Duplicates", Kind = ChangeKind.Deleted });

        await vm.ActivateAsync();
        await WaitUntil(() => vm.MenuStripEnabled && !File.ReadAllText(host.SongsInfoPath).Contains("alpha_p.psarc"));

        Assert.Equal(["Beta"], vm.SongCollection.Select(s => s.Title.Value));
        Assert.Equal(["Beta"], host.SharedData.ReadCollection(c => c.Select(s => s.Title.Value).ToList()));
    }

    [AvaloniaFact]
    public async Task LibraryBackupCopiesThePackagesIntoTheChosenFolder()
    {
        var host = await Library("Alpha", "Beta");
        string chosen = TestWorkFolder.NewFolder();
        Said.Folders.Enqueue(chosen);

        await RunFromPalette(host.ViewModel, "Back up song library…");

        string backup = Assert.Single(Directory.GetDirectories(chosen));
        Assert.StartsWith("OBVERA Library Backup ", Path.GetFileName(backup));
        Assert.Equal(File.ReadAllBytes(Dlc(host, "alpha_p.psarc")), File.ReadAllBytes(Path.Combine(backup, "alpha_p.psarc")));
        Assert.Equal(File.ReadAllBytes(Dlc(host, "beta_p.psarc")), File.ReadAllBytes(Path.Combine(backup, "beta_p.psarc")));
    }

    [AvaloniaFact]
    public async Task MoveTakesTheSongOutAndUndoBringsItBack()
    {
        var host = await Library("Alpha", "Beta");
        var vm = host.ViewModel;
        string elsewhere = TestWorkFolder.NewFolder();
        Said.Folders.Enqueue(elsewhere);
        vm.SongCollection.Single(s => s.Title.Value == "Alpha").Selected = true;

        await RunFromPalette(vm, "Move…");

        Assert.True(File.Exists(Path.Combine(elsewhere, "alpha_p.psarc")));
        Assert.False(File.Exists(Dlc(host, "alpha_p.psarc")));
        Assert.Equal(["Beta"], vm.SongCollection.Select(s => s.Title.Value));
        Assert.Equal("Undo move", vm.NoticeActionText);

        await vm.RunNoticeActionCommand.ExecuteAsync(null);
        await WaitUntil(() => vm.SongCollection.Count == 2 && vm.MenuStripEnabled);

        Assert.True(File.Exists(Dlc(host, "alpha_p.psarc")));
        Assert.False(File.Exists(Path.Combine(elsewhere, "alpha_p.psarc")));
        Assert.Equal(Dlc(host, "alpha_p.psarc"), vm.SongCollection.Single(s => s.Title.Value == "Alpha").FilePath);
    }

    [AvaloniaFact]
    public async Task MovingIntoAnotherSongFolderKeepsTheSongInTheLibrary()
    {
        var host = await Library("Alpha", "Beta");
        var vm = host.ViewModel;
        string extra = TestWorkFolder.NewFolder();
        host.Settings.AdditionalDlcDirectories.Add(extra + Path.DirectorySeparatorChar);
        Said.Folders.Enqueue(extra);
        vm.SongCollection.Single(s => s.Title.Value == "Alpha").Selected = true;

        await RunFromPalette(vm, "Move…");
        await WaitUntil(() => vm.MenuStripEnabled && ScanEnded(vm));

        Assert.Equal(Path.Combine(extra, "alpha_p.psarc"), vm.SongCollection.Single(s => s.Title.Value == "Alpha").FilePath);
        Assert.Equal(2, host.SharedData.ReadCollection(c => c.Count));
    }

    [AvaloniaFact]
    public async Task CopyLeavesTheSongAndWritesACopy()
    {
        var host = await Library("Alpha");
        var vm = host.ViewModel;
        string elsewhere = TestWorkFolder.NewFolder();
        Said.Folders.Enqueue(elsewhere);
        vm.SongCollection.Single().Selected = true;

        await RunFromPalette(vm, "Copy…");

        Assert.Equal(File.ReadAllBytes(Dlc(host, "alpha_p.psarc")), File.ReadAllBytes(Path.Combine(elsewhere, "alpha_p.psarc")));
        Assert.Single(vm.SongCollection);
        Assert.Equal("1 copied, 0 skipped (already exist), 0 failed", vm.NoticeText);
    }

    [AvaloniaFact]
    public async Task OrganizeMovesSongsIntoArtistFoldersAndRestoreBringsThemBack()
    {
        var host = await Library("Alpha");
        var vm = host.ViewModel;
        string organized = Path.Combine(host.Root, "dlc", "Band Alpha", "BandAlpha_Alpha_v1_p.psarc");
        Said.Folders.Enqueue(Path.Combine(host.Root, "dlc"));
        vm.SongCollection.Single().Selected = true;

        await vm.OrganizeSongsIntoSubfoldersCommand.ExecuteAsync(null);
        await WaitUntil(() => vm.SongCollection.SingleOrDefault()?.FilePath == organized && vm.MenuStripEnabled);

        Assert.True(File.Exists(organized));
        Assert.False(File.Exists(Dlc(host, "alpha_p.psarc")));

        vm.SongCollection.Single().Selected = true;
        await vm.UndoOrganizeSongsIntoSubfoldersCommand.ExecuteAsync(null);
        await WaitUntil(() => vm.SongCollection.SingleOrDefault()?.FilePath == Dlc(host, "BandAlpha_Alpha_v1_p.psarc") && vm.MenuStripEnabled);

        Assert.False(Directory.Exists(Path.Combine(host.Root, "dlc", "Band Alpha")));
    }

    [AvaloniaFact]
    public async Task OrganizeRefusesAFolderOutsideDlc()
    {
        var host = await Library("Alpha");
        var vm = host.ViewModel;
        Said.Folders.Enqueue(TestWorkFolder.NewFolder());
        vm.SongCollection.Single().Selected = true;

        await vm.OrganizeSongsIntoSubfoldersCommand.ExecuteAsync(null);

        Assert.StartsWith("Pick the 'dlc' folder or a folder inside it.", Assert.Single(Said.Messages));
        Assert.True(File.Exists(Dlc(host, "alpha_p.psarc")));
        Assert.Equal("", host.Settings.OrganizeArtistFoldersRoot);
    }

    [AvaloniaFact]
    public async Task ABackupIsCountedWhenTheBackupsMenuOpensAndRestoresOverTheSong()
    {
        using var host = await Library("Restoreme");
        var view = host.ShowView();
        var vm = host.ViewModel;
        string corFolder = Constants.ExtensionToFolder[".cor"];
        if (Directory.Exists(corFolder)) Directory.Delete(corFolder, true);
        Directory.CreateDirectory(corFolder);
        byte[] backup = File.ReadAllBytes(Dlc(host, "restoreme_p.psarc"));
        File.WriteAllBytes(Path.Combine(corFolder, "restoreme_p.cor.psarc"), backup);
        File.WriteAllBytes(Dlc(host, "restoreme_p.psarc"), [1, 2, 3]);
        var repairs = (MenuFlyout)view.RepairsButton.Flyout!;
        repairs.ShowAt(view.RepairsButton);
        var backups = repairs.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Backups"));

        backups.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.SubmenuOpenedEvent));
        await WaitUntil(() => vm.CorCount == 1);
        var cor = backups.Items.OfType<MenuItem>().Single(m => Equals(m.Header, ".cor (1)"));
        var restore = cor.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Restore…"));
        Assert.True(restore.IsEnabled);
        await ((IAsyncRelayCommand)restore.Command!).ExecuteAsync(restore.CommandParameter);

        Assert.Equal(backup, File.ReadAllBytes(Dlc(host, "restoreme_p.psarc")));
    }

    [AvaloniaFact]
    public async Task ArchivingZipsTheBackupsAndDeletesTheirFolder()
    {
        using var host = new SongManagerHost(services: s => s.AddSingleton(_dialogs.Service));
        var view = host.ShowView();
        string corFolder = Constants.ExtensionToFolder[".cor"];
        Directory.CreateDirectory(corFolder);
        File.WriteAllBytes(Path.Combine(corFolder, "song_p.cor.psarc"), [1, 2, 3]);
        string[] zipsBefore = Directory.GetFiles(Path.GetDirectoryName(corFolder)!, "*.zip");
        var repairs = (MenuFlyout)view.RepairsButton.Flyout!;
        repairs.ShowAt(view.RepairsButton);
        var backups = repairs.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Backups"));
        backups.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Delete after archiving")).IsChecked = true;
        var archive = backups.Items.OfType<MenuItem>().Single(m => Equals(m.Header, host.ViewModel.CorHeader))
            .Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Archive…"));

        await ((IAsyncRelayCommand)archive.Command!).ExecuteAsync(archive.CommandParameter);

        string zip = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(corFolder)!, "*.zip").Except(zipsBefore));
        Assert.EndsWith(".cor.zip", zip);
        Assert.False(Directory.Exists(corFolder));
    }

    [AvaloniaFact]
    public async Task NothingSelectedAsksForASelectionAndLeavesTheFiles()
    {
        var host = await Library("Alpha");
        var vm = host.ViewModel;

        await vm.ToggleEnableDisableSongsCommand.ExecuteAsync(null);

        Assert.StartsWith("Nothing selected.", Assert.Single(Said.Messages));
        Assert.True(File.Exists(Dlc(host, "alpha_p.psarc")));
    }
}
