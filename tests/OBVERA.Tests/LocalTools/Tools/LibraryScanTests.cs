using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.FileOperations;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools.Tools;

public class LibraryScanTests
{
    [AvaloniaFact]
    public async Task TwoPackagesScanIntoSongsAndTheDisabledOneIsMarked()
    {
        var services = new ToolServices();
        string dlc = TestWorkFolder.NewFolder();
        await new TestSong { DlcKey = "FirstSong", Title = "First", Year = 1999 }.WriteAsync(Path.Combine(dlc, "first_p.psarc"));
        await new TestSong
        {
            DlcKey = "SecondSong", Title = "Second",
            Arrangements = [new("Lead", [-2, 0, 0, 0, 0, 0]), new("Bass", [-2, 0, 0, 0, 0, 0])],
        }.WriteAsync(Path.Combine(dlc, "second_p.disabled.psarc"));
        var scanner = new FileScanner(services.Logger, services.Settings, services.Explorer, services.SharedData);
        var songs = new RangeObservableCollection<Song>();

        await scanner.ParseSongs(songs, scanner.FilesList(dlc), new Progress<FileOperationProgress>());
        Dispatcher.UIThread.RunJobs();

        var first = Assert.Single(songs, s => s.DlcKey == "FirstSong");
        var second = Assert.Single(songs, s => s.DlcKey == "SecondSong");
        Assert.Equal(("Yes", "No"), (first.Enabled, second.Enabled));
        Assert.Equal(("Test Artist", "First", 1999, "Charter", 1f),
            (first.ArtistName.Value, first.Title.Value, first.Year, first.PackageAuthor, first.Version));
        Assert.Equal(["Lead", "Bass"], second.Arrangements.Select(a => a.ArrangementName));
        Assert.All(second.Arrangements, a => Assert.Equal("Drop D", a.Tuning));
        Assert.Equal(4, second.Arrangements[0].NoteCount);
        Assert.Contains(SongIssueType.NoDynamicDifficulty, second.QualityIssues);
    }
}
