/*
 * Draws an image file, named by the src attribute, onto the target bitmap at the position given by
 * srcrect. The Opacity attribute is applied as the paint's alpha. The file is loaded on each Draw
 * call and disposed when the call ends.
 */
using System.Xml.Serialization;
using OBVERA.Core.SongTagging;
using SkiaSharp;
using Rectangle = System.Drawing.Rectangle;

namespace OBVERA.LocalTools.DlcImageOperations.Shapes;

[XmlType("img")]
public class DrawImage : DrawInstruction
{
    private Rectangle _sourceRect;

    [XmlAttribute("src")]
    public string File { get; set; } = string.Empty;

    public DrawImage()
    {
        // Opacity starts fully opaque, and the source rectangle starts with zero size, which Draw
        // treats as the overlay's own width and height.
        Opacity = 1.0f;
        _sourceRect = new Rectangle(0, 0, 0, 0);
    }

    [XmlAttribute]
    public float Opacity { get; set; }

    [XmlAttribute("srcrect")]
    public string SrcRect
    {
        get => GetRectString(_sourceRect);
        set
        {
            // A null or empty attribute keeps the previous rectangle rather than resetting it;
            // GetRect does the parsing.
            if (!string.IsNullOrEmpty(value))
            {
                _sourceRect = GetRect(value);
            }
        }
    }

    public override void Draw(
        SKBitmap image,
        SKBitmap bitmap,
        int clipX,
        int clipY,
        int clipWidth,
        int clipHeight)
    {
        // When the file is missing, the method returns without drawing and without throwing.
        if (!System.IO.File.Exists(File))
            return;

        using SKBitmap overlay = ImageExtensions.LoadImage(File);
        var sourceRect = new Rectangle(0, 0, overlay.Width, overlay.Height);

        if (_sourceRect.Width == 0 || _sourceRect.Height == 0)
        {
            sourceRect = new Rectangle(_sourceRect.X, _sourceRect.Y, overlay.Width, overlay.Height);
        }

        var targetRect = new Rectangle(
            _sourceRect.X,
            _sourceRect.Y,
            _sourceRect.Width == 0 ? overlay.Width : _sourceRect.Width,
            _sourceRect.Height == 0 ? overlay.Height : _sourceRect.Height);

        using SKCanvas canvas = new(image);
        using SKPaint paint = new SKPaint { ColorF = new SKColorF(1f, 1f, 1f, Opacity) };

        // The destination takes its size from sourceRect, which always has the overlay's
        // dimensions. The overlay is therefore copied at its native scale, with its top-left
        // corner at srcrect's X and Y.
        canvas.DrawBitmap(overlay, SKRect.Create(sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height),
            SKRect.Create(targetRect.X, targetRect.Y, sourceRect.Width, sourceRect.Height), paint);

    }
}
