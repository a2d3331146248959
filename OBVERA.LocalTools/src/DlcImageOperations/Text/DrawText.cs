/*
 * Renders a text instruction onto a bitmap with Skia and HarfBuzz shaping. Draw expands Text
 * through GetTemplateText and builds a typeface from FontName, Bold and Italic. It wraps the text
 * with BreakLines against Rect.Width, anchors the block at Rect.X by Alignment, and fills each
 * glyph outline. Lines are FontSize apart, and BaselineOffset places the first baseline from font
 * tables or from Skia metrics.
 */
using System.Buffers.Binary;
using System.Xml.Serialization;
using OBVERA.Core.SongTagging;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using Rectangle = System.Drawing.Rectangle;

namespace OBVERA.LocalTools.DlcImageOperations.Text;

[XmlType("text")]
public class DrawText : DrawInstruction
{
    #region Variables

    [XmlAttribute("bold")] public bool Bold;

    [XmlAttribute] public bool Italic;

    /// <summary>
    /// Has no XmlAttribute, so XmlSerializer reads it from a child element; null or empty text
    /// draws nothing.
    /// </summary>
    public string Text { get; set; } = string.Empty;


    #endregion

    #region Constructor

    /// <summary>
    /// XmlSerializer runs this constructor before applying attributes, so these defaults survive
    /// only where the XML omits the attribute.
    /// </summary>
    public DrawText()
    {
        FontName = "Arial";
        FontSize = 9;
        Alignment = HorizontalAlignment.Center;
        Bold = false;
        Italic = false;
    }

    #endregion

    #region Properties

    [XmlAttribute("fontname")]
    public string FontName { get; set; }

    [XmlAttribute("fontsize")]
    public int FontSize { get; set; }

    [XmlAttribute]
    public HorizontalAlignment Alignment { get; set; }
    #endregion

    #region Methods

    /// <summary>
    /// Returns a new typeface that the caller must dispose, as Draw does. Lookup order: FontName
    /// with the requested weight and slant, then Arial, then Skia's default.
    /// </summary>
    public SKTypeface CreateTypeface()
    {
        var style = new SKFontStyle(
            Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

        // Skia throws on an empty family name, so tolerate a missing FontName outright.
        var manager = SKFontManager.Default;
        var typeface = string.IsNullOrEmpty(FontName) ? null : manager.MatchFamily(FontName, style);
        return typeface ?? manager.MatchFamily("Arial", style) ?? SKTypeface.Default;
    }

    public override void Draw(
        SKBitmap image,
        SKBitmap bitmap,
        int clipX,
        int clipY,
        int clipWidth,
        int clipHeight)
    {
        if (string.IsNullOrEmpty(Text))
        {
            return;
        }

        var text = GetTemplateText(Text);

        using var typeface = CreateTypeface();
        using var paint = CreateFillPaint();
        // Unhinted, linear, subpixel metrics keep glyph advances fractional and proportional to
        // size, so widths measured while wrapping match the widths drawn.
        using var font = new SKFont(typeface, FontSize)
        {
            Hinting = SKFontHinting.None,
            LinearMetrics = true,
            Subpixel = true
        };
        var baseline = BaselineOffset(typeface, font);

        using var shaper = new SKShaper(typeface);
        // Wrap to the width reserved for this text, measuring with the final font and style
        var lines = BreakLines(text, line => shaper.Shape(line, font).Width,
            Rect.Width > 0 ? Rect.Width : -1);
        var blockWidth = lines.Max(line => shaper.Shape(line, font).Width);

        float startX = Alignment switch
        {
            HorizontalAlignment.Right => Rect.X - blockWidth,
            HorizontalAlignment.Center => Rect.X - blockWidth / 2f,
            _ => Rect.X
        };

        using var canvas = new SKCanvas(image);
        for (var l = 0; l < lines.Count; l++)
        {
            // The baseline of line l is Rect.Y + l·FontSize + baseline. With FontSize 9 and
            // baseline 7, lines sit at Rect.Y+7, +16 and +25. Passing the origin here makes
            // shaped.Points absolute.
            SKShaper.Result shaped = shaper.Shape(lines[l], startX, Rect.Y + l * FontSize + baseline, font);

            // Draw each glyph outline individually at its shaped position.
            for (var g = 0; g < shaped.Codepoints.Length; g++)
            {
                using var glyphPath = font.GetGlyphPath((ushort)shaped.Codepoints[g]);
                if (glyphPath == null)
                {
                    continue; // e.g. space glyphs
                }

                glyphPath.Offset(shaped.Points[g]);
                canvas.DrawPath(glyphPath, paint);
            }
        }
    }

    /// <summary>
    /// Distance from the top of a FontSize cell to the baseline.
    /// </summary>
    private float BaselineOffset(SKTypeface typeface, SKFont font)
    {
        // Prefer the line metrics read straight from the font tables.
        if (TryReadLineMetrics(typeface, out var ascender, out var lineHeight))
        {
            var unitsPerEm = (float)typeface.UnitsPerEm;
            // Centers the line height in the FontSize cell, so half the extra height goes above
            // the ascender. Example: unitsPerEm 1000, ascender 800, lineHeight 1200 and FontSize
            // 10 give (800 − 100) × 10 / 1000 = 7 pixels.
            return (ascender - (lineHeight - unitsPerEm) / 2) * FontSize / unitsPerEm;
        }
        // Fall back to Skia's metrics when the font tables cannot be read.
        font.GetFontMetrics(out var metrics);
        var ascent = -metrics.Ascent;
        // Skia's Ascent is negative above the baseline, hence the negation. Example: ascent 9,
        // descent 2, leading 1 and FontSize 10 give 9 − 1 = 8.
        return ascent - (ascent + metrics.Descent + metrics.Leading - FontSize) / 2;
    }

    /// <summary>
    /// OS/2's fsSelection bit 7 selects typoAscender/typoDescender/typoLineGap when set; otherwise
    /// hhea's ascender/descender/lineGap are used.
    /// </summary>
    private static bool TryReadLineMetrics(SKTypeface typeface, out short ascender, out short lineHeight)
    {
        ascender = lineHeight = 0;
        // hhea must reach its lineGap at offset 8, and OS/2 must reach usWinDescent at offset 76.
        // Shorter or absent tables return false, so the caller uses Skia metrics. Values are
        // big-endian.
        if (!typeface.TryGetTableData(TableTag("hhea"), out var hhea) || hhea.Length < 10 ||
            !typeface.TryGetTableData(TableTag("OS/2"), out var os2) || os2.Length < 78)
        {
            return false;
        }

        var typoAscent = BinaryPrimitives.ReadInt16BigEndian(os2.AsSpan(68));
        var typoDescent = BinaryPrimitives.ReadInt16BigEndian(os2.AsSpan(70));
        var typoLineGap = BinaryPrimitives.ReadInt16BigEndian(os2.AsSpan(72));
        short descent;
        if ((BinaryPrimitives.ReadUInt16BigEndian(os2.AsSpan(62)) & (1 << 7)) != 0)
        {
            ascender = typoAscent;
            descent = typoDescent;
            // Descenders are negative, so line height is ascender − descender + gap; 800, −200 and
            // 100 give 1100 units.
            lineHeight = (short)(typoAscent - typoDescent + typoLineGap);
        }
        else
        {
            ascender = BinaryPrimitives.ReadInt16BigEndian(hhea.AsSpan(4));
            descent = BinaryPrimitives.ReadInt16BigEndian(hhea.AsSpan(6));
            lineHeight = (short)(ascender - descent + BinaryPrimitives.ReadInt16BigEndian(hhea.AsSpan(8)));
        }
        // A zero ascender or descender falls back to typo metrics, then to usWinAscent plus
        // usWinDescent, where the win descent is a positive distance.
        if (ascender == 0 || descent == 0)
        {
            if (typoAscent != 0 || typoDescent != 0)
            {
                ascender = typoAscent;
                lineHeight = (short)(typoAscent - typoDescent + typoLineGap);
            }
            else
            {
                ascender = (short)BinaryPrimitives.ReadUInt16BigEndian(os2.AsSpan(74));
                lineHeight = (short)(ascender + BinaryPrimitives.ReadUInt16BigEndian(os2.AsSpan(76)));
            }
        }
        return true;
    }

    /// <summary>
    /// Packs four characters big-endian into an OpenType table tag; "hhea" gives 0x68686561.
    /// </summary>
    private static uint TableTag(string tag) =>
        (uint)tag[0] << 24 | (uint)tag[1] << 16 | (uint)tag[2] << 8 | tag[3];

    /// <summary>
    /// Breaks text into lines, cutting before the word that would overflow the wrapping
    /// length. Words wider than it simply overflow.
    /// </summary>
    private static List<string> BreakLines(string text, Func<string, float> measure, float wrappingLength)
    {
        var lines = new List<string>();
        // "\r\n" comes first so a Windows line ending counts as one break, not two.
        foreach (var paragraph in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
        {
            if (wrappingLength <= 0)
            {
                lines.Add(paragraph.TrimEnd());
                continue;
            }
            var current = string.Empty;
            foreach (var word in SplitAfterSpaces(paragraph))
            {
                var candidate = current + word;
                // The first word of a line is always accepted. Trailing spaces are trimmed before
                // measuring, and reaching the length exactly also breaks. Example with length 50:
                // "Hello " plus "world" measures 55, so "Hello" is emitted.
                if (current.Length > 0 && measure(candidate.TrimEnd()) >= wrappingLength)
                {
                    lines.Add(current.TrimEnd());
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }
            // An empty paragraph yields no words, so an empty line is added.
            lines.Add(current.TrimEnd());
        }
        return lines;
    }

    // Splits a paragraph into words, each keeping its trailing spaces
    private static IEnumerable<string> SplitAfterSpaces(string paragraph)
    {
        var wordStart = 0;
        for (var i = 1; i <= paragraph.Length; i++)
        {
            // Example: "ab  cd e" yields "ab  ", "cd " and "e"; leading spaces form a word of
            // their own.
            if (i == paragraph.Length || (paragraph[i] != ' ' && paragraph[i - 1] == ' '))
            {
                yield return paragraph[wordStart..i];
                wordStart = i;
            }
        }
    }

    #endregion
}
