namespace OBVERA.LocalTools.DlcImageOperations.Text;

/// <summary>
/// Which point of the text block a text's rect X names: its left edge, its middle or its right edge.
/// </summary>
public enum HorizontalAlignment
{
    Left,
    Center,
    Right
}
