using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations;

/// <summary>
/// One picture layer of a tag theme: whether the song gets it, and which of the theme's loaded
/// pictures it is (null when the theme has no such picture).
/// </summary>
public interface ILayerDrawer
{
    bool ShouldDraw();

    SKBitmap? GetLayer(BitmapHolder images);
}
