// Stand-in for Rocksmith2014.DLCProject: an arrangement of a project (an F# union; its cases
// are nested classes of this type).
namespace Rocksmith2014.DLCProject;

public abstract class Arrangement
{
    internal Arrangement()
    {
    }
}
