using System.Collections.ObjectModel;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Entities;
using Xunit;

namespace OBVERA.Tests.Core;

public class AppSettingsTests : IDisposable
{
    private readonly string _folder = TestWorkFolder.NewFolder();
    private string SettingsPath => Path.Combine(_folder, "appSettings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var settings = new AppSettings();
        settings.LoadFromFile(SettingsPath, createIfMissing: false);
        Assert.False(File.Exists(SettingsPath));

        settings.RsInstalledDir = "/games/rs";
        settings.MultiThread = 0;
        settings.AcceptedAgreementVersion = 2;
        settings.MonitoredFolders.Add("/downloads");
        settings.UiState["Ignition.Tab"] = "2";
        settings.RepairOptions.FixAppId = true;
        settings.RepairOptions.ScrollSpeed = 1.7m;
        settings.Inbox.SubfolderTemplate = "{artist}/{album}";
        settings.PluginStates.Add(new PluginState { Label = "Inbox", DisplayOrder = 3, Enabled = false });
        settings.DataGridColumnConfigs["songs"] = [new DataGridColumnConfig { Header = "Year", PropertyName = "Year", DisplayIndex = 2, Width = 80, IsVisible = false }];
        Assert.True(settings.SaveSettingsToFile("songs"));

        var next = new AppSettings();
        next.LoadFromFile(SettingsPath, createIfMissing: false);

        Assert.True(next.IsLoaded);
        Assert.False(next.LoadFailed);
        Assert.Equal("/games/rs", next.RsInstalledDir);
        Assert.Equal(Path.Combine("/games/rs", "dlc"), next.Rs2DlcFolder);
        Assert.Equal(0, next.MultiThread);
        Assert.Equal(2, next.AcceptedAgreementVersion);
        Assert.Equal(["/downloads"], next.MonitoredFolders);
        Assert.Equal("2", next.UiState["Ignition.Tab"]);
        Assert.True(next.RepairOptions.FixAppId);
        Assert.Equal(1.7m, next.RepairOptions.ScrollSpeed);
        Assert.Equal("{artist}/{album}", next.Inbox.SubfolderTemplate);
        Assert.False(Assert.Single(next.PluginStates).Enabled);
        Assert.Equal("songs", next.CurrentDataGrid);
        var column = Assert.Single(next.DataGridColumnConfigs["songs"]);
        Assert.Equal((2, 80d, false), (column.DisplayIndex, column.Width, column.IsVisible));
        // Values never set keep their defaults.
        Assert.True(next.SortAscending);
        Assert.True(next.FirstRun);
    }

    [Fact]
    public void UnreadableFileKeepsDefaultsAndReportsFailure()
    {
        File.WriteAllText(SettingsPath, "{ \"RsInstalledDir\": ");

        var settings = new AppSettings();
        settings.LoadFromFile(SettingsPath, createIfMissing: true);

        Assert.True(settings.IsLoaded);
        Assert.True(settings.LoadFailed);
        Assert.Equal("", settings.RsInstalledDir);
        // The unreadable file is left as it was.
        Assert.Equal("{ \"RsInstalledDir\": ", File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void MissingFileIsWrittenWhenAsked()
    {
        var settings = new AppSettings();
        settings.LoadFromFile(SettingsPath, createIfMissing: true);

        Assert.False(settings.LoadFailed);
        Assert.True(File.Exists(SettingsPath));
    }

    [Fact]
    public void LoadingJsonReplacesCollectionsAndNotifies()
    {
        var settings = new AppSettings();
        ObservableCollection<string> before = settings.MonitoredFolders;
        var changed = new List<string?>();
        settings.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.False(settings.LoadSettingsFromStream("[1, 2]"));
        Assert.Empty(changed);

        Assert.True(settings.LoadSettingsFromStream("{ \"MonitoredFolders\": [\"/in\"], \"CharterName\": \"me\" }"));

        Assert.NotSame(before, settings.MonitoredFolders);
        Assert.Equal(["/in"], settings.MonitoredFolders);
        Assert.Equal("me", settings.CharterName);
        Assert.Contains(nameof(AppSettings.MonitoredFolders), changed);
        Assert.Contains(nameof(AppSettings.CharterName), changed);
    }

    [Fact]
    public void RestoreDefaultsResetsSwitchesButKeepsFolders()
    {
        var settings = new AppSettings
        {
            RsInstalledDir = "/games/rs",
            CharterName = "me",
            IncludeCustomPacks = false,
            MultiThread = 1,
            WindowWidth = 1600,
            FirstRun = false,
        };
        settings.RepairOptions.FixVolume = true;

        settings.RestoreDefaults();

        Assert.Equal("/games/rs", settings.RsInstalledDir);
        Assert.Equal("me", settings.CharterName);
        Assert.True(settings.RepairOptions.FixVolume);
        Assert.True(settings.IncludeCustomPacks);
        Assert.Equal(-1, settings.MultiThread);
        Assert.Equal(1000, settings.WindowWidth);
        Assert.True(settings.FirstRun);
    }
}
