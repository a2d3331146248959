/*
 * Draws a pie wedge: a closed path from the center of the clipped Rect, out along the ellipse from
 * StartAngle through StartAngle + SweepAngle in degrees. It is filled or stroked according to
 * DrawType.
 */
using System.Drawing;
using System.Xml.Serialization;
using SkiaSharp;
using Rectangle = System.Drawing.Rectangle;

namespace OBVERA.LocalTools.DlcImageOperations.Shapes;

[XmlType("pie")]
public class DrawPie : DrawShape
{
    [XmlAttribute]
    public float StartAngle { get; set; }

    [XmlAttribute]
    public float SweepAngle { get; set; }

    public override void Draw(SKBitmap image, SKBitmap bitmap, int clipX, int clipY, int clipWidth, int clipHeight)
    {
        Rectangle box = Rectangle.Intersect(Rect, new Rectangle(clipX, clipY, clipWidth, clipHeight));
        if (box == Rectangle.Empty) return;

        float cx = box.X + box.Width / 2f, cy = box.Y + box.Height / 2f;
        float rx = box.Width / 2f, ry = box.Height / 2f;

        // Start at the center, then follow the ellipse between the angles in line segments
        using var path = new SKPath { FillType = SKPathFillType.EvenOdd };
        // The center comes first, so Close later draws the second radius back to it. Where the
        // outline covers an area twice, as with a sweep beyond 360°, the even-odd fill leaves that
        // area empty.
        path.MoveTo(cx, cy);

        // Angles grow clockwise on screen because Skia's y axis points down, so 0° is the
        // rightmost point and 90° is the bottom.
        float startRad = StartAngle * MathF.PI / 180;
        float sweepRad = SweepAngle * MathF.PI / 180;
        const int steps = 36;
        // The inclusive bound gives 37 points, so the start and end angles are both hit exactly; a
        // 90° sweep advances 2.5° per step.
        for (var i = 0; i <= steps; i++)
        {
            float angle = startRad + sweepRad * i / steps;
            path.LineTo(cx + rx * MathF.Cos(angle), cy + ry * MathF.Sin(angle));
        }
        path.Close();

        using var canvas = new SKCanvas(image);
        if (DrawType == DrawShapeType.Fill)
        {
            using var fill = CreateFillPaint();
            canvas.DrawPath(path, fill);
        }
        else
        {
            using var pen = GetPen();
            AlignPenToPixels(canvas);
            canvas.DrawPath(path, pen);
        }
    }
}
