namespace OBVERA.UserInterface.ViewModels;

/// <summary>Selectable fields for smart list rules.</summary>
public enum SmartRuleField
{
    /// <summary>
    /// Values number from zero in order; inserting one renumbers later ones.
    /// </summary>
    Arrangement,
    TuningFamily,
    Mastery,
    LastPlayed,
    Plays,
    Rating,
    Tag
}
