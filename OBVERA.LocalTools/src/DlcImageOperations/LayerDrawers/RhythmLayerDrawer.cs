/*
 * ShouldDraw reports the Rhythm value of the ArrangementFlags given at construction. GetLayer
 * returns RhythmLayer from whichever BitmapHolder is passed in.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class RhythmLayerDrawer : ILayerDrawer
{
    private ArrangementFlags _flags;

    public RhythmLayerDrawer(ArrangementFlags flags)
    {
        _flags = flags;
    }

    public bool ShouldDraw()
    {
        return _flags.Rhythm;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.RhythmLayer;
    }
}
