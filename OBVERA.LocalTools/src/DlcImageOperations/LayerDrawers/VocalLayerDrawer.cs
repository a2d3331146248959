/*
 * ShouldDraw reports the Vocals value of the ArrangementFlags given at construction. GetLayer
 * returns VocalLayer from whichever BitmapHolder is passed in.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class VocalLayerDrawer : ILayerDrawer
{
    private ArrangementFlags _flags;

    public VocalLayerDrawer(ArrangementFlags flags)
    {
        _flags = flags;
    }

    public bool ShouldDraw()
    {
        return _flags.Vocals;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.VocalLayer;
    }
}
