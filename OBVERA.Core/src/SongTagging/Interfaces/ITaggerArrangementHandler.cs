/*
 * Contract pairing an arrangement-name check with a method taking ArrangementFlags.
 */
using Rocksmith2014.DLCProject;

namespace OBVERA.Core.SongTagging.Interfaces;

public interface ITaggerArrangementHandler
{
    bool CanHandle(string arrangement);
    void SetFlags(ArrangementFlags flags);
}
