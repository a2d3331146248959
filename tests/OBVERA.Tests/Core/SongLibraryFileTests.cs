using OBVERA.Core;
using OBVERA.Core.Entities;
using Xunit;

namespace OBVERA.Tests.Core;

public class SongLibraryFileTests : IDisposable
{
    private readonly string _folder = TestWorkFolder.NewFolder();
    private string SongsInfoPath => Path.Combine(_folder, "songsInfo.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static Song NewSong(string key) => new()
    {
        DlcKey = key,
        FilePath = $"/dlc/{key}_p.psarc",
        Title = new NameSortPair(key + " title", key + " title"),
        ArtistName = new NameSortPair("The Artist", "Artist, The"),
        Year = 1999,
        Version = 1.5f,
        QualityIssues = [SongIssueType.OldToolkit],
        IgnoredIssues = ["WrongAppId"],
        Arrangements = [new Arrangement { ArrangementName = "Lead", Tuning = "Drop D", TuningOffsets = [-2, 0, 0, 0, 0, 0], DdMax = 20 }],
    };

    private async Task SaveAsync(params Song[] songs)
    {
        var shared = new SharedData { SongsInfoPath = SongsInfoPath };
        shared.WriteCollection(c => { foreach (var s in songs) c.Add(s); });
        Assert.True(await shared.SaveSongCollectionToFileAsync());
    }

    [Fact]
    public async Task SavedLibraryLoadsBackAtNextStart()
    {
        await SaveAsync(NewSong("one"), NewSong("two"), new Song { DlcKey = "odlc", FilePath = "/dlc/odlc.psarc", IsOfficialDlc = true });

        var next = new SharedData { SongsInfoPath = SongsInfoPath };
        Assert.True(await next.LoadSongCollectionFromFileAsync());

        var songs = next.ReadCollection(c => c.ToList());
        Assert.Equal(["one", "two"], songs.Select(s => s.DlcKey));
        Song one = songs[0];
        Assert.Equal("Artist, The", one.ArtistName.SortValue);
        Assert.Equal(1.5f, one.Version);
        Assert.Equal([SongIssueType.OldToolkit], one.QualityIssues);
        Assert.Contains("WrongAppId", one.IgnoredIssues);
        Assert.Equal(new short[] { -2, 0, 0, 0, 0, 0 }, one.Arrangements.Single().TuningOffsets);
        Assert.Equal(20, one.Dd);
        Assert.Equal("0.1.4", next.LoadedSongCollectionVersion);
    }

    [Fact]
    public async Task CorruptFileFallsBackToNewestReadableBackup()
    {
        await SaveAsync(NewSong("old"));
        await SaveAsync(NewSong("new"));
        File.WriteAllText(SongsInfoPath, "{ \"Songs\": [ {");

        var shared = new SharedData { SongsInfoPath = SongsInfoPath };
        Assert.True(await shared.LoadSongCollectionFromFileAsync());

        // bak1 holds the file the second save replaced, so the first save's library comes back.
        Assert.Equal(["old"], shared.ReadCollection(c => c.Select(s => s.DlcKey).ToList()));
        Assert.True(SharedData.IsReadableSongInfo(SongsInfoPath));
    }

    [Fact]
    public async Task MissingFileIsNotRestoredFromBackup()
    {
        await SaveAsync(NewSong("one"));
        await SaveAsync(NewSong("two"));
        File.Delete(SongsInfoPath);

        var shared = new SharedData { SongsInfoPath = SongsInfoPath };
        Assert.False(await shared.LoadSongCollectionFromFileAsync());

        Assert.Empty(shared.ReadCollection(c => c.ToList()));
        Assert.False(File.Exists(SongsInfoPath));
        Assert.Equal("0", shared.LoadedSongCollectionVersion);
    }
}
