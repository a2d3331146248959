/*
 * Lists the directions a gradient can run, plus None for no gradient.
 */
namespace OBVERA.Core.SongTagging;

public enum GradientMode
{
    Horizontal,
    Vertical,
    ForwardDiagonal,
    BackwardDiagonal,
    None
}
