using OBVERA.Core.Entities;
using OBVERA.LocalTools.Inbox;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools.Tools;

public class InboxTests
{
    private readonly ToolServices _services = new();
    private readonly string _downloads = TestWorkFolder.NewFolder();
    private readonly string _dlc = TestWorkFolder.NewFolder();
    private readonly string _folders = TestWorkFolder.NewFolder();

    private DownloadsInboxService Inbox()
    {
        _services.Settings.DlMonitorDestinationFolder = _dlc;
        _services.Settings.MonitoredFolders = [_downloads];
        return new DownloadsInboxService(_services.Logger, _services.Settings, _services.SharedData, _services.Messenger,
            new InboxRepairer(_services.BuildRepair, _services.Repair), new PsarcInboxSongReader(_services.Explorer),
            new InboxFolders
            {
                Archive = Path.Combine(_folders, "Archive"),
                Quarantine = Path.Combine(_folders, "Quarantine"),
                Duplicates = Path.Combine(_folders, "Duplicates"),
            })
        {
            StableSizeWindow = TimeSpan.FromMilliseconds(100),
            UnreadableRecheckDelay = TimeSpan.FromMilliseconds(10),
        };
    }

    private static async Task RunAsync(DownloadsInboxService inbox, string folder)
    {
        await inbox.ProcessFolderNowAsync(folder);
        await inbox.WhenIdleAsync();
    }

    [Fact]
    public async Task ADownloadIsCheckedRepairedAndFiledAndAnIdenticalOneIsDropped()
    {
        using var inbox = Inbox();
        string download = await new TestSong { AppId = "221680", AudioSeconds = 1 }.WriteAsync(Path.Combine(_downloads, "inbox_song_p.psarc"));

        await RunAsync(inbox, _downloads);

        var filed = Assert.Single(inbox.Items);
        Assert.Equal((InboxOutcome.Filed, InboxStageState.Done, InboxStageState.Done),
            (filed.Outcome, filed.CheckState, filed.RepairState));
        Assert.Equal(Path.Combine(_dlc, "Test Artist", "inbox_song_p.psarc"), filed.FinalPath);
        Assert.False(File.Exists(download));
        var song = (await _services.Explorer.ParseFile(filed.FinalPath!))!.Single();
        Assert.NotEqual(RepairStatus.NotRepaired, song.RepairStatus);
        Assert.Equal("Test Artist - Test Title", filed.SongName);

        _services.SharedData.ReplaceCollection([song]);
        File.Copy(filed.FinalPath!, download);
        await RunAsync(inbox, _downloads);

        var dropped = inbox.Items.Last();
        Assert.Equal((InboxOutcome.DroppedIdentical, filed.FinalPath), (dropped.Outcome, dropped.FinalPath));
        Assert.False(File.Exists(download));
    }

    [Fact]
    public async Task AnUnreadableDownloadIsQuarantined()
    {
        using var inbox = Inbox();
        File.WriteAllText(Path.Combine(_downloads, "broken_p.psarc"), "not a package");

        await RunAsync(inbox, _downloads);

        var item = Assert.Single(inbox.Items);
        Assert.Equal((InboxOutcome.Quarantined, InboxStage.Failed), (item.Outcome, item.CurrentStage));
        Assert.Equal(Path.Combine(_folders, "Quarantine", "broken_p.psarc"), item.FinalPath);
        Assert.True(File.Exists(item.FinalPath));
    }
}
