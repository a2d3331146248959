namespace OBVERA.Core.Entities;

/// <summary>
/// One open string of an arrangement's tuning, as shown in the tuning column.
/// </summary>
public class TuningStringNote
{
    public string Note { get; set; } = string.Empty;
    /// <summary>Semitones from standard tuning for this string.</summary>
    public short Offset { get; set; }
    /// <summary>True when this string is tuned differently from most of the others.</summary>
    public bool Changed { get; set; }
}
