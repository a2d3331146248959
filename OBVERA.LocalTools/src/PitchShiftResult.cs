using OBVERA.Core.Entities;

namespace OBVERA.LocalTools;

/// <summary>The pitch a <see cref="PitchShiftService"/> run moves songs to.</summary>
public enum PitchShiftMode
{
    /// <summary>Drop tunings to Drop D, everything else to E standard.</summary>
    Auto,
    ForceEStandard,
    ForceDropD
}

/// <summary>Result of pitch shifting one song.</summary>
public class PitchShiftResult
{
    public Song Song { get; set; } = null!;
    public bool Success { get; set; }
    public bool Skipped { get; set; }
    public bool Failed { get; set; }
    public string Message { get; set; } = string.Empty;
}
