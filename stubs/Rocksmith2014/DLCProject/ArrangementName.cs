// Stand-in for Rocksmith2014.DLCProject: the name of an instrumental arrangement.
namespace Rocksmith2014.DLCProject;

public enum ArrangementName
{
    Lead = 0,
    Combo = 1,
    Rhythm = 2,
    Bass = 3
}
