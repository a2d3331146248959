/*
 * Draws a straight stroke from (X1, Y1) to (X2, Y2) in image coordinates with the shared black
 * pen, whatever DrawType is set to.
 */
using System.Xml.Serialization;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.Shapes;

[XmlType("line")]
public class DrawLine : DrawShape
{
    [XmlAttribute]
    public float X1 { get; set; }

    [XmlAttribute]
    public float X2 { get; set; }

    [XmlAttribute]
    public float Y1 { get; set; }

    [XmlAttribute]
    public float Y2 { get; set; }

    public override void Draw(
        SKBitmap image,
        SKBitmap bitmap,
        int clipX,
        int clipY,
        int clipWidth,
        int clipHeight)
    {
        using var canvas = new SKCanvas(image);
        using var pen = GetPen();
        // The half-pixel shift applies to the whole canvas, so both endpoints move by 0.5 before
        // the line is stroked.
        AlignPenToPixels(canvas);
        canvas.DrawLine(X1, Y1, X2, Y2, pen);
    }
}
