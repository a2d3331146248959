using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Exceptions;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.PsarcTools;
using OBVERA.Tests.Core;
using Rocksmith2014.Essentials;

namespace OBVERA.Tests.LocalTools.Tools;

public class RepairTests
{
    private static readonly Progress<FileOperationProgress> NoProgress = new();

    private static async Task<(ToolServices Services, string Path, Song Song)> SongAsync(string fileName, TestSong song)
    {
        var services = new ToolServices();
        string path = await song.WriteAsync(Path.Combine(TestWorkFolder.NewFolder(), fileName));
        return (services, path, (await services.Explorer.ParseFile(path))!.Single());
    }

    [Fact]
    public async Task BatchRepairRewritesThePackageAndKeepsTheOrgBackup()
    {
        var (services, path, song) = await SongAsync("repair_me_p.psarc", new TestSong { AppId = "221680" });
        byte[] original = File.ReadAllBytes(path);
        Assert.Contains(SongIssueType.WrongAppId, song.QualityIssues);

        var results = await services.Repair.RepairSongs([song],
            new RepairOptions { FixAppId = true, PreserveStats = true }, NoProgress);

        Assert.True(Assert.Single(results).Success);
        Assert.Equal("248750", System.Text.Encoding.UTF8.GetString(await PsarcEditor.ExtractEntry(path, "appid.appid")));
        var repaired = (await services.Explorer.ParseFile(path))!.Single();
        Assert.Equal(RepairStatus.Repaired, repaired.RepairStatus);
        Assert.DoesNotContain(SongIssueType.WrongAppId, repaired.QualityIssues);
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(Constants.RemasteredOrgFolder, "repair_me_p.org.psarc")));
    }

    [Fact]
    public async Task NothingIsRepairedWhileTheGameRuns()
    {
        var (services, path, song) = await SongAsync("game_running_p.psarc", new TestSong());
        byte[] original = File.ReadAllBytes(path);
        var repair = services.Repair;
        repair.IsGameRunning = () => true;

        await Assert.ThrowsAsync<RocksmithRunningException>(() =>
            repair.RepairSongs([song], new RepairOptions { FixAppId = true }, NoProgress));
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task RepairFromBackupsFindsNothingWithoutAnOrgBackup()
    {
        var (services, path, song) = await SongAsync("never_backed_up_p.psarc", new TestSong());
        byte[] original = File.ReadAllBytes(path);

        var results = await services.Repair.RepairSongs([song],
            new RepairOptions { UsingOrgFiles = true, FixAppId = true }, NoProgress);

        Assert.Empty(results);
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task MetadataEditWritesNamesAndYearIntoTheManifests()
    {
        var (services, path, _) = await SongAsync("edit_me_p.psarc", new TestSong());

        await SongMetadataEditor.UpdateManifestMetadata(path, "New Artist", "New Title", "New Album", 1987, "2");

        var edited = (await services.Explorer.ParseFile(path))!.Single();
        Assert.Equal(("New Artist", "New Title", "New Album", 1987, "2"),
            (edited.ArtistName.Value, edited.Title.Value, edited.AlbumName.Value, edited.Year, edited.VersionText));
        Assert.Equal("New Artist", edited.ArtistName.SortValue);
    }

    [Fact]
    public async Task TuningScanFindsABrokenBassTuningAndTheFixWritesIt()
    {
        var (services, path, song) = await SongAsync("bass_tuning_p.psarc", new TestSong
        {
            Arrangements = [new("Lead", [-2, -2, -2, -2, -2, -2]), new("Bass", [-2, -2, -2, -2, 0, 0])],
        });
        Assert.Contains(SongIssueType.BrokenBassTuning, song.QualityIssues);
        var tuning = new TuningFixService(services.Logger, services.Explorer, services.Archiving) { IsGameRunning = () => false };

        var issue = Assert.Single(tuning.ScanForTuningIssues([song]));
        var result = Assert.Single(await tuning.FixTuningIssuesAsync([issue]));

        Assert.Equal(OBVERA.LocalTools.TuningIssueType.BrokenStandardBassTuning, issue.IssueType);
        Assert.True(result.Success);
        var bass = (await services.Explorer.ParseFile(path))!.Single().Arrangements.Single(a => a.ArrangementName == "Bass");
        Assert.Equal([-2, -2, -2, -2, -2, -2], bass.TuningOffsets);
        await using var psarc = PsarcFile.OpenRead(path);
        var sng = await services.Explorer.LoadSngAsync(psarc, "songs/bin/generic/testsong_bass.sng", Rocksmith2014.Common.Platform.PC);
        Assert.Equal([-2, -2, -2, -2, -2, -2], sng.MetaData.Tuning);
        Assert.True(File.Exists(Path.Combine(Constants.RemasteredOrgFolder, "bass_tuning_p.org.psarc")));
    }

    [Fact]
    public async Task AppIdFixSetsTheDefaultAppIdAndSkipsAFixedPackage()
    {
        var (services, path, song) = await SongAsync("app_id_p.psarc", new TestSong { AppId = "221680" });
        var service = new AppIdFixService(services.Logger, services.Archiving);

        var first = Assert.Single(await service.FixAppIdForSongsAsync([song], NoProgress));
        var second = Assert.Single(await service.FixAppIdForSongsAsync([song], NoProgress));

        Assert.True(first.Success);
        Assert.True(second.Skipped);
        Assert.DoesNotContain(SongIssueType.WrongAppId, (await services.Explorer.ParseFile(path))!.Single().QualityIssues);
    }

    [Fact]
    public async Task ScrollSpeedIsAppliedAndRestored()
    {
        var (services, path, song) = await SongAsync("scroll_speed_p.psarc", new TestSong());
        var service = new OBVERA.LocalTools.ScrollSpeedBackupService(services.Logger, services.Explorer);

        await service.BackupAndApplyAsync([song], 2.0m, null);
        float? applied = (await services.Explorer.ParseFile(path))!.Single().Arrangements[0].ScrollSpeed;
        int failures = await service.RestoreAsync(null);
        float? restored = (await services.Explorer.ParseFile(path))!.Single().Arrangements[0].ScrollSpeed;
        decimal? lastApplied = service.LastAppliedSpeed;
        service.DeleteBackup();

        Assert.Equal((2.0f, 0, 4.5f, 2.0m), (applied, failures, restored, lastApplied));
    }
}
