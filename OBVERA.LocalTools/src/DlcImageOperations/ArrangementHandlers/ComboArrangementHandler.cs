/*
 * Matches names containing "combo" but not "combo2" and sets both Lead and Rhythm, since a combo
 * arrangement counts as both parts.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class ComboArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("combo") && !arrangement.Contains("combo2");

    public void SetFlags(ArrangementFlags flags)
    {
        flags.Lead = true;
        flags.Rhythm = true;
    }
}
