using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.UserInterface.ViewModels;

public partial class EditableArrangement : ObservableObject
{
    [ObservableProperty] private string arrangementName = string.Empty;
    [ObservableProperty] private string tuning = string.Empty;

    /// <summary>Comma-separated semitone offsets from E standard — one per string, first value applies to the low E (index 0).</summary>
    [ObservableProperty] private string tuningValues = string.Empty;

    /// <summary>Frequency of concert A in hertz.</summary>
    [ObservableProperty] private string tuningPitch = string.Empty;

    [ObservableProperty] private string toneBase = string.Empty;
    [ObservableProperty] private string tones = string.Empty;
    [ObservableProperty] private string scrollSpeed = string.Empty;
    [ObservableProperty] private string capoFret = string.Empty;

    /// <summary>songs.xml's persistentID for this arrangement, which the editor round-trips untouched (it isn't user input).</summary>
    public string PersistentId { get; set; } = string.Empty;

    /// <summary>The offsets the XML loaded with, so an unchanged box isn't reported as dirty.</summary>
    public short[] OriginalTuning { get; init; } = Array.Empty<short>();

    /// <summary>Concert A in hertz, the pitch an arrangement without one is tuned to.</summary>
    public const double DefaultBasePitch = 440;

    public double OriginalPitch { get; init; } = DefaultBasePitch;

    /// <summary>Reads the two fields back into songs.xml values; the dirty flag is how the caller skips the rewrite when nothing here changed.</summary>
    public (bool Dirty, short[] Tuning, double? Pitch, string? Error) ReadTuning()
    {
        // Split and parse per token, so a malformed entry reports itself rather than silently shifting its neighbours.
        var tokens = TuningValues.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        var offsets = new short[tokens.Length];
        for (var i = 0; i < tokens.Length; i++)
        {
            // Each parsed value is range-checked right after TryParse writes it into the array, so
            // the first bad token is the one named in the error.
            if (!short.TryParse(tokens[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out offsets[i]) || offsets[i] is < -24 or > 24)
                return (false, Array.Empty<short>(), null, $"{ArrangementName}: \"{tokens[i]}\" isn't a tuning offset between -24 and 24.");
        }

        // The count is checked after the per-token check, so a bad token is reported ahead of a
        // wrong count.
        if (offsets.Length != 6) return (false, Array.Empty<short>(), null, $"{ArrangementName}: enter 6 tuning values, one per string (got {offsets.Length}).");

        // This strips a leading "A" and any "Hz" so inputs like "A440", "440Hz" and "a 432 hz" all
        // parse as numbers.
        var pitchText = TuningPitch.Trim().TrimStart('A', 'a').Replace("Hz", "", StringComparison.OrdinalIgnoreCase).Trim();
        // The 100–1000 bound also keeps zero and negative values away from the Log2 below.
        if (!double.TryParse(pitchText, NumberStyles.Float, CultureInfo.InvariantCulture, out var pitch) || pitch is < 100 or > 1000)
            return (false, Array.Empty<short>(), null, $"{ArrangementName}: tuning pitch should be in Hz, e.g. 440 or 220.");

        // This compares the offsets exactly, including order and length, so an OriginalTuning that
        // was not six values always counts as changed.
        var tuningChanged = !offsets.AsSpan().SequenceEqual(OriginalTuning);
        // The half-hundredth tolerance matches the two decimals FormatPitch shows, so a value that
        // round-trips through the box is not seen as an edit.
        var pitchChanged = Math.Abs(pitch - OriginalPitch) > 0.005;

        // The pitch goes back as cents relative to concert A; 440 Hz is 0.
        double? pitchCents = pitchChanged ? Math.Round(1200 * Math.Log2(pitch / 440), 2) : null;
        // Offsets are always returned on success, but Pitch is null whenever the pitch is
        // unchanged. For example, 432 Hz gives about -31.77 cents.
        return (tuningChanged || pitchChanged, offsets, pitchCents, null);
    }

    internal static string FormatTuning(IEnumerable<short> values) => string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// This shows the bare number without the "A" prefix, so it reads back through ReadTuning
    /// unchanged.
    /// </summary>
    internal static string FormatPitch(double hz) => Math.Round(hz, 2).ToString("0.##", CultureInfo.InvariantCulture);
}
