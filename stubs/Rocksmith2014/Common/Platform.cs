// Stand-in for Rocksmith2014.Common: the package platform and how a package file name tells it.
namespace Rocksmith2014.Common;

/// <summary>The platform a package is built for.</summary>
public sealed class Platform
{
    private Platform(int tag) => Tag = tag;

    public int Tag { get; }

    public static Platform PC { get; } = new(0);

    public static Platform Mac { get; } = new(1);

    public bool IsPC => Tag == 0;

    public bool IsMac => Tag == 1;
}

public static class PlatformModule
{
    /// <summary>
    /// Reads the platform from the "_p" (PC) or "_m" (Mac) suffix of the package name, e.g.
    /// "song_m.psarc" or "song_p.disabled.psarc". A name with neither suffix counts as PC.
    /// </summary>
    public static Platform fromPackageFileName(string fileName)
    {
        var parts = Path.GetFileName(fileName).Split('.');
        for (int i = parts.Length - 1; i >= 0; i--)
        {
            if (parts[i].EndsWith("_m", StringComparison.OrdinalIgnoreCase))
                return Platform.Mac;
            if (parts[i].EndsWith("_p", StringComparison.OrdinalIgnoreCase))
                return Platform.PC;
        }

        return Platform.PC;
    }
}
