/*
 * Always draws: ShouldDraw is constant true, and GetLayer returns the holder's CustomStarsLayer
 * without changes.
 */
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class CustomStarsLayerDrawer : ILayerDrawer
{
    public bool ShouldDraw()
    {
        return true;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.CustomStarsLayer;
    }
}
