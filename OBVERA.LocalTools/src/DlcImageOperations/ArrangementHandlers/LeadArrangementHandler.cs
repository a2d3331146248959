/*
 * Matches arrangement names containing "lead" but not "lead2", case-sensitively, and marks the
 * Lead flag.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class LeadArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("lead") && !arrangement.Contains("lead2");

    public void SetFlags(ArrangementFlags flags) => flags.Lead = true;
}
