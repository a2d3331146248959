/*
 * Draws an ellipse onto the image, filled or outlined according to DrawType. The shape is
 * inscribed in Rect clipped to the given clip rectangle, and EllipsePath turns it into a polyline
 * path for Skia.
 */
using System.Drawing;
using System.Xml.Serialization;
using SkiaSharp;
using Rectangle = System.Drawing.Rectangle;

namespace OBVERA.LocalTools.DlcImageOperations.Shapes;

[XmlType("ellipse")]
public class DrawEllipse : DrawShape
{
    public override void Draw(SKBitmap image, SKBitmap bitmap, int clipX, int clipY, int clipWidth, int clipHeight)
    {
        Rectangle box = Rectangle.Intersect(Rect, new Rectangle(clipX, clipY, clipWidth, clipHeight));
        // Rectangle.Intersect yields Empty when there is no overlap, so nothing is drawn.
        // Otherwise the ellipse is fitted to the clipped box, not to Rect itself.
        if (box == Rectangle.Empty) return;

        using var outline = EllipsePath(box);
        using var canvas = new SKCanvas(image);

        if (DrawType == DrawShapeType.Fill)
        {
            using var fill = CreateFillPaint();
            canvas.DrawPath(outline, fill);
        }
        else
        {
            using var pen = GetPen();
            AlignPenToPixels(canvas);
            canvas.DrawPath(outline, pen);
        }
    }

    // Approximates the ellipse with a closed polyline of at least 16 segments,
    // about one segment per pixel of circumference.
    private static SKPath EllipsePath(Rectangle box)
    {
        float cx = box.X + box.Width / 2f, cy = box.Y + box.Height / 2f;
        float rx = box.Width / 2f, ry = box.Height / 2f;
        // Example: a 20×10 box gives rx 10 and ry 5, and π·15 ≈ 47.1, so 48 segments. A 4×4 box
        // gives 12.6, rounded up to 13, then raised to the minimum of 16.
        var steps = Math.Max(16, (int)MathF.Ceiling(MathF.PI * (rx + ry)));

        var path = new SKPath();
        // Starts at angle 0; the loop adds the other steps − 1 vertices, and Close draws the last
        // segment back to this point.
        path.MoveTo(cx + rx, cy);
        for (var i = 1; i < steps; i++)
        {
            var angle = 2 * MathF.PI * i / steps;
            path.LineTo(cx + rx * MathF.Cos(angle), cy + ry * MathF.Sin(angle));
        }
        path.Close();
        return path;
    }
}
