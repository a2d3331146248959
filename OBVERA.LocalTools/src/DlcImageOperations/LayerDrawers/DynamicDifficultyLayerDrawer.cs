/*
 * Draws the dynamic difficulty layer only when the bool passed to the constructor is true. That
 * decision is fixed for the drawer's lifetime.
 */
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class DynamicDifficultyLayerDrawer : ILayerDrawer
{
    private bool _dd;

    public DynamicDifficultyLayerDrawer(bool dd)
    {
        _dd = dd;
    }

    public bool ShouldDraw()
    {
        return _dd;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return images.DynamicDifficultyLayer;
    }
}
