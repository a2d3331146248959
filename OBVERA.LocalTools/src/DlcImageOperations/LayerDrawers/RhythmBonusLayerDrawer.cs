/*
 * ShouldDraw reports the BonusRhythm value of the ArrangementFlags given at construction. GetLayer
 * returns RhythmBonusLayer from whichever BitmapHolder is passed in.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class RhythmBonusLayerDrawer : ILayerDrawer
{
    private ArrangementFlags _flags;

    public RhythmBonusLayerDrawer(ArrangementFlags flags)
    {
        _flags = flags;
    }

    public bool ShouldDraw()
    {
        return _flags.BonusRhythm;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.RhythmBonusLayer;
    }
}
