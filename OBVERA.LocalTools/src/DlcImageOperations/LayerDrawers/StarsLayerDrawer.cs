/*
 * Draws a star bitmap, chosen from the holder by the supplied selector, only when the rating is
 * strictly greater than the threshold. Example: rating 3 with threshold 3 is not drawn; rating 4
 * is.
 */
using OBVERA.Core.SongTagging.Interfaces;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations.LayerDrawers;

public class StarsLayerDrawer : ILayerDrawer
{
    private int _rating;
    private int _threshold;
    private Func<BitmapHolder, SKBitmap> _layerSelector;

    public StarsLayerDrawer(int rating, int threshold, Func<BitmapHolder, SKBitmap> layerSelector)
    {
        _rating = rating;
        _threshold = threshold;
        _layerSelector = layerSelector;
    }

    public bool ShouldDraw()
    {
        return _rating > _threshold;
    }

    public SKBitmap GetLayer(BitmapHolder images)
    {
        return _layerSelector(images);
    }
}
