namespace OBVERA.LocalTools.DlcImageOperations;

/// <summary>
/// Names and flags for the tagging feature; every member returns a fixed value, so none of them can
/// be changed at runtime.
/// </summary>
internal static class TaggerConstants
{
    /// <summary>
    ///     The name of the theme that is the primary (default) theme
    /// </summary>
    public static string DefaultThemeName => "default_tags_stars";

    /// <summary>
    ///     The filename of the primary (default) theme
    /// </summary>
    public static string DefaultThemeFileName => "Default.tagtheme";

    /// <summary>
    ///     The filename of the user's default theme
    /// </summary>
    public static string DefaultUserThemeFileName => "User.Default.tagtheme";

    /// <summary>
    ///     Determines if official DLC may be edited.
    /// </summary>
    public static bool AllowEditingOfOdlc => false;
}
