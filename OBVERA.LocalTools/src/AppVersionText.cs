/*
 * Reads the version string once, from the informational version of the assembly holding Constants,
 * and falls back to Constants.CustomVersion() when that attribute is absent or blank.
 */
using System.Reflection;
using OBVERA.Core;

namespace OBVERA.LocalTools;

internal static class AppVersionText
{
    /// <summary>
    /// Prefer AssemblyInformationalVersion (without build metadata), then CustomVersion().
    /// </summary>
    private static string Read()
    {
        var fromAssembly = typeof(Constants)
            .Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0];

        return !string.IsNullOrWhiteSpace(fromAssembly) ? fromAssembly : Constants.CustomVersion();
    }

    public static string Display { get; } = Read();
}
