// Stand-in for Rocksmith2014.Common: random values.
namespace Rocksmith2014.Common;

public static class RandomGenerator
{
    /// <summary>Returns a random upper-case letter A-Z.</summary>
    public static char nextAlphabet() => (char)('A' + Random.Shared.Next(26));
}
