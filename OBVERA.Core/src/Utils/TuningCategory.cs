using OBVERA.Core.Entities;

namespace OBVERA.Core.Utils;

/// <summary>
/// Sorts tunings into families and names them. Offsets are semitones from standard tuning per
/// string, lowest string first; a bass uses only its first four.
/// </summary>
public static class TuningCategory
{
    private static readonly string[] NoteNames = ["C", "C#", "D", "Eb", "E", "F", "F#", "G", "Ab", "A", "Bb", "B"];

    /// <summary>
    /// Named open and alternate guitar tunings. The same shape moved up or down as a whole (Open
    /// E is Open D two semitones up) is the same family.
    /// </summary>
    private static readonly (string Name, short[] Offsets)[] AlternateTunings =
    [
        ("Open G", [-2, -2, 0, 0, 0, -2]),
        ("Open D", [-2, 0, 0, -1, -2, -2]),
        ("Open C", [-4, -2, -2, 0, 1, 0]),
        ("DADGAD", [-2, 0, 0, 0, -2, -2]),
    ];

    public static bool IsBass(Arrangement arrangement) =>
        arrangement.Type == Rocksmith2014.DLCProject.ArrangementName.Bass
        || arrangement.ArrangementName.Contains("bass", StringComparison.OrdinalIgnoreCase);

    /// <summary>Vocals and arrangements without offsets are Unknown.</summary>
    public static TuningFamily Classify(Arrangement arrangement) =>
        arrangement.IsVocals || arrangement.TuningOffsets is null
            ? TuningFamily.Unknown
            : Classify(arrangement.TuningOffsets, IsBass(arrangement));

    /// <summary>
    /// Standard: every string moved by the same amount. Drop: the lowest string two semitones
    /// below the others, which all agree. Alternate: a named open tuning shape (guitar only).
    /// Anything else is Custom; fewer than four strings is Unknown.
    /// </summary>
    public static TuningFamily Classify(short[] tuning, bool isBass)
    {
        short[] strings = Strings(tuning, isBass);
        if (strings.Length < 4)
            return TuningFamily.Unknown;
        if (strings.All(o => o == strings[0]))
            return TuningFamily.Standard;
        if (IsDrop(strings))
            return TuningFamily.Drop;
        if (!isBass && AlternateTunings.Any(t => SameShape(t.Offsets, strings)))
            return TuningFamily.Alternate;
        return TuningFamily.Custom;
    }

    /// <summary>
    /// True when an arrangement in <paramref name="offsets"/> plays with the strings tuned to
    /// <paramref name="from"/>: every string it uses matches. No offsets means it can't be told.
    /// </summary>
    public static bool CanPlayWithoutRetuning(IReadOnlyList<short> from, short[]? offsets, bool bass)
    {
        if (offsets is null)
            return false;
        short[] needed = Strings(offsets, bass);
        short[] tuned = Strings([.. from], bass);
        return needed.Length > 0 && needed.AsSpan().SequenceEqual(tuned);
    }

    /// <summary>The arrangement's tuning name, or empty for vocals and missing offsets.</summary>
    public static string ShortName(Arrangement arrangement) =>
        arrangement.IsVocals || arrangement.TuningOffsets is null
            ? string.Empty
            : ShortName(Strings(arrangement.TuningOffsets, IsBass(arrangement)));

    /// <summary>
    /// "E Standard", "Eb Standard", "Drop D", a named open tuning, or else the open-string notes
    /// low to high ("DADGBE"). Empty for fewer than four strings.
    /// </summary>
    public static string ShortName(short[] offsets)
    {
        if (offsets is null || offsets.Length < 4)
            return string.Empty;
        int[] open = OpenStrings(offsets.Length);
        if (open.Length == 0)
            return string.Empty;
        if (offsets.All(o => o == offsets[0]))
            return Note(open[0] + offsets[0]) + " Standard";
        if (IsDrop(offsets))
            return "Drop " + Note(open[0] + offsets[0]);
        foreach (var (name, shape) in AlternateTunings)
            if (shape.AsSpan().SequenceEqual(offsets))
                return name;
        return string.Concat(offsets.Select((o, i) => Note(open[i] + o)));
    }

    public static string FamilyDisplayName(TuningFamily family) => family switch
    {
        TuningFamily.Standard => "Standard",
        TuningFamily.Drop => "Drop",
        TuningFamily.Alternate => "Open / alternate",
        TuningFamily.Custom => "Custom",
        _ => "Unknown",
    };

    private static short[] Strings(short[] tuning, bool isBass) =>
        isBass ? tuning.Take(4).ToArray() : tuning;

    private static bool IsDrop(short[] strings) =>
        strings.Skip(1).All(o => o == strings[1]) && strings[0] == strings[1] - 2;

    private static bool SameShape(short[] shape, short[] strings) =>
        shape.Length == strings.Length
        && shape.Select((o, i) => strings[i] - o).Distinct().Count() == 1;

    /// <summary>Open-string pitch classes (C = 0) in standard tuning, lowest string first.</summary>
    private static int[] OpenStrings(int count) => count switch
    {
        4 => [4, 9, 2, 7],
        6 => [4, 9, 2, 7, 11, 4],
        7 => [11, 4, 9, 2, 7, 11, 4],
        _ => [],
    };

    private static string Note(int pitch) => NoteNames[(pitch % 12 + 12) % 12];
}
