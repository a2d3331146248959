/*
 * Names a six-string tuning through DLCProject's getTuningName, converts between cents relative to
 * 440 Hz and frequency, and shifts a tuning down by 12 when the reference pitch is 220 Hz.
 */
using System;
using System.Linq;
using static Rocksmith2014.DLCProject.Utils;

namespace Rocksmith2014.Essentials;

public static class TuningHelper
{
    /// <summary>
    /// Converts an actual guitar tuning into a string
    /// </summary>
    /// <param name="actualTuning">Actual tuning from HSAN List, 6 values</param>
    public static string TuningToName(short[] actualTuning)
    {
        // A custom tuning returns its name as is; a translatable one gives its first element
        // trimmed, then Item1, then the second element if present.
        return getTuningName(actualTuning) switch
        {
            TuningName.CustomTuning c => c.Item,
            TuningName.TranslatableTuning t when t.Item2.Length <= 1 => $"{t.Item2.First()}".Trim() + $" {t.Item1}",
            TuningName.TranslatableTuning t => $"{t.Item2.First()}".Trim() + $" {t.Item1} {t.Item2[1]}",
            _ => throw new InvalidOperationException($"Unexpected tuning type: {getTuningName(actualTuning).GetType()}")
        };
    }

    public static double CentsToFrequency(double cents)
    {
        // Each cent multiplies by 2^(1/1200), so 1200 cents gives 880 Hz.
        return Math.Round(440 * Math.Pow(Math.Pow(2, 0.0008333333333333334), cents), 2);
    }

    public static double FrequencyToCents(double hz)
    {
        // This is the inverse of CentsToFrequency: 220 Hz gives -1200 cents.
        return Math.Round(1200 * Math.Log2(hz / 440), 2);
    }

    public static short[] ApplyBassOctaveFix(short[] tuning, double tuningPitch)
    {
        // A 0.01 Hz tolerance absorbs rounding; every offset drops by 12, so 0 becomes -12.
        if (Math.Abs(tuningPitch - 220) < 0.01)
        {
            return tuning.Select(x => (short)(x - 12)).ToArray();
        }

        return tuning;
    }
}
