namespace OBVERA.Core.Plugins;

/// <summary>
/// The supported plugin API version. A module declares the version
/// it targets in ObveraPluginApiAttribute.
/// </summary>
public static class PluginApi
{
    /// <summary>The current plugin API version.</summary>
    public const int Current = 7;

    /// <summary>Oldest plugin API version still supported.</summary>
    public const int MinSupported = 1;

    /// <summary>
    /// A null version, as when no attribute was found, is never supported; both bounds are
    /// inclusive, so 1 through 7 pass.
    /// </summary>
    public static bool IsSupported(int? apiVersion) =>
        apiVersion is >= MinSupported and <= Current;
}
