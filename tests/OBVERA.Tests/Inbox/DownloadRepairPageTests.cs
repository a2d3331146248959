using CommunityToolkit.Mvvm.Messaging;
using OBVERA.Core;
using OBVERA.Core.Messages;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Inbox;
using OBVERA.Plugins.Inbox;
using OBVERA.Tests.Core;
using OBVERA.Tests.LocalTools.Tools;

namespace OBVERA.Tests.Inbox;

/// <summary>The Download Repair page over the downloads inbox and folder monitor, joined as the program joins them.</summary>
public sealed class DownloadRepairPageTests : IDisposable
{
    private readonly ToolServices _services = new();
    private readonly string _downloads = TestWorkFolder.NewFolder();
    private readonly string _game = TestWorkFolder.NewFolder();
    private readonly string _work = TestWorkFolder.NewFolder();
    private readonly DownloadsInboxService _inbox;
    private readonly FolderMonitorService _monitor;
    private readonly InboxViewModel _page;
    private int _rescans;

    public DownloadRepairPageTests()
    {
        var settings = _services.Settings;
        settings.LoadFromFile(Path.Combine(_work, "appSettings.json"), createIfMissing: false);
        settings.RsInstalledDir = _game;
        settings.MonitoredFolders = [_downloads];
        _services.Messenger.Register<SongsRescanRequested>(this, (_, _) => _rescans++);
        _inbox = new DownloadsInboxService(_services.Logger, settings, _services.SharedData, _services.Messenger,
            new InboxRepairer(_services.BuildRepair, _services.Repair), new PsarcInboxSongReader(_services.Explorer),
            new InboxFolders
            {
                Archive = Path.Combine(_work, "Archive"),
                Quarantine = Path.Combine(_work, "Quarantine"),
                Duplicates = Path.Combine(_work, "Duplicates"),
            })
        {
            StableSizeWindow = TimeSpan.FromMilliseconds(100),
        };
        _monitor = new FolderMonitorService(_services.Logger, settings, _inbox);
        _page = new InboxViewModel(_inbox, _monitor, settings, _services.Logger, _services.Messenger);
    }

    public void Dispose()
    {
        _monitor.Dispose();
        _inbox.Dispose();
        foreach (var folder in new[] { _downloads, _game, _work })
            Directory.Delete(folder, recursive: true);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < deadline, "timed out");
    }

    [Fact]
    public async Task APackageDroppedInTheWatchedFolderIsRepairedAndFiledByTheTemplate()
    {
        _page.SubfolderTemplate = "<author>/{title}";
        // IsMonitoring reads true before the monitor makes its watchers, so the drop waits until the
        // monitor logs that the downloads folder's watcher is raising events.
        var watching = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _services.Logger.LogReceived += (_, message) =>
        {
            if (message == $"Started watching folder: {_downloads}") watching.TrySetResult();
        };
        _page.IsWatching = true;
        await watching.Task.WaitAsync(TimeSpan.FromSeconds(60));

        // Built beside the folder, then moved in whole, as a browser finishes a download.
        string built = await new TestSong { AudioSeconds = 1 }.WriteAsync(Path.Combine(_work, "dropped_p.psarc"));
        File.Move(built, Path.Combine(_downloads, "dropped_p.psarc"));
        await Until(() => _page.Rows.Count == 1 && _page.Rows[0].Item.IsFinished);

        var item = _page.Rows[0].Item;
        Assert.Equal((InboxOutcome.Filed, InboxStageState.Done, InboxStageState.Done, InboxStageState.Done),
            (item.Outcome, item.CheckState, item.RepairState, item.FileState));
        Assert.Equal(Path.Combine(_game, "dlc", "Charter", "Test Title", "dropped_p.psarc"), item.FinalPath);
        Assert.True(File.Exists(item.FinalPath));
        Assert.Equal((1, 1, 1), (_page.FiledCount, _page.RepairedCount, _rescans));

        var saved = new AppSettings();
        saved.LoadFromFile(Path.Combine(_work, "appSettings.json"), createIfMissing: false);
        Assert.Equal(("<author>/{title}", true), (saved.Inbox.SubfolderTemplate, saved.FolderMonitoringEnabled));

        _page.IsWatching = false;
        await Until(() => !_monitor.IsMonitoring);
    }

    [Fact]
    public async Task AnotherChartersVersionWaitsAndReplaceArchivesTheOldOneWhichUndoPutsBack()
    {
        Directory.CreateDirectory(Path.Combine(_game, "dlc"));
        string held = await new TestSong().WriteAsync(Path.Combine(_game, "dlc", "held_p.psarc"));
        byte[] heldBytes = File.ReadAllBytes(held);
        _services.SharedData.ReplaceCollection([(await _services.Explorer.ParseFile(held))!.Single()]);
        await new TestSong { Author = "Someone Else", Version = "2" }.WriteAsync(Path.Combine(_downloads, "other_p.psarc"));
        _page.RepairOnArrival = false;

        await _page.ProcessFolderNowCommand.ExecuteAsync(null);
        await _inbox.WhenIdleAsync();

        var row = Assert.Single(_page.Rows);
        Assert.True(row.ShowDecision);
        Assert.Equal((1, held), (_page.NeedsDecisionCount, row.Item.ConflictPath));

        await row.ReplaceCommand.ExecuteAsync(null);

        Assert.Equal((InboxOutcome.Replaced, Path.Combine(_game, "dlc", "other_p.psarc")), (row.Item.Outcome, row.Item.FinalPath));
        Assert.Equal(Path.Combine(_work, "Archive", "held_p.org.psarc"), row.Item.ArchivedPath);
        Assert.False(File.Exists(held));
        Assert.True(row.ShowUndo);

        await row.UndoReplaceCommand.ExecuteAsync(null);

        Assert.Equal(heldBytes, File.ReadAllBytes(held));
        Assert.Equal((InboxOutcome.Undone, Path.Combine(_downloads, "other_p.psarc")), (row.Item.Outcome, row.Item.FinalPath));
        Assert.True(File.Exists(row.Item.FinalPath));
        Assert.False(File.Exists(Path.Combine(_work, "Archive", "held_p.org.psarc")));
        Assert.Equal(2, _rescans);
    }
}
