/*
 * Matches any arrangement name containing "lead2", case-sensitively, and sets BonusLead; the plain
 * lead handler rejects those names.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class BonusLeadArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("lead2");

    public void SetFlags(ArrangementFlags flags) => flags.BonusLead = true;
}
