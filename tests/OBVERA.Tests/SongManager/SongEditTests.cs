using Avalonia.Headless.XUnit;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Plugins.SongManager;
using OBVERA.Tests.LocalTools.Tools;
using OBVERA.UserInterface.ViewModels;
using static OBVERA.Tests.SongManager.SongManagerHost;

namespace OBVERA.Tests.SongManager;

[Collection("Work folder files")]
public class SongEditTests
{
    /// <summary>The page over a game folder holding one package of its own, scanned and highlighted.</summary>
    /// <param name="others">More songs in the library, written before the scan.</param>
    private static async Task<(SongManagerViewModel Vm, Song Song)> OneSong(TestSong package, string fileName, params TestSong[] others)
    {
        var host = new SongManagerHost();
        string path = await package.WriteAsync(Path.Combine(host.Root, "dlc", fileName));
        foreach (var other in others)
            await other.WriteAsync(Path.Combine(host.Root, "dlc", other.DlcKey.ToLowerInvariant() + "_p.psarc"));
        var vm = host.ViewModel;
        await WaitUntil(() => vm.SongCollection.Count == 1 + others.Length && ScanEnded(vm));
        var song = vm.SongCollection.Single(s => s.FilePath == path);
        // Highlighted in the grid, which makes it the collection view's current row.
        vm.ClickSelectedItems = [song];
        vm.SongCollectionView!.MoveCurrentTo(song);
        return (vm, song);
    }

    private static async Task<Song> Reread(string path) => (await new ToolServices().Explorer.ParseFile(path))!.Single();

    private static async Task<T> OpenDialog<T>(SongManagerViewModel vm, Func<Task> open)
    {
        await open();
        Assert.True(vm.IsDialogOpen);
        return Assert.IsType<T>(vm.DialogContent);
    }

    [AvaloniaFact]
    public async Task EditSongInfoWritesThePackageAndTheGridRow()
    {
        var (vm, song) = await OneSong(new TestSong { DlcKey = "EditInfo", Title = "Old Title" }, $"editinfo{Guid.NewGuid():N}_p.psarc");
        var dialog = await OpenDialog<EditSongDialogViewModel>(vm, () => vm.EditSongInformationCommand.ExecuteAsync(null));

        dialog.TitleName = "New Title";
        dialog.ArtistName = "New Artist";
        dialog.Year = "1999";
        await dialog.SaveCommand.ExecuteAsync(null);

        Assert.True(dialog.Error == "", dialog.Error);
        Assert.False(vm.IsDialogOpen);
        var onDisk = await Reread(song.FilePath);
        Assert.Equal(("New Title", "New Artist", 1999), (onDisk.Title.Value, onDisk.ArtistName.Value, onDisk.Year));
        Assert.True(File.Exists(Path.Combine(Constants.RemasteredOrgFolder, Path.GetFileNameWithoutExtension(song.FilePath) + ".org.psarc")));
        // The grid shows the collection view's rows.
        var row = Assert.Single(vm.SongCollectionView!.Cast<Song>());
        Assert.Equal(("New Title", "New Artist", 1999), (row.Title.Value, row.ArtistName.Value, row.Year));
    }

    [AvaloniaFact]
    public async Task RescanSelectedRereadsAPackageChangedOnDisk()
    {
        var (vm, song) = await OneSong(new TestSong { DlcKey = "Rescan", Title = "Before" }, $"rescan{Guid.NewGuid():N}_p.psarc");
        await new TestSong { DlcKey = "Rescan", Title = "After" }.WriteAsync(song.FilePath);

        await vm.RescanSelectedSongsCommand.ExecuteAsync(null);

        Assert.Equal("After", Assert.Single(vm.SongCollectionView!.Cast<Song>()).Title.Value);
    }

    [AvaloniaFact]
    public async Task ChangingTheDlcKeyRebuildsThePackageUnderTheNewKey()
    {
        var (vm, song) = await OneSong(new TestSong { DlcKey = "OldKey", AudioSeconds = 1 }, $"rekey{Guid.NewGuid():N}_p.psarc",
            new TestSong { DlcKey = "Before" }, new TestSong { DlcKey = "After" });
        var dialog = await OpenDialog<EditSongDialogViewModel>(vm, () => vm.EditSongInformationCommand.ExecuteAsync(null));

        dialog.DlcKey = "NewKey";
        await dialog.SaveCommand.ExecuteAsync(null);

        Assert.True(dialog.Error == "", dialog.Error);
        Assert.Equal("NewKey", (await Reread(song.FilePath)).DlcKey);
        // The grid holds the re-read song, still highlighted.
        Assert.Equal("NewKey", Assert.IsType<Song>(vm.SongCollectionView!.CurrentItem).DlcKey);
    }

    [AvaloniaFact]
    public async Task EditingAnArrangementWritesItsTonesScrollSpeedAndTuning()
    {
        var (vm, song) = await OneSong(new TestSong { DlcKey = "EditArr" }, $"editarr{Guid.NewGuid():N}_p.psarc");
        var dialog = await OpenDialog<ArrangementEditorDialogViewModel>(vm, () => vm.EditArrangementsCommand.ExecuteAsync(null));

        var lead = dialog.Arrangements.Single();
        lead.ToneBase = "Clean";
        lead.Tones = "Clean,Crunch";
        lead.ScrollSpeed = "2.0";
        lead.TuningValues = "-2,0,0,0,0,0";
        await dialog.SaveCommand.ExecuteAsync(null);

        Assert.True(dialog.Error == "", dialog.Error);
        Assert.False(vm.IsDialogOpen);
        var onDisk = (await Reread(song.FilePath)).Arrangements.Single();
        Assert.Equal(("Clean", 2.0f), (onDisk.ToneBase, onDisk.ScrollSpeed!.Value));
        Assert.Equal(new short[] { -2, 0, 0, 0, 0, 0 }, onDisk.TuningOffsets);
        Assert.Equal(new short[] { -2, 0, 0, 0, 0, 0 }, vm.SongCollection.Single().Arrangements.Single().TuningOffsets);
    }

    [AvaloniaFact]
    public void TheDetailPanelOpensAtItsDefaultWidth()
    {
        using var host = new SongManagerHost(songs: [NewSong("Alpha", 1990)]);
        var view = host.ShowView();

        host.ViewModel.ToggleDetailPanelCommand.Execute(null);

        Assert.Equal(320, view.SongGridHost.ColumnDefinitions[2].Width.Value);
    }

    [AvaloniaFact]
    public async Task WithNothingSelectedTheEditDialogsDoNotOpen()
    {
        var vm = new SongManagerHost(songs: [NewSong("Alpha", 1990)]).ViewModel;

        await vm.EditSongInformationCommand.ExecuteAsync(null);
        await vm.EditArrangementsCommand.ExecuteAsync(null);

        Assert.False(vm.IsDialogOpen);
    }

    [AvaloniaFact]
    public async Task AFailedBackupLeavesThePackageAndTheSongUntouched()
    {
        var (vm, song) = await OneSong(new TestSong { DlcKey = "NoBackup", Title = "Kept" }, $"nobackup{Guid.NewGuid():N}_p.psarc");
        // A folder where the backup copy would go makes the copy fail.
        Directory.CreateDirectory(Path.Combine(Constants.RemasteredOrgFolder, Path.GetFileNameWithoutExtension(song.FilePath) + ".org.psarc"));
        var dialog = await OpenDialog<EditSongDialogViewModel>(vm, () => vm.EditSongInformationCommand.ExecuteAsync(null));

        dialog.TitleName = "Changed";
        await dialog.SaveCommand.ExecuteAsync(null);

        Assert.Contains("Couldn't back up", dialog.Error);
        Assert.True(vm.IsDialogOpen);
        Assert.Equal("Kept", song.Title.Value);
        Assert.Equal("Kept", (await Reread(song.FilePath)).Title.Value);
    }
}
