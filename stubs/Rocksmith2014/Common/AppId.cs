// Stand-in for Rocksmith2014.Common: the Steam app id a package is tied to.
namespace Rocksmith2014.Common;

/// <summary>A Steam app id.</summary>
public sealed class AppId
{
    private AppId(ulong item) => Item = item;

    public ulong Item { get; }

    public static AppId NewAppId(ulong item) => new(item);
}
