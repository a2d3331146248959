using OBVERA.Core.Utils;

namespace OBVERA.Core.SongTagging;

/// <summary>
/// Collects the concrete DrawInstruction subclasses that tag themes can draw with.
/// </summary>
internal static class TagThemeRegistar
{
    /// <summary>
    /// Null until OBVERA_INIT runs; each call replaces the whole array.
    /// </summary>
    public static Type[] DRAW_TYPES;

    public static void OBVERA_INIT()
    {
        DRAW_TYPES = TypeExtensions.GetLoadableTypes().Where(type =>
                 type != null && type.IsSubclassOf(typeof(DrawInstruction)) && !type.IsAbstract).ToArray();
    }
}
