using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.LocalTools.DlcImageOperations;
using OBVERA.Plugins.SongManager;
using OBVERA.Tests.Core;
using Rocksmith2014.Essentials;
using SkiaSharp;
using System.Reflection;
using OBVERA.Tests.LocalTools.Tools;
using OBVERA.UserInterface.ViewModels;
using static OBVERA.Tests.SongManager.SongManagerHost;

namespace OBVERA.Tests.SongManager;

[Collection("Work folder files")]
public class SongManagerTests
{
    private static string[] Shown(SongManagerViewModel vm) => [.. vm.DisplayedSongs.Select(s => s.Title.Value).Order()];

    [AvaloniaFact]
    public async Task FirstRunFolderScansIntoTheGridAndTheNextStartShowsTheSavedLibrary()
    {
        var host = new SongManagerHost(gameFolderSet: false);
        await new TestSong { DlcKey = "FirstSong", Title = "First" }.WriteAsync(Path.Combine(host.Root, "dlc", "first_p.psarc"));
        await new TestSong { DlcKey = "SecondSong", Title = "Second" }.WriteAsync(Path.Combine(host.Root, "dlc", "second_p.psarc"));
        var vm = host.ViewModel;
        Assert.True(vm.NeedsRocksmithFolder);
        await WaitUntil(() => !vm.IsDetectingFolder);

        vm.DetectedFolders = [host.Root];
        vm.UseDetectedFolderCommand.Execute(null);
        await WaitUntil(() => vm.SongsMasterVisible);

        Assert.Equal(host.Root, host.Settings.RsInstalledDir);
        Assert.Equal(["First", "Second"], Shown(vm));
        var next = new SongManagerHost(host.Root).ViewModel;
        await WaitUntil(() => next.SongCollection.Count == 2);
        Assert.False(next.IsScanningVisible);
    }

    [AvaloniaFact]
    public async Task ACancelledFullRescanShowsTheLibraryAgain()
    {
        var host = new SongManagerHost();
        await new TestSong { DlcKey = "FirstSong", Title = "First" }.WriteAsync(Path.Combine(host.Root, "dlc", "first_p.psarc"));
        await new TestSong { DlcKey = "SecondSong", Title = "Second" }.WriteAsync(Path.Combine(host.Root, "dlc", "second_p.psarc"));
        var vm = host.ViewModel;
        await WaitUntil(() => vm.SongCollection.Count == 2 && ScanEnded(vm));
        var scanCts = typeof(SongManagerViewModel).GetField("_scanCts", BindingFlags.Instance | BindingFlags.NonPublic)!;

        vm.FullRescanCommand.Execute(null);
        // The rescan empties the grid, then waits for the UI thread before it reads a file: Cancel is pressed then.
        while (vm.SongCollection.Count > 0) Dispatcher.UIThread.RunJobs();
        Assert.True(SpinWait.SpinUntil(() => scanCts.GetValue(vm) != null, 30_000));
        vm.CancelScanCommand.Execute(null);
        await WaitUntil(() => ScanEnded(vm));

        Assert.Equal(["First", "Second"], Shown(vm));
    }

    [AvaloniaFact]
    public void SearchNarrowsTheGridAndClearingRestoresIt()
    {
        var vm = new SongManagerHost(songs: [NewSong("Alpha", 1990), NewSong("Beta", 2005)]).ViewModel;

        vm.SearchText = "beta";
        vm.PerformSearchCommand.Execute(null);
        Assert.Equal(["Beta"], Shown(vm));
        Assert.Equal("1 match", vm.SearchMatchText);

        vm.ClearSearchCommand.Execute(null);
        Assert.Equal(["Alpha", "Beta"], Shown(vm));
    }

    [AvaloniaFact]
    public void ASavedViewBringsBackItsFilterAndColumns()
    {
        using var host = new SongManagerHost(songs: [NewSong("Alpha", 1990, enabled: "No"), NewSong("Beta", 2005)]);
        var view = host.ShowView();
        var vm = host.ViewModel;
        var year = view.SongListMaster.Columns.Single(c => Equals(c.Header, "Year"));
        vm.FilterHideDisabled = true;
        vm.ToggleColumnVisibilityCommand.Execute("Year");
        vm.SaveViewAs("Enabled only");

        vm.ApplyAllSongsViewCommand.Execute(null);
        vm.ToggleColumnVisibilityCommand.Execute("Year");
        Assert.Equal(["Alpha", "Beta"], Shown(vm));
        Assert.True(year.IsVisible);

        vm.ApplySavedViewCommand.Execute("Enabled only");
        Assert.Equal("Enabled only", vm.CurrentViewName);
        Assert.True(vm.FilterHideDisabled);
        Assert.Equal(["Beta"], Shown(vm));
        Assert.False(year.IsVisible);
    }

    [AvaloniaFact]
    public void AYearRangeFilterHidesTheRowsOutsideIt()
    {
        using var host = new SongManagerHost(songs: [NewSong("Alpha", 1990), NewSong("Beta", 2005), NewSong("Gamma", 2012)]);
        var grid = host.ShowView().SongListMaster;
        var flyout = (RangeFilterFlyout)grid.Columns.Single(c => Equals(c.Header, "Year")).FilterFlyout!;

        flyout.SetText("2000", "2010");
        Assert.True(flyout.Apply());

        Assert.Equal(["Beta"], Shown(host.ViewModel));
    }

    [AvaloniaFact]
    public void TheAuthorChecklistOpensAgainAndItsTicksFilterTheRows()
    {
        var alpha = NewSong("Alpha", 1990);
        alpha.PackageAuthor = "Ann";
        var beta = NewSong("Beta", 2005);
        beta.PackageAuthor = "Bob";
        using var host = new SongManagerHost(songs: [alpha, beta]);
        var grid = host.ShowView().SongListMaster;
        var filterButton = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().Single(h => Equals(h.Content, "Author"))
            .GetVisualDescendants().OfType<Button>().Single();
        var flyout = (Flyout)grid.Columns.Single(c => Equals(c.Header, "Author")).FilterFlyout!;

        filterButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        flyout.Hide();
        filterButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var list = ((Control)flyout.Content!).GetVisualDescendants();
        list.OfType<CheckBox>().Single(b => Equals(b.Content, "Bob")).IsChecked = false;
        list.OfType<Button>().Single(b => Equals(b.Content, "OK")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(["Alpha"], Shown(host.ViewModel));
    }

    [AvaloniaFact]
    public void PlayableFromOffLiftsTheTuningFilter()
    {
        var vm = new SongManagerHost(songs: [NewSong("Alpha", 1990), NewSong("Beta", 2005, tuning: [-2, 0, 0, 0, 0, 0])]).ViewModel;
        vm.PlayableFrom = SongManagerViewModel.PlayableTuningOptions.Single(o => o.Name == "E Standard");
        Assert.Equal(["Alpha"], Shown(vm));

        vm.PlayableFrom = SongManagerViewModel.PlayableTuningOptions[0];

        Assert.Equal(["Alpha", "Beta"], Shown(vm));
        Assert.Equal("Tuning family", vm.TuningChipText);
    }

    [AvaloniaFact]
    public async Task ThePaletteOpensTheSmartListDialog()
    {
        var vm = new SongManagerHost().ViewModel;
        var entry = vm.GetPaletteCommands().Single(c => c.Label == "Smart list…");

        entry.Command.Execute(entry.Parameter);
        await WaitUntil(() => vm.IsDialogOpen);

        var dialog = Assert.IsType<SmartListDialogViewModel>(vm.DialogContent);
        dialog.CancelCommand.Execute(null);
        Assert.False(vm.IsDialogOpen);
    }

    [AvaloniaFact]
    public async Task ThePaletteTagsTheSelectedSongsAlbumArtWithASavedTheme()
    {
        string theme = "test_" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(Constants.TaggerTemplatesFolder, theme));
        File.WriteAllText(Path.Combine(Constants.TaggerTemplatesFolder, theme, "Default.tagtheme"), "<OBVERATaggerTheme />");
        var song = NewSong("Alpha", 1990);
        song.FilePath = TestPackages.WriteEmpty(Path.Combine(TestWorkFolder.NewFolder(), "alpha_p.psarc"));
        using (var art = ImageExtensions.CreateImage(64, 64, SKColors.Gray))
        using (var dds = (MemoryStream)art.ToDds(64, 64))
            await PsarcEditor.InjectEntry(song.FilePath, "gfxassets/album_art/album_alpha_64.dds", dds.ToArray());
        var vm = new SongManagerHost(songs: [song]).ViewModel;
        song.Selected = true;

        var entry = vm.GetPaletteCommands().Single(c => c.Label == "Tag album art: " + theme);
        entry.Command.Execute(entry.Parameter);
        await WaitUntil(() => song.Tagged == SongTaggerStatus.True);
    }
}
