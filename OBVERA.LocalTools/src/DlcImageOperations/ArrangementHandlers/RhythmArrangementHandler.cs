/*
 * Matches arrangement names containing "rhythm" but not "rhythm2", case-sensitively, and marks the
 * Rhythm flag.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class RhythmArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("rhythm") && !arrangement.Contains("rhythm2");

    public void SetFlags(ArrangementFlags flags) => flags.Rhythm = true;
}
