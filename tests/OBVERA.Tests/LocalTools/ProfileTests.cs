using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.Tests.Core;
using Rocksmith2014.Essentials;

namespace OBVERA.Tests.LocalTools;

public class ProfileTests : IDisposable
{
    private const string ProfileJson = """
        {
          "FavoritesListRoot": { "FavoritesList": ["Fav1"] },
          "SongListsRoot": { "SongLists": [[], ["Old"], [], [], [], []] },
          "Stats": {
            "SongsPlayedCount": 12,
            "Songs": {
              "0a1b2c3d-0000-0000-0000-000000000001": { "PlayedCount": 3, "MasteryPeak": 0.8, "DateLAS": "2024-05-01 20:15:00" },
              "0A1B2C3D000000000000000000000002": { "PlayedCount": 2, "MasteryPeak": 1.2 }
            }
          }
        }
        """;

    private readonly string _folder = TestWorkFolder.NewFolder();
    private readonly ProfileService _profiles = new(new LoggingService(NullLoggerFactory.Instance));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>A profile file with its own name, so backups of one test never match another's.</summary>
    private async Task<string> WriteProfileAsync()
    {
        string path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + "_prfldb");
        await ProfileManager.EncryptAsync(ProfileJson, path, 77);
        return path;
    }

    private static string[] BackupsOf(string profilePath) =>
        Directory.Exists(Constants.ProfileBackupsFolder)
            ? Directory.GetFiles(Constants.ProfileBackupsFolder, Path.GetFileName(profilePath) + "_*")
            : [];

    [Fact]
    public async Task PlayStatsFromTheProfileApplyToTheSongs()
    {
        string path = await WriteProfileAsync();
        var played = new Song
        {
            Arrangements =
            [
                new Arrangement { ArrangementName = "Lead", PersistentId = "0A1B2C3D000000000000000000000001" },
                new Arrangement { ArrangementName = "Bass", PersistentId = "0a1b2c3d-0000-0000-0000-000000000002" },
            ],
        };
        var unplayed = new Song { Arrangements = [new Arrangement { ArrangementName = "Lead", PersistentId = "FFFF" }] };

        var stats = await _profiles.ReadSongStatsAsync(path);
        ProfileService.ApplyStats([played, unplayed], stats);

        Assert.True(played.HasPlayStats);
        Assert.Equal(5, played.PlayCount);
        Assert.Equal(1.0, played.MasteryPeak);
        Assert.Equal(new DateTime(2024, 5, 1, 20, 15, 0), played.LastPlayed);
        Assert.Equal(0.8, played.Arrangements[0].Mastery);
        Assert.False(unplayed.HasPlayStats);
        Assert.Null(unplayed.MasteryPeak);
    }

    [Fact]
    public async Task SongListIsWrittenIntoTheProfileAndReadsBack()
    {
        string path = await WriteProfileAsync();
        var writer = new ProfileSongListWriter(_profiles, new LoggingService(NullLoggerFactory.Instance));

        var result = await writer.WriteAsync(path, ProfileListType.SongList2, ["KeyA", "keya", "KeyB"]);

        Assert.Equal(SongListWriteResult.Succeeded, result);
        Assert.NotEmpty(BackupsOf(path));
        var profile = await _profiles.LoadProfileAsync(path);
        Assert.NotNull(profile);
        Assert.Equal(["KeyA", "KeyB"], profile.SongList2);
        Assert.Equal(["Fav1"], profile.Favorites);
        Assert.Equal(12, profile.Stats.SongsPlayedCount);
        Assert.Equal(77UL, profile.ProfileId);
    }

    [Fact]
    public async Task SongListIsRefusedWhileTheGameRuns()
    {
        string path = await WriteProfileAsync();
        byte[] before = await File.ReadAllBytesAsync(path);
        _profiles.IsGameRunning = () => true;
        var writer = new ProfileSongListWriter(_profiles, new LoggingService(NullLoggerFactory.Instance));

        var result = await writer.WriteAsync(path, ProfileListType.Favorites, ["KeyA"]);

        Assert.Equal(SongListWriteResult.GameRunning, result);
        Assert.Equal(before, await File.ReadAllBytesAsync(path));
        Assert.Empty(BackupsOf(path));
    }
}
