/*
 * Always draws: ShouldDraw is constant true, and GetLayer returns the holder's BackgroundLayer
 * without changes.
 */
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class BackgroundLayerDrawer : ILayerDrawer
{
    public bool ShouldDraw()
    {
        return true;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.BackgroundLayer;
    }
}
