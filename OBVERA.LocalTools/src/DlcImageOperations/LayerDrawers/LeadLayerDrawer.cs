/*
 * ShouldDraw reports the Lead value of the ArrangementFlags given at construction. GetLayer
 * returns LeadLayer from whichever BitmapHolder is passed in.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class LeadLayerDrawer : ILayerDrawer
{
    private ArrangementFlags _flags;

    public LeadLayerDrawer(ArrangementFlags flags)
    {
        _flags = flags;
    }

    public bool ShouldDraw()
    {
        return _flags.Lead;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.LeadLayer;
    }
}
