/*
 * Matches arrangement names containing "bass" but not "bass2", case-sensitively, and marks the
 * Bass flag.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class BassArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("bass") && !arrangement.Contains("bass2");

    public void SetFlags(ArrangementFlags flags) => flags.Bass = true;
}
