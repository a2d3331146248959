using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Migration;
using OBVERA.LocalTools.Storage;
using OBVERA.Plugins.Settings;
using OBVERA.Tests.Core;
using RalvoVo.Services;
using RalvoVo.ViewModels.Common;

namespace OBVERA.Tests.Settings;

/// <summary>These tests write the work folder's own settings, song list and storage folders, so they run alone.</summary>
[CollectionDefinition("Work folder files", DisableParallelization = true)]
public class WorkFolderFiles;

[Collection("Work folder files")]
public class SettingsPageTests : IDisposable
{
    private readonly string _root = TestWorkFolder.NewFolder();
    private readonly ILoggingService _logger = new LoggingService(NullLoggerFactory.Instance);
    private readonly (IDialogService Service, Dialogs Answers) _dialogs = Dialogs.Create();
    private string SettingsPath => Path.Combine(_root, "appSettings.json");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private AppSettings Load(string? path = null)
    {
        var settings = new AppSettings();
        settings.LoadFromFile(path ?? SettingsPath, createIfMissing: false);
        return settings;
    }

    private SettingsViewModel Page(AppSettings settings, SharedData? shared = null) =>
        new(_logger, new D3DValidator(settings, _logger), settings, _dialogs.Service, shared ?? new SharedData(),
            new MigrationService(_logger), new WeakReferenceMessenger(), storageService: new StorageService(settings));

    private string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    [AvaloniaFact]
    public async Task ChangedSettingIsSavedAndLoadsBack()
    {
        var page = Page(Load());
        page.ScanThreadsIndex = 2;
        page.NotificationKinds.Single(k => k.Kind == "Reports").Toast = false;
        page.PauseWhileRocksmith = false;

        // Leaving the page writes what the autosave still holds.
        await page.LeaveTab();
        var next = Page(Load());

        Assert.Equal(2, next.ScanThreadsIndex);
        Assert.Equal(0, next.AppSettings!.MultiThread);
        var reports = next.NotificationKinds.Single(k => k.Kind == "Reports");
        Assert.False(reports.Toast);
        Assert.True(reports.Badge);
        Assert.False(next.PauseWhileRocksmith);
    }

    [AvaloniaFact]
    public async Task ResetRestoresTheDefaultsButKeepsSetupAndFolders()
    {
        var settings = Load();
        settings.FirstRun = false;
        settings.RsInstalledDir = Folder("game");
        var page = Page(settings);
        page.SortArticlesToEnd = false;
        page.ScanThreadsIndex = 1;
        page.NotificationKinds[0].Toast = false;

        await page.ResetToDefaults();

        Assert.True(page.SortArticlesToEnd);
        Assert.Equal(0, page.ScanThreadsIndex);
        Assert.True(page.NotificationKinds[0].Toast);
        var saved = Load();
        Assert.True(saved.SortArticlesToEnd);
        Assert.Equal(-1, saved.MultiThread);
        Assert.False(saved.FirstRun);
        Assert.Equal(settings.RsInstalledDir, saved.RsInstalledDir);
        Assert.DoesNotContain(saved.UiState.Keys, k => k.StartsWith("Notifications."));
    }

    [AvaloniaFact]
    public void ShowOpensTheMainWindowsActivityLogEveryTime()
    {
        var settings = Load();
        var toasts = new ToastService(settings);
        var shell = new MainViewModel([], new ServiceCollection().BuildServiceProvider(), settings,
            new NotificationsViewModel(settings, toasts, null!, null), toasts, new WeakReferenceMessenger(), _logger);
        var page = Page(settings);

        page.OpenActivityLogCommand.Execute(null);
        Assert.True(shell.IsLogOpen);

        shell.ToggleLogCommand.Execute(null);
        page.OpenActivityLogCommand.Execute(null);
        Assert.True(shell.IsLogOpen);
    }

    [AvaloniaFact]
    public async Task BackUpAndRestoreRoundTripTheSettingsFiles()
    {
        var settings = Load(Constants.AppSettingsPath);
        settings.BackupDir = Folder("backups");
        settings.CharterName = "Before";
        settings.MonitoredFolders.Add("/downloads");
        Directory.CreateDirectory(Constants.WorkFolder);
        File.WriteAllText(Constants.SongsInfoPath, "songs");
        File.WriteAllText(Constants.ProfileDataPath, "profile");
        var page = Page(settings);

        await page.BackupSettings();
        string backup = Assert.Single(Directory.GetDirectories(settings.BackupDir, "settings_*"));
        Assert.Contains("Before", File.ReadAllText(Path.Combine(backup, "appSettings.json")));
        Assert.Equal("songs", File.ReadAllText(Path.Combine(backup, "songsInfo.json")));
        Assert.Equal("profile", File.ReadAllText(Path.Combine(backup, "profileData.json")));

        settings.CharterName = "After";
        var watched = settings.MonitoredFolders;
        watched.Clear();
        _dialogs.Answers.Folders.Enqueue(backup);
        await page.RestoreSettings();

        Assert.Equal("Settings restored.", _dialogs.Answers.Messages.Last());
        Assert.Equal("Before", settings.CharterName);
        // The list the page is bound to is refilled, not replaced.
        Assert.Same(watched, settings.MonitoredFolders);
        Assert.Equal(["/downloads"], watched);
        Assert.Equal("Before", Load(Constants.AppSettingsPath).CharterName);
        foreach (string file in new[] { Constants.AppSettingsPath, Constants.SongsInfoPath, Constants.ProfileDataPath })
            File.Delete(file);
    }

    [AvaloniaFact]
    public async Task ImportOfAnOldInstallBringsItsSongsAndSettings()
    {
        string game = Folder("game");
        string old = Folder("old");
        File.WriteAllText(Path.Combine(old, "appSettings.xml"),
            $"<AppSettings><RSInstalledDir>{game}</RSInstalledDir><CharterName>Old Charter</CharterName></AppSettings>");
        File.WriteAllText(Path.Combine(old, "songsInfo.xml"),
            $"<ArrayOfSongData><SongData><Artist>Old Band</Artist><Title>Old Song</Title><DLCKey>OldSong</DLCKey><FilePath>{Path.Combine(game, "dlc", "oldsong_p.psarc")}</FilePath></SongData></ArrayOfSongData>");
        var shared = new SharedData { SongsInfoPath = Path.Combine(_root, "songsInfo.json") };
        var settings = Load();
        var page = Page(settings, shared);
        // No old install where the first program kept it, so the page asks for the folder.
        _dialogs.Answers.Folders.Enqueue(old);

        await page.ImportFromOldObvera();

        Assert.StartsWith("Import complete.", _dialogs.Answers.Messages.Single());
        Assert.True(page.HasMigrationStatus);
        Assert.Equal("OldSong", Assert.Single(shared.ReadCollection(c => c.ToList())).DlcKey);
        Assert.True(File.Exists(shared.SongsInfoPath));
        var saved = Load();
        Assert.Equal(game, saved.RsInstalledDir);
        Assert.Equal("Old Charter", saved.CharterName);
    }

    [AvaloniaFact]
    public async Task WatchedFolderOverlappingTheDlcFolderIsRefused()
    {
        var settings = Load();
        settings.RsInstalledDir = Folder("game");
        string downloads = Folder("downloads");
        var page = Page(settings);
        _dialogs.Answers.Folders.Enqueue(Folder("game", "dlc", "cdlc"));
        _dialogs.Answers.Folders.Enqueue(settings.RsInstalledDir);
        _dialogs.Answers.Folders.Enqueue(downloads);

        for (int i = 0; i < 3; i++)
            await page.AddMonitoredFolder();

        Assert.Equal([downloads], settings.MonitoredFolders);
        Assert.Equal(2, _dialogs.Answers.Messages.Count(m => m.Contains("your dlc folder")));
    }

    [AvaloniaFact]
    public async Task StorageCleanFreesWhatItMeasured()
    {
        string folder = Constants.ProfileBackupsFolder;
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(Path.Combine(folder, "old"));
        File.WriteAllBytes(Path.Combine(folder, "profile_1"), new byte[700]);
        File.WriteAllBytes(Path.Combine(folder, "old", "profile_2"), new byte[300]);
        var page = Page(Load());

        await page.RefreshStorageSizesCommand.ExecuteAsync(null);
        var row = page.StorageGroups.SelectMany(g => g.Locations).Single(l => l.Name == "Profile backups");
        Assert.Equal(1000L, row.SizeBytes);

        await page.CleanStorageCommand.ExecuteAsync(row);

        Assert.Equal($"Freed {StorageService.FormatSize(1000)} from Profile backups.", _dialogs.Answers.Messages.Single());
        Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        // A row measured empty leaves the list.
        Assert.DoesNotContain(row, page.StorageGroups.SelectMany(g => g.Locations));
    }
}
