// Stand-in for Rocksmith2014.DLCProject: the AppId module (the app id a package is tied to).
using System.Globalization;
using Microsoft.FSharp.Core;

namespace Rocksmith2014.DLCProject;

public static class AppId
{
    /// <summary>The app id of the song "Cherub Rock", which every owner of the game has.</summary>
    public static Common.AppId CherubRock { get; } = Common.AppId.NewAppId(248750UL);

    /// <summary>Reads an app id written as a decimal number; None if the text is not one.</summary>
    public static FSharpOption<Common.AppId> ofString(string text) =>
        ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)
            ? FSharpOption<Common.AppId>.Some(Common.AppId.NewAppId(id))
            : null;
}
