using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Migration;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools;

public class MigrationTests : IDisposable
{
    private readonly string _root = TestWorkFolder.NewFolder();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task OldInstallIsImportedAndMovedIntoTheWorkFolder()
    {
        string game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        string old = Directory.CreateDirectory(Path.Combine(_root, "OBVERA")).FullName;
        string work = Directory.CreateDirectory(Path.Combine(_root, "OBVERA2")).FullName;
        File.WriteAllText(Path.Combine(old, "appSettings.xml"),
            $"<AppSettings><RSInstalledDir>{game}</RSInstalledDir><MacMode>true</MacMode><BpmThreshold>7</BpmThreshold><Unknown>x</Unknown></AppSettings>");
        File.WriteAllText(Path.Combine(old, "songsInfo.xml"), $"""
            <ArrayOfSongData>
              <SongData>
                <Artist>Old Band</Artist><Title>Old Song</Title><DLCKey>OldSong</DLCKey>
                <FilePath>{Path.Combine(game, "dlc", "oldsong_p.psarc")}</FilePath>
                <PackageVersion>2.5</PackageVersion>
                <Arrangements><Arrangement><PersistentId>ABC</PersistentId><ArrangementName>Lead</ArrangementName></Arrangement></Arrangements>
              </SongData>
            </ArrayOfSongData>
            """);
        Directory.CreateDirectory(Path.Combine(old, "Backups"));
        File.WriteAllText(Path.Combine(old, "Backups", "song_p.bak.psarc"), "backup");
        File.WriteAllText(Path.Combine(old, "notes.txt"), "stray");
        var migration = new MigrationService(new LoggingService(NullLoggerFactory.Instance));

        var found = migration.DetectOldInstallation(old);
        Assert.NotNull(found);
        Assert.True(found.HasSettings && found.HasSongCollection && found.HasBackups);
        Assert.Equal(1, found.StrayEntryCount);
        Assert.Equal(1, migration.GetMigrationSummary(old).SongCount);

        var settings = new AppSettings();
        Assert.True(await migration.MigrateSettingsAsync(old, settings));
        Assert.Equal(game, settings.RsInstalledDir);
        Assert.True(settings.MacMode);
        Assert.Equal(7, settings.BpmThreshold);

        var shared = new SharedData { SongsInfoPath = Path.Combine(work, "songsInfo.json") };
        var imported = await migration.ImportSongCollectionAsync(old, shared);
        Assert.Equal(1, imported.Merge?.Added);
        Assert.True(imported.Saved);
        var song = Assert.Single(shared.ReadCollection(c => c.ToList()));
        Assert.Equal("OldSong", song.DlcKey);
        Assert.Equal(SongDataStatus.NotFound, song.Status);
        Assert.Equal(2.5f, song.Version);
        Assert.Equal("Lead", Assert.Single(song.Arrangements).ArrangementName);

        var moved = await migration.MoveWorkFolderAsync(old, work);
        Assert.Equal(2, moved.FilesMoved);
        Assert.True(moved.LegacyFolderRemoved);
        Assert.Equal("backup", File.ReadAllText(Path.Combine(work, "Backups", "song_p.bak.psarc")));
        Assert.False(Directory.Exists(old));
    }

    [Fact]
    public async Task AWorkFolderInsideTheOldFolderIsNotMovedIntoItself()
    {
        string old = Directory.CreateDirectory(Path.Combine(_root, "OBVERA")).FullName;
        string work = Directory.CreateDirectory(Path.Combine(old, "OBVERA2")).FullName;
        File.WriteAllText(Path.Combine(old, "notes.txt"), "stray");
        File.WriteAllText(Path.Combine(work, "songsInfo.json"), "[]");
        var migration = new MigrationService(new LoggingService(NullLoggerFactory.Instance));

        var moved = await migration.MoveWorkFolderAsync(old, work);

        Assert.Equal((1, 0), (moved.FilesMoved, moved.Failed));
        Assert.Equal("stray", File.ReadAllText(Path.Combine(work, "notes.txt")));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(work, "songsInfo.json")));
    }
}
