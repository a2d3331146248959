/*
 * Matches any arrangement name containing "vocals", case-sensitively, and sets the Vocals flag;
 * there is no bonus variant.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class VocalsArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("vocals");

    public void SetFlags(ArrangementFlags flags) => flags.Vocals = true;
}
