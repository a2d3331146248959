namespace OBVERA.Core.SongTagging;

/// <summary>
/// Which arrangement kinds a package holds; each tagger arrangement handler sets its own flag.
/// </summary>
public class ArrangementFlags
{
    public bool Lead { get; set; }
    public bool Rhythm { get; set; }
    public bool Bass { get; set; }
    public bool Vocals { get; set; }
    public bool BonusLead { get; set; }
    public bool BonusRhythm { get; set; }
    public bool BonusBass { get; set; }
}
