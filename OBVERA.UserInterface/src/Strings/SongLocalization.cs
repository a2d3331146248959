namespace OBVERA.UserInterface.Strings;

/// <summary>Texts the song views show.</summary>
public static class SongLocalization
{
    // Smart list orders, one per SmartListOrder member.
    public const string SmartListOrderLowestMasteryFirst = "Lowest mastery first";
    public const string SmartListOrderOldestPlayedFirst = "Longest since played first";
    public const string SmartListOrderRandom = "Random";
}
