/*
 * Matches any arrangement name containing "bass2", case-sensitively, and sets BonusBass; the plain
 * bass handler rejects those names.
 */
using OBVERA.Core.SongTagging;
using OBVERA.Core.SongTagging.Interfaces;

namespace OBVERA.LocalTools.DlcImageOperations.ArrangementHandlers;

public class BonusBassArrangementHandler : ITaggerArrangementHandler
{
    public bool CanHandle(string arrangement) => arrangement.Contains("bass2");

    public void SetFlags(ArrangementFlags flags) => flags.BonusBass = true;
}
