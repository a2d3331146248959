using OBVERA.Core.Entities;
using OBVERA.LocalTools.Ignition;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// Which version number represents this copy for the update check.
/// </summary>
internal static class SongUpdateCheck
{
    /// <summary>The version an update check compares for this copy, or null when it has none.</summary>
    /// <param name="song">The copy being checked.</param>
    /// <returns>This copy's best-known local version.</returns>
    public static string? LocalVersion(Song song) =>
        IgnitionCollectionComparer.BestLocalVersion(song);

    /// <summary>
    /// Compares this copy's version to Ignition's latest version number.
    /// </summary>
    /// <param name="localVersion">This copy's version, or null when it has none.</param>
    /// <param name="ignitionVersion">Ignition's latest version, or null when unknown.</param>
    /// <returns>The verdict for the Status chip and the Latest version column.</returns>
    public static UpdateVerdict Compare(string? localVersion, string? ignitionVersion)
    {
        // Without both versions nothing can be compared, so the verdict is Unknown and never a
        // claimed update.
        if (string.IsNullOrWhiteSpace(localVersion) || string.IsNullOrWhiteSpace(ignitionVersion))
        {
            return UpdateVerdict.Unknown;
        }

        // A local copy equal to or ahead of Ignition counts as up to date; only a strictly lower
        // local version is NewerOnIgnition.
        return IgnitionCollectionComparer.CompareVersions(localVersion, ignitionVersion!) >= 0
            ? UpdateVerdict.UpToDate
            : UpdateVerdict.NewerOnIgnition;
    }
}

/// <summary>The outcome of comparing a copy's version with Ignition's.</summary>
internal enum UpdateVerdict { Unknown, UpToDate, NewerOnIgnition }
