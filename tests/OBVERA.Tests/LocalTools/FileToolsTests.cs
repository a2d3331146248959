using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.FileOperations;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools;

public class FileToolsTests : IDisposable
{
    private readonly string _gameFolder = TestWorkFolder.NewFolder();

    public void Dispose() => Directory.Delete(_gameFolder, recursive: true);

    private static Song SongAt(string path, string artist, string title, float? version) => new()
    {
        FilePath = path,
        FileName = Path.GetFileName(path),
        ArtistName = new NameSortPair(artist, artist),
        Title = new NameSortPair(title, title),
        Version = version,
    };

    [Fact]
    public async Task SongsAreOrganizedIntoArtistFoldersAndMovedBack()
    {
        var settings = new AppSettings { RsInstalledDir = _gameFolder };
        string dlc = settings.Rs2DlcFolder;
        Directory.CreateDirectory(dlc);
        File.WriteAllText(Path.Combine(dlc, "some_song_p.psarc"), "one");
        File.WriteAllText(Path.Combine(dlc, "tune_p.disabled.psarc"), "two");
        var song = SongAt(Path.Combine(dlc, "some_song_p.psarc"), "The Band", "My Song", 1.5f);
        var disabled = SongAt(Path.Combine(dlc, "tune_p.disabled.psarc"), "Solo", "Tune", null);
        var tools = new FileTools(new LoggingService(NullLoggerFactory.Instance), settings, new ZipUtilities());

        await tools.OrganizeArtistFolders(dlc, [song, disabled], false, null);

        Assert.Equal(Path.Combine(dlc, "The Band", "TheBand_MySong_v1_5_p.psarc"), song.FilePath);
        Assert.Equal(Path.Combine(dlc, "Solo", "Solo_Tune_v1_p.disabled.psarc"), disabled.FilePath);
        Assert.Equal("one", File.ReadAllText(song.FilePath));
        Assert.Equal(["Solo", "The Band"], Directory.GetDirectories(dlc).Select(Path.GetFileName).Order());

        await tools.OrganizeArtistFolders(dlc, [song, disabled], true, null);

        Assert.Equal(Path.Combine(dlc, "TheBand_MySong_v1_5_p.psarc"), song.FilePath);
        Assert.Equal("two", File.ReadAllText(Path.Combine(dlc, "Solo_Tune_v1_p.disabled.psarc")));
        Assert.Empty(Directory.GetDirectories(dlc));
    }
}
