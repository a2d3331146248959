using System.Globalization;
using System.Xml.Serialization;
using SkiaSharp;
using Rectangle = System.Drawing.Rectangle;

namespace OBVERA.Core.SongTagging;

/// <summary>
/// One drawing step of a tag theme, read from the theme XML as a &lt;Draw xsi:type="..."&gt;
/// element: a fill colour (optionally a two-colour gradient) and the rectangle it works in.
/// </summary>
public abstract class DrawInstruction
{
    /// <summary>A colour name ("Green") or hex value ("#FF00FF00").</summary>
    [XmlAttribute("color")]
    public string Color { get; set; } = "Black";

    /// <summary>When set, the fill runs from Color to this colour.</summary>
    [XmlAttribute("color2")]
    public string? Color2 { get; set; }

    [XmlAttribute("gradientMode")]
    public GradientMode GradientMode { get; set; }

    [XmlIgnore]
    public Rectangle Rect { get; set; }

    /// <summary>The rectangle as written in the theme: "x,y" or "x,y,width,height".</summary>
    [XmlAttribute("rect")]
    public string RectString
    {
        get => GetRectString(Rect);
        set => Rect = GetRect(value);
    }

    public abstract void Draw(SKBitmap image, SKBitmap bitmap, int clipX, int clipY, int clipWidth, int clipHeight);

    /// <summary>
    /// A solid fill in Color, or a linear gradient from Color to Color2 across Rect in the
    /// direction GradientMode names.
    /// </summary>
    public SKPaint CreateFillPaint()
    {
        var paint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = ParseColor(Color) };
        if (string.IsNullOrEmpty(Color2) || GradientMode == GradientMode.None)
            return paint;

        (SKPoint start, SKPoint end) = GradientMode switch
        {
            GradientMode.Vertical => (new SKPoint(Rect.Left, Rect.Top), new SKPoint(Rect.Left, Rect.Bottom)),
            GradientMode.ForwardDiagonal => (new SKPoint(Rect.Left, Rect.Top), new SKPoint(Rect.Right, Rect.Bottom)),
            GradientMode.BackwardDiagonal => (new SKPoint(Rect.Right, Rect.Top), new SKPoint(Rect.Left, Rect.Bottom)),
            _ => (new SKPoint(Rect.Left, Rect.Top), new SKPoint(Rect.Right, Rect.Top)),
        };
        paint.Shader = SKShader.CreateLinearGradient(start, end,
            [paint.Color, ParseColor(Color2)], SKShaderTileMode.Clamp);
        return paint;
    }

    /// <summary>
    /// The text to draw for a theme's text: the two-character escape "\n", which an XML
    /// attribute cannot hold as a real line break, becomes one.
    /// </summary>
    public string GetTemplateText(string text) => text.Replace("\\n", "\n");

    /// <summary>
    /// Parses "x,y" or "x,y,width,height"; missing or unreadable parts are 0.
    /// </summary>
    public static Rectangle GetRect(string value)
    {
        int[] parts = (value ?? string.Empty).Split(',')
            .Select(p => int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0)
            .ToArray();
        int Part(int i) => i < parts.Length ? parts[i] : 0;
        return new Rectangle(Part(0), Part(1), Part(2), Part(3));
    }

    /// <summary>
    /// The inverse of GetRect; a rectangle without a size is written as just "x,y".
    /// </summary>
    public static string GetRectString(Rectangle rect) =>
        rect.Width == 0 && rect.Height == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{rect.X},{rect.Y}")
            : string.Create(CultureInfo.InvariantCulture, $"{rect.X},{rect.Y},{rect.Width},{rect.Height}");

    private static SKColor ParseColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return SKColors.Black;
        if (SKColor.TryParse(value, out SKColor parsed))
            return parsed;
        // Names such as "Lime" resolve through the known-colour table; an unknown name is black.
        var named = System.Drawing.Color.FromName(value.Trim());
        return named.IsKnownColor ? new SKColor(named.R, named.G, named.B, named.A) : SKColors.Black;
    }
}
