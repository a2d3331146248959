// Stand-in for Rocksmith2014.Conversion.ConvertVocals: reads the vocals and the custom font's glyph
// data out of the stand-in SNG form (see SNG/SNG.cs).
using Rocksmith2014.XML;
using Sng = Rocksmith2014.SNG;

namespace Rocksmith2014.Conversion;

public static class ConvertVocals
{
    public static Vocals sngToXml(Sng.SNG sng)
    {
        var vocals = new Vocals();
        vocals.AddRange(sng.Vocals.Select(v => new Vocal
        {
            Time = (int)Math.Round(v.Time * 1000.0),
            Length = (int)Math.Round(v.Length * 1000.0),
            Lyric = v.Lyric,
            Note = (byte)v.Note
        }));
        return vocals;
    }

    public static GlyphDefinitions extractGlyphData(Sng.SNG sng)
    {
        var texture = sng.SymbolsTextures.FirstOrDefault();
        return new GlyphDefinitions
        {
            TextureWidth = texture?.Width ?? 0,
            TextureHeight = texture?.Height ?? 0,
            Glyphs = sng.SymbolDefinitions.Select(s => new GlyphDefinition
            {
                Symbol = s.Symbol,
                InnerXMin = s.Rect[0], InnerXMax = s.Rect[1], InnerYMin = s.Rect[2], InnerYMax = s.Rect[3],
                OuterXMin = s.Rect[4], OuterXMax = s.Rect[5], OuterYMin = s.Rect[6], OuterYMax = s.Rect[7]
            }).ToList()
        };
    }
}
