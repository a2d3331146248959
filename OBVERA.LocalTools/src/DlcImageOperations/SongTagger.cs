using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;
using OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;
using OBVERA.LocalTools.DlcImageOperations.LayerDrawers;
using OBVERA.LocalTools.PsarcTools;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations;

/// <summary>
/// Tags a song's album art with a theme from the templates folder: the theme's pictures for the
/// song's arrangements, dynamic difficulty and rating, then the theme's DD or NDD badge, written
/// back into every album-art entry of the package.
/// </summary>
public class SongTagger
{
    private static readonly ITaggerArrangementHandler[] ArrangementHandlers =
    [
        new LeadArrangementHandler(),
        new RhythmArrangementHandler(),
        new ComboArrangementHandler(),
        new BassArrangementHandler(),
        new BonusLeadArrangementHandler(),
        new BonusRhythmArrangementHandler(),
        new BonusComboArrangementHandler(),
        new BonusBassArrangementHandler(),
        new VocalsArrangementHandler(),
    ];

    /// <summary>
    /// With no theme name, the default theme. Returns false, leaving the package alone, for
    /// official DLC, a song already tagged, or a package without album art. A theme folder that
    /// does not exist throws.
    /// </summary>
    public async Task<bool> TagAsync(Song song, string? themeName = null)
    {
        themeName ??= TaggerConstants.DefaultThemeName;
        if (song.IsOfficialDlc && !TaggerConstants.AllowEditingOfOdlc)
        {
            song.Tagged = SongTaggerStatus.OfficialDlc;
            return false;
        }
        // Tagging twice would draw the badges over the first ones.
        if (song.Tagged == SongTaggerStatus.True)
            return false;

        string themeFolder = Path.Combine(Constants.TaggerTemplatesFolder, themeName);
        if (!Directory.Exists(themeFolder))
            throw new DirectoryNotFoundException($"No tag theme named \"{themeName}\".");
        string themePath = Path.Combine(themeFolder, TaggerConstants.DefaultThemeFileName);
        TagTheme? theme = File.Exists(themePath) ? TagTheme.Load(themePath) : null;

        await using var session = PsarcEditSession.Begin(song.FilePath);
        var artEntries = session.Psarc.Manifest
            .FilterFilesWithExtension(".dds")
            .Where(name => name.Contains("album_art", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (artEntries.Count == 0)
            return false;

        // Each entry's size, and the largest art, which the theme is drawn on.
        var sizes = new Dictionary<string, SKSizeI>();
        SKBitmap? art = null;
        try
        {
            foreach (string name in artEntries)
            {
                await using var stream = await session.Psarc.GetEntryStream(name);
                var bitmap = ImageExtensions.DdsToBitmap(stream);
                sizes[name] = new SKSizeI(bitmap.Width, bitmap.Height);
                // The larger one is kept as the art; the other is disposed.
                if (art is null || bitmap.Width * bitmap.Height > art.Width * art.Height)
                    (art, bitmap) = (bitmap, art);
                bitmap?.Dispose();
            }

            using (var layers = new BitmapHolder(themeFolder))
                Compose(art!, layers, theme, song);

            var tagged = sizes.ToDictionary(s => s.Key, s => art!.ToDds(s.Value.Width, s.Value.Height));
            await session.Psarc.EditFiles(new EditOptions(EditMode.InMemory, true),
                file => tagged.ContainsKey(file.Name),
                file => new NamedEntry(file.Name, tagged[file.Name]));
        }
        finally
        {
            art?.Dispose();
        }

        session.Commit();
        song.Tagged = SongTaggerStatus.True;
        return true;
    }

    /// <summary>
    /// Lays the theme's pictures the song qualifies for over the art, stretched to its size, in
    /// drawer order, then the DD badge (or NDD without dynamic difficulty).
    /// </summary>
    private static void Compose(SKBitmap art, BitmapHolder layers, TagTheme? theme, Song song)
    {
        var flags = new ArrangementFlags();
        // Bonus arrangements are named with a 2 ("lead2"), as the bonus handlers expect.
        foreach (var arrangement in song.Arrangements)
        {
            string name = arrangement.ArrangementName.ToLowerInvariant() + (arrangement.IsBonus ? "2" : "");
            foreach (var handler in ArrangementHandlers.Where(h => h.CanHandle(name)))
                handler.SetFlags(flags);
        }

        bool dd = song.Dd > 0;
        ILayerDrawer[] drawers =
        [
            new BackgroundLayerDrawer(),
            new LeadLayerDrawer(flags),
            new RhythmLayerDrawer(flags),
            new BassLayerDrawer(flags),
            new LeadBonusLayerDrawer(flags),
            new RhythmBonusLayerDrawer(flags),
            new BassBonusLayerDrawer(flags),
            new VocalLayerDrawer(flags),
            new DynamicDifficultyLayerDrawer(dd),
            new CustomTagsLayerDrawer(),
            new CustomStarsLayerDrawer(),
            new CustomTagsStarsLayerDrawer(),
            new StarsLayerDrawer(song.Rating, 0, h => h.Stars1Layer),
            new StarsLayerDrawer(song.Rating, 1, h => h.Stars2Layer),
            new StarsLayerDrawer(song.Rating, 2, h => h.Stars3Layer),
            new StarsLayerDrawer(song.Rating, 3, h => h.Stars4Layer),
            new StarsLayerDrawer(song.Rating, 4, h => h.Stars5Layer),
        ];

        using (var canvas = new SKCanvas(art))
        {
            var bounds = SKRect.Create(art.Width, art.Height);
            foreach (var drawer in drawers.Where(d => d.ShouldDraw()))
            {
                if (drawer.GetLayer(layers) is { } layer)
                    canvas.DrawBitmap(layer, bounds);
            }
        }

        (dd ? theme?.DD : theme?.NDD)?.DrawOn(art);
    }
}
