using System.Xml.Serialization;
using OBVERA.Core.SongTagging;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.Shapes;

/// <summary>
/// Base for outline-or-fill shapes; DrawType picks between CreateFillPaint and the black pen from
/// GetPen.
/// </summary>
public abstract class DrawShape : DrawInstruction
{
    #region Variables 

    [XmlAttribute("pensize")] public float PenSize = 1;

    [XmlAttribute("type")] public DrawShapeType DrawType;

    #endregion

    #region Methods

    /// <summary>
    /// Gets the <see cref="SKPaint"/> for shape outlines.
    /// </summary>
    public SKPaint GetPen() => new()
    {
        Color = SKColors.Black,
        StrokeWidth = PenSize,
        Style = SKPaintStyle.Stroke,
        IsAntialias = true,
        StrokeCap = SKStrokeCap.Butt,
        StrokeJoin = SKStrokeJoin.Miter,
    };

    /// <summary>
    /// Shifts the canvas by half a pixel so that outlines land on pixel centers.
    /// </summary>
    protected static void AlignPenToPixels(SKCanvas canvas)
    {
        // With a stroke of odd width, such as the default 1, a half-pixel shift makes the line
        // cover whole pixels instead of blurring across two.
        canvas.Translate(0.5f, 0.5f);
    }
    #endregion
}
