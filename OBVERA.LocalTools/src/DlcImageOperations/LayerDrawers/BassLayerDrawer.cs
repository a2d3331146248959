/*
 * ShouldDraw reports the Bass value of the ArrangementFlags given at construction. GetLayer
 * returns BassLayer from whichever BitmapHolder is passed in.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class BassLayerDrawer : ILayerDrawer
{
    private ArrangementFlags _flags;

    public BassLayerDrawer(ArrangementFlags flags)
    {
        _flags = flags;
    }

    public bool ShouldDraw()
    {
        return _flags.Bass;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.BassLayer;
    }
}
