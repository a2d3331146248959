using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.FileOperations;
using OBVERA.Plugins.Duplicates;
using OBVERA.Tests.Core;
using OBVERA.Tests.LocalTools.Tools;

namespace OBVERA.Tests.Duplicates;

public class DuplicatesTests
{
    private readonly ToolServices _services = new();
    private readonly string _dlc = TestWorkFolder.NewFolder();
    private readonly (IDialogService Service, Dialogs Answers) _dialogs = Dialogs.Create();
    private List<string> Notices => _dialogs.Answers.Messages;

    /// <summary>
    /// The library: copies of one song from 2020 and 2024, when asked a song pack holding it from
    /// 2019 and a disabled copy from 2022, and one other song; scanned the way Song Manager does.
    /// </summary>
    private async Task<DuplicatesViewModel> Library(bool pack = true, bool disabled = false)
    {
        await Copy("old_p.psarc", 2020);
        await Copy("new_p.psarc", 2024);
        if (pack) await Copy("samesong_songpack_p.psarc", 2019);
        if (disabled) await Copy("off_p.disabled.psarc", 2022);
        await new TestSong { DlcKey = "OtherSong", Title = "Other" }.WriteAsync(Path.Combine(_dlc, "other_p.psarc"));

        var scanner = new FileScanner(_services.Logger, _services.Settings, _services.Explorer, _services.SharedData);
        var songs = new RangeObservableCollection<Song>();
        await scanner.ParseSongs(songs, scanner.FilesList(_dlc, includeCustomPacks: true), new Progress<FileOperationProgress>());
        Dispatcher.UIThread.RunJobs();
        _services.SharedData.ReplaceCollection(songs);

        return new DuplicatesViewModel(_services.Logger, _services.Settings, _services.SharedData, _dialogs.Service,
            new DuplicateDetectionService(), _services.Messenger)
        { DuplicatesFolder = Path.Combine(_dlc, "Duplicates") };
    }

    private async Task Copy(string name, int year)
    {
        string path = await new TestSong { DlcKey = "SameSong", Title = "Same" }.WriteAsync(Path.Combine(_dlc, name));
        File.SetLastWriteTime(path, new DateTime(year, 1, 1));
    }

    private static SelectableSong Row(DuplicatesViewModel vm, string file) =>
        vm.DuplicateCollection.Single(r => Path.GetFileName(r.Song.FilePath) == file);

    [AvaloniaFact]
    public async Task ScanByDlcKeyGroupsTheCopiesAndLeavesDisabledOnesOutWhenAsked()
    {
        var vm = await Library(pack: false, disabled: true);

        await vm.ScanForDuplicatesCommand.ExecuteAsync(null);

        Assert.Equal(["new_p.psarc", "off_p.disabled.psarc", "old_p.psarc"],
            vm.DuplicateCollection.Select(r => Path.GetFileName(r.Song.FilePath)).Order());
        Assert.All(vm.DuplicateCollection, r => Assert.Equal("Test Artist – Same  (3 copies)", r.Group));
        Assert.True(vm.HasResults);

        vm.IncludeDisabled = false;
        await vm.ScanForDuplicatesCommand.ExecuteAsync(null);

        Assert.Equal(["new_p.psarc", "old_p.psarc"],
            vm.DuplicateCollection.Select(r => Path.GetFileName(r.Song.FilePath)).Order());
    }

    [AvaloniaFact]
    public async Task SelectOlderByDateTicksTheOlderCopyButNeitherTheNewestNorThePack()
    {
        var vm = await Library();
        await vm.ScanForDuplicatesCommand.ExecuteAsync(null);

        vm.SelectAllOlderByDateCommand.Execute(null);

        Assert.True(Row(vm, "old_p.psarc").IsChecked);
        Assert.False(Row(vm, "new_p.psarc").IsChecked);
        Assert.False(Row(vm, "samesong_songpack_p.psarc").IsChecked);
    }

    [AvaloniaFact]
    public async Task MovingTheTickedCopyMovesItsFileAndTakesTheSongOutOfTheLibrary()
    {
        var vm = await Library();
        var changes = new List<SongsChanged>();
        object recipient = new();
        _services.Messenger.Register<SongsChanged>(recipient, (_, m) => changes.Add(m));
        await vm.ScanForDuplicatesCommand.ExecuteAsync(null);
        vm.SelectAllOlderByDateCommand.Execute(null);
        Song old = Row(vm, "old_p.psarc").Song;

        await vm.MoveToDuplicatesFolderCommand.ExecuteAsync(null);

        Assert.False(File.Exists(Path.Combine(_dlc, "old_p.psarc")));
        Assert.True(File.Exists(Path.Combine(_dlc, "Duplicates", "old_p.psarc.dup")));
        Assert.DoesNotContain(old, _services.SharedData.ReadCollection(c => c.ToList()));
        Assert.Equal(["new_p.psarc", "samesong_songpack_p.psarc"],
            vm.DuplicateCollection.Select(r => Path.GetFileName(r.Song.FilePath)).Order());
        Assert.Equal(ChangeKind.Deleted, Assert.Single(changes).Kind);
    }

    [AvaloniaFact]
    public async Task MoveIsRefusedWhenTheLibraryChangedSinceTheScan()
    {
        var vm = await Library();
        await vm.ScanForDuplicatesCommand.ExecuteAsync(null);
        vm.SelectAllOlderByDateCommand.Execute(null);
        Song old = Row(vm, "old_p.psarc").Song;
        _services.SharedData.WriteCollection(c => c.Remove(old));

        await vm.MoveToDuplicatesFolderCommand.ExecuteAsync(null);

        Assert.Contains("The library has changed", Assert.Single(Notices));
        Assert.True(File.Exists(Path.Combine(_dlc, "old_p.psarc")));
    }

    [AvaloniaFact]
    public async Task MoveIsRefusedWhenNoCopyOfASongWouldBeLeft()
    {
        var vm = await Library(pack: false);
        await vm.ScanForDuplicatesCommand.ExecuteAsync(null);
        foreach (var row in vm.DuplicateCollection)
            row.IsChecked = true;

        await vm.MoveToDuplicatesFolderCommand.ExecuteAsync(null);

        Assert.Contains("every copy of 1 song(s)", Assert.Single(Notices));
        Assert.True(File.Exists(Path.Combine(_dlc, "old_p.psarc")));
        Assert.True(File.Exists(Path.Combine(_dlc, "new_p.psarc")));
    }
}
