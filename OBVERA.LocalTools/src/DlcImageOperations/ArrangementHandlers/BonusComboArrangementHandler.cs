/*
 * Matches names containing "combo2" and sets both BonusLead and BonusRhythm, so one bonus combo
 * counts as both bonus parts.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class BonusComboArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("combo2");

    public void SetFlags(ArrangementFlags flags)
    {
        flags.BonusLead = true;
        flags.BonusRhythm = true;
    }

}
