/*
 * Declares a class with only an empty parameterless constructor.
 */
namespace OBVERA.LocalTools.DlcImageOperations.Text;

public class FormatText
{
    public FormatText()
    {
    }
}
