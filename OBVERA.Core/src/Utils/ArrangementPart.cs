/*
 * Names the three arrangement parts: lead, rhythm and bass.
 */
namespace OBVERA.Core.Utils;

public enum ArrangementPart
{
    Lead,
    Rhythm,
    Bass
}
