/*
 * ShouldDraw reports the BonusLead value of the ArrangementFlags given at construction. GetLayer
 * returns LeadBonusLayer from whichever BitmapHolder is passed in.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class LeadBonusLayerDrawer : ILayerDrawer
{
    private ArrangementFlags _flags;

    public LeadBonusLayerDrawer(ArrangementFlags flags)
    {
        _flags = flags;
    }

    public bool ShouldDraw()
    {
        return _flags.BonusLead;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.LeadBonusLayer;
    }
}
