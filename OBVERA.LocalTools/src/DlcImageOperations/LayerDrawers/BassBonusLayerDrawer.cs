/*
 * ShouldDraw reports the BonusBass value of the ArrangementFlags given at construction. GetLayer
 * returns BassBonusLayer from whichever BitmapHolder is passed in.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class BassBonusLayerDrawer : ILayerDrawer
{
    private ArrangementFlags _flags;

    public BassBonusLayerDrawer(ArrangementFlags flags)
    {
        _flags = flags;
    }

    public bool ShouldDraw()
    {
        return _flags.BonusBass;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.BassBonusLayer;
    }
}
