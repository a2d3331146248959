using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.LocalTools.DlcImageOperations;
using OBVERA.Tests.Core;
using Rocksmith2014.Essentials;
using SkiaSharp;

namespace OBVERA.Tests.LocalTools.Export;

public class SongTaggerTests
{
    // As the theme designer writes it: a green DD badge and a magenta NDD badge elsewhere.
    private const string ThemeXml = """
        <?xml version="1.0"?>
        <OBVERATaggerTheme xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
          <DD pos="40,40">
            <Drawing size="-1,-1">
              <Instructions>
                <Draw xsi:type="rect" color="Lime" rect="0,0,12,12" type="fill" />
              </Instructions>
            </Drawing>
          </DD>
          <NDD pos="80,80">
            <Drawing size="-1,-1">
              <Instructions>
                <Draw xsi:type="rect" color="Magenta" rect="0,0,12,12" type="fill" />
              </Instructions>
            </Drawing>
          </NDD>
        </OBVERATaggerTheme>
        """;

    private static readonly SKColor Grey = new(0x80, 0x80, 0x80);

    private const string LargeArt = "gfxassets/album_art/album_tune_128.dds";
    private const string SmallArt = "gfxassets/album_art/album_tune_64.dds";

    private static void SavePng(string path, Func<int, int, SKColor> colorAt)
    {
        using var bitmap = new SKBitmap(128, 128);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
                bitmap.SetPixel(x, y, colorAt(x, y));
        using var file = File.Create(path);
        bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
    }

    private static byte[] GreyDds(int size)
    {
        using var art = ImageExtensions.CreateImage(size, size, Grey);
        using var dds = (MemoryStream)art.ToDds(size, size);
        return dds.ToArray();
    }

    private static async Task<SKBitmap> ReadArt(string psarcPath, string entry)
    {
        using var dds = await PsarcEditor.ExtractEntryStream(psarcPath, entry);
        return ImageExtensions.DdsToBitmap(dds);
    }

    // DDS (BC1) stores colours approximately.
    private static void AssertNear(SKColor expected, SKColor actual)
    {
        Assert.InRange(actual.Red, expected.Red - 48, expected.Red + 48);
        Assert.InRange(actual.Green, expected.Green - 48, expected.Green + 48);
        Assert.InRange(actual.Blue, expected.Blue - 48, expected.Blue + 48);
    }

    [Fact]
    public async Task TagsEveryAlbumArtEntryWithTheLayersAndBadgeTheSongQualifiesFor()
    {
        string theme = "test_" + Guid.NewGuid().ToString("N");
        string themeFolder = Path.Combine(Constants.TaggerTemplatesFolder, theme);
        Directory.CreateDirectory(themeFolder);
        File.WriteAllText(Path.Combine(themeFolder, "Default.tagtheme"), ThemeXml);
        SavePng(Path.Combine(themeFolder, "Lead.png"), (x, y) => x < 32 && y < 32 ? SKColors.Red : SKColors.Transparent);
        SavePng(Path.Combine(themeFolder, "Bass.png"), (_, _) => SKColors.Blue);

        string path = TestPackages.WriteEmpty(Path.Combine(TestWorkFolder.NewFolder(), "tune_p.psarc"));
        await PsarcEditor.InjectEntry(path, LargeArt, GreyDds(128));
        await PsarcEditor.InjectEntry(path, SmallArt, GreyDds(64));
        // A lead with dynamic difficulty and no bass.
        var song = new Song { FilePath = path, Arrangements = [new Arrangement { ArrangementName = "Lead", DdMax = 12 }] };

        Assert.True(await new SongTagger().TagAsync(song, theme));

        Assert.Equal(SongTaggerStatus.True, song.Tagged);
        using (var large = await ReadArt(path, LargeArt))
        {
            AssertNear(SKColors.Red, large.GetPixel(8, 8));
            AssertNear(SKColors.Lime, large.GetPixel(44, 44));
            AssertNear(Grey, large.GetPixel(84, 84));
            AssertNear(Grey, large.GetPixel(100, 20));
        }
        using (var small = await ReadArt(path, SmallArt))
        {
            Assert.Equal(64, small.Width);
            AssertNear(SKColors.Red, small.GetPixel(4, 4));
            AssertNear(SKColors.Lime, small.GetPixel(22, 22));
            AssertNear(Grey, small.GetPixel(50, 10));
        }
    }

    [Fact]
    public async Task OfficialSongsAreLeftUntagged()
    {
        var song = new Song { FilePath = "/nowhere/odlc.psarc", IsOfficialDlc = true };

        Assert.False(await new SongTagger().TagAsync(song, "any"));

        Assert.Equal(SongTaggerStatus.OfficialDlc, song.Tagged);
    }
}
