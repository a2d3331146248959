using SkiaSharp;

namespace OBVERA.Core.SongTagging.Interfaces;

/// <summary>
///     Gets the <see cref="DrawInstructions" />.
/// </summary>
public interface IDrawInstructionsHolder
{
    /// <summary>
    ///     Gets the <see cref="DrawInstructions" /> for the current object.
    /// </summary>
    /// <returns>The <see cref="DrawInstructions" />.</returns>
    /// <seealso cref="DrawInstructions" />
    DrawInstructions GetDrawing();
}
