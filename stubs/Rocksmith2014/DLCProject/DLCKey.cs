// Stand-in for Rocksmith2014.DLCProject: the parts a DLC key is made of. The rest of DLCKey is in
// Comparison/src/DLCProject.fs.cs.
namespace Rocksmith2014.DLCProject;

public static partial class DLCKey
{
    /// <summary>The first five ASCII letters and digits of the charter name.</summary>
    public static string createPrefix(string charterName) => KeyChars(charterName, 5);

    /// <summary>The first ten ASCII letters and digits of an artist name or title.</summary>
    public static string createPart(string name) => KeyChars(name, 10);

    private static string KeyChars(string text, int count) =>
        new((text ?? "").Where(char.IsAsciiLetterOrDigit).Take(count).ToArray());
}
