/*
 * Holds the outcome of showlight generation for one song: separate success, failure and skip
 * flags, plus a message.
 */
using Rocksmith2014.DLCProject;
using Rocksmith2014.XML;
using Rocksmith2014.XML.Processing;
namespace OBVERA.LocalTools;

public class ShowlightGeneratorResult
{
    public Core.Entities.Song? Song { get; set; }
    public bool Success { get; set; }
    public bool Failed { get; set; }
    public bool Skipped { get; set; }
    public string Message { get; set; } = string.Empty;
}
