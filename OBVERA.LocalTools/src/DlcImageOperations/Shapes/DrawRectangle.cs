/*
 * Draws Rect, clipped to the given clip rectangle, as a filled or outlined rectangle according to
 * DrawType. When the two rectangles do not overlap, nothing is drawn.
 */
using System.Drawing;
using System.Xml.Serialization;
using SkiaSharp;
using Rectangle = System.Drawing.Rectangle;

namespace OBVERA.LocalTools.DlcImageOperations.Shapes;

[XmlType("rect")]
public class DrawRectangle : DrawShape
{
    public override void Draw(SKBitmap image, SKBitmap bitmap, int clipX, int clipY, int clipWidth, int clipHeight)
    {
        Rectangle box = Rectangle.Intersect(Rect, new Rectangle(clipX, clipY, clipWidth, clipHeight));
        if (box == Rectangle.Empty) return;

        using var canvas = new SKCanvas(image);
        var rect = SKRect.Create(box.X, box.Y, box.Width, box.Height);
        if (DrawType == DrawShapeType.Fill)
        {
            using var fill = CreateFillPaint();
            canvas.DrawRect(rect, fill);
        }
        else
        {
            using var pen = GetPen();
            // After the half-pixel shift, a pen of size 1 on integer edges covers exactly one
            // pixel row and column.
            AlignPenToPixels(canvas);
            canvas.DrawRect(rect, pen);
        }
    }
}
