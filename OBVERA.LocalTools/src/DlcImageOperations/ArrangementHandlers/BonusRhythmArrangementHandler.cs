/*
 * Matches any arrangement name containing "rhythm2", case-sensitively, and sets BonusRhythm; the
 * plain rhythm handler rejects those names.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class BonusRhythmArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("rhythm2");

    public void SetFlags(ArrangementFlags flags) => flags.BonusRhythm = true;
}
