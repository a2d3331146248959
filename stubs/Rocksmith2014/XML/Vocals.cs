// Stand-in for the Rocksmith2014.XML library: vocals XML (<vocals><vocal time note length lyric/>)
// and a custom lyrics font's glyph definitions (<GlyphDefinitions><Glyphs><GlyphDefinition .../>).
// Times are milliseconds.
using System.Xml.Linq;
using static Rocksmith2014.XML.XmlText;

namespace Rocksmith2014.XML;

public sealed class Vocal
{
    public int Time { get; internal set; }
    public int Length { get; internal set; }
    public string Lyric { get; internal set; } = "";
    internal byte Note;
}

public sealed class Vocals : List<Vocal>
{
    public static Vocals Load(string path)
    {
        var vocals = new Vocals();
        vocals.AddRange(XDocument.Load(path).Root!.Elements("vocal").Select(e => new Vocal
        {
            Time = Ms(e, "time"),
            Note = (byte)Int(e, "note"),
            Length = Ms(e, "length"),
            Lyric = Str(e, "lyric")
        }));
        return vocals;
    }
}

public sealed class GlyphDefinition
{
    internal string Symbol = "";
    internal float InnerXMin, InnerXMax, InnerYMin, InnerYMax, OuterXMin, OuterXMax, OuterYMin, OuterYMax;
}

public sealed class GlyphDefinitions
{
    internal int TextureWidth, TextureHeight;

    public List<GlyphDefinition>? Glyphs { get; internal set; } = [];

    public static GlyphDefinitions Load(string path)
    {
        var root = XDocument.Load(path).Root!;
        return new GlyphDefinitions
        {
            TextureWidth = Int(root, "TextureWidth"),
            TextureHeight = Int(root, "TextureHeight"),
            Glyphs = root.Descendants("GlyphDefinition").Select(e => new GlyphDefinition
            {
                Symbol = Str(e, "Symbol"),
                InnerXMin = (float)Num(e, "InnerXMin"), InnerXMax = (float)Num(e, "InnerXMax"),
                InnerYMin = (float)Num(e, "InnerYMin"), InnerYMax = (float)Num(e, "InnerYMax"),
                OuterXMin = (float)Num(e, "OuterXMin"), OuterXMax = (float)Num(e, "OuterXMax"),
                OuterYMin = (float)Num(e, "OuterYMin"), OuterYMax = (float)Num(e, "OuterYMax")
            }).ToList()
        };
    }
}
