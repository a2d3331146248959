using OBVERA.Core;
using OBVERA.LocalTools.Storage;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools;

// Shares the work folder's audio cache with the audio tool tests, so the two never run at once.
[Collection("Audio cache")]
public class StorageTests : IDisposable
{
    private readonly string _gameFolder = TestWorkFolder.NewFolder();

    public void Dispose() => Directory.Delete(_gameFolder, recursive: true);

    [Fact]
    public async Task FoldersAreMeasuredAndTheCacheIsCleaned()
    {
        var storage = new StorageService(new AppSettings { RsInstalledDir = _gameFolder });
        if (Directory.Exists(Constants.AudioCacheFolder))
            Directory.Delete(Constants.AudioCacheFolder, recursive: true);
        Directory.CreateDirectory(Path.Combine(Constants.AudioCacheFolder, "sub"));
        File.WriteAllBytes(Path.Combine(Constants.AudioCacheFolder, "a.ogg"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(Constants.AudioCacheFolder, "sub", "b.wav"), new byte[24]);
        var cache = storage.BuildLocations().Single(l => l.Path == Constants.AudioCacheFolder);

        Assert.Equal(1024L, await StorageService.MeasureAsync(cache.Path));
        Assert.Equal("1 KB", StorageService.FormatSize(1024));

        Assert.Equal(1024L, await storage.CleanAsync(cache));
        Assert.Equal(0L, await StorageService.MeasureAsync(cache.Path));
        Assert.Empty(Directory.GetFileSystemEntries(cache.Path));
    }

    [Fact]
    public async Task TheSongLibraryIsMeasuredButNeverCleaned()
    {
        var storage = new StorageService(new AppSettings { RsInstalledDir = _gameFolder });
        Directory.CreateDirectory(Path.Combine(_gameFolder, "dlc", "Artist"));
        File.WriteAllBytes(Path.Combine(_gameFolder, "dlc", "Artist", "song_p.psarc"), new byte[300]);
        var library = storage.BuildLocations().Single(l => l.Category == "Game");

        Assert.Equal(300L, await StorageService.MeasureAsync(library.Path));
        Assert.False(library.CanClean);
        Assert.Equal(0L, await storage.CleanAsync(library));
        Assert.True(File.Exists(Path.Combine(_gameFolder, "dlc", "Artist", "song_p.psarc")));
    }
}
