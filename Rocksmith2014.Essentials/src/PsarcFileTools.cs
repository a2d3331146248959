using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rocksmith2014.PSARC;

namespace Rocksmith2014.Essentials;

/// <summary>
/// Reads PSARC entries as text.
/// </summary>
public static class PsarcFileTools
{
    /// <summary>
    /// Tries to get the contents of the file in a PSARC as a string.
    /// </summary>
    /// <param name="pathInPsarc">The path of the file in the PSARC, e.g. "gfxassets/album_art/album_[user].dds"</param>
    /// <param name="psarc">The opened PSARC to read from.</param>
    /// <returns>The contents of the file, or <see langword="null"/> if the file was not found in the PSARC.</returns>
    public static async Task<string?> TryGetFileContentsAsync(string pathInPsarc, PSARC.PSARC psarc)
    {
        // Checking the manifest first turns a missing entry into null instead of an exception from
        // GetEntryStream.
        if (!psarc.Manifest.Contains(pathInPsarc))
            return null;

        return await GetFileContentsAsync(psarc, pathInPsarc);
    }

    /// <summary>
    /// Gets the contents of a file in a PSARC as a string.
    /// </summary>
    /// <param name="psarc">The opened PSARC to read from.</param>
    /// <param name="pathInPsarc">The path of the file in the PSARC, e.g. "gfxassets/album_art/album_[user].dds"</param>
    /// <returns>The contents of the file.</returns>
    private static async Task<string> GetFileContentsAsync(PSARC.PSARC psarc, string pathInPsarc)
    {
        // ConfigureAwait(false) avoids resuming on the caller's context, which lowers the risk of
        // deadlock for callers that block.
        await using var stream = await psarc.GetEntryStream(pathInPsarc).ConfigureAwait(false);
        // StreamReader defaults to UTF-8 and detects a BOM.
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }
}
