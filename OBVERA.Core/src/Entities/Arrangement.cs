/*
 * Holds one arrangement's chart metadata and technique counts, and derives display values from
 * them: badge letter and title, bass picking style, tooltip text, per-string open notes and a
 * plain description of the tuning. Both tuning views start from TuningOffsets and pass through
 * StringOffsets, which drops vocals and trims bass to four strings; their results are cached on
 * first read. Properties marked JsonIgnore are left out when System.Text.Json serializes the
 * arrangement.
 */
namespace OBVERA.Core.Entities;

public class Arrangement
{
    public string PersistentId { get; set; } = string.Empty;
    public Rocksmith2014.DLCProject.ArrangementName Type { get; set; }
    public string ArrangementName { get; set; } = string.Empty;
    public string Tuning { get; set; } = string.Empty;
    public string ToneBase { get; set; } = string.Empty;
    public string Tones { get; set; } = string.Empty;
    public string ChordNamesCounts { get; set; } = string.Empty;
    public int? CapoFret { get; set; }
    public int? DdMax { get; set; }
    public float? ScrollSpeed { get; set; }
    public short[]? TuningOffsets { get; set; }
    public double? TuningPitch { get; set; }

    public int? TonesCount { get; set; }
    public int? SectionsCount { get; set; }
    public double? SongDifficulty { get; set; }
    public int? ChordCount { get; set; }
    public int? NoteCount { get; set; }
    public int? AccentCount { get; set; }
    public int? BendCount { get; set; }
    public int? FretHandMuteCount { get; set; }
    public int? HammerOnCount { get; set; }
    public int? HarmonicCount { get; set; }
    public int? HarmonicPinchCount { get; set; }
    public int? HighestFretUsed { get; set; }
    /// <summary>
    /// Missing hammer-on or pull-off counts are treated as zero, so this never returns null: 3
    /// hammer-ons and no pull-off count give 3.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int? HopoCount => HammerOnCount.GetValueOrDefault() + PullOffCount.GetValueOrDefault();
    public int? IgnoreCount { get; set; }
    public int? LinkNextCount { get; set; }
    public int? OctaveCount { get; set; }
    public int? PalmMuteCount { get; set; }
    public int? PluckCount { get; set; }
    public int? PullOffCount { get; set; }
    public int? SlapCount { get; set; }
    public int? SlideCount { get; set; }
    public int? SlideUnpitchToCount { get; set; }
    public int? SustainCount { get; set; }
    public int? TapCount { get; set; }
    public int? TremoloCount { get; set; }
    public int? VibratoCount { get; set; }
    public int? ThumbCount { get; set; }
    public int? PitchedChordSlideCount { get; set; }
    public int? TimeSignatureChangeCount { get; set; }
    public int? BpmChangeCount { get; set; }
    public float? MinBpm { get; set; }
    public float? MaxBpm { get; set; }
    public int? BassPick { get; set; }
    public int? BonusArr { get; set; }
    public int? Represent { get; set; }

    /// <summary>
    /// Null unless BassPick is set and the name contains "Bass"; then 0 reads as "Fingered" and any
    /// other value as "Picked". TooltipDetail shows this text.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? IsBassPick
    {
        get
        {
            if (BassPick is null)
                return null;
            if (!ArrangementName.Contains("Bass", StringComparison.OrdinalIgnoreCase))
                return null;
            return BassPick == 0 ? "Fingered" : "Picked";
        }
    }

    /// <summary>
    /// Gives "Bonus" or "Alternate" only when Represent is 0 and BonusArr is 1 or 0; any other
    /// combination, or a missing value, gives an empty string.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string IsDefaultBonusAlternate
    {
        get
        {
            if (Represent is null || BonusArr is null)
                return "";
            return Represent switch
            {
                0 => BonusArr == 1 ? "Bonus" : BonusArr == 0 ? "Alternate" : "",
                _ => ""
            };
        }
    }

    /// <summary>
    /// Mastery, PlayCount and LastPlayed are not written with the serialized arrangement.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double? Mastery { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public int PlayCount { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? LastPlayed { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsVocals => ArrangementName.Contains("vocal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first match wins in this order, so a name containing both "vocal" and "lead" gets "V"; a
    /// name matching none of the words gets "?".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string BadgeLetter =>
        IsVocals ? "V" :
        ArrangementName.Contains("lead", StringComparison.OrdinalIgnoreCase) ? "L" :
        ArrangementName.Contains("rhythm", StringComparison.OrdinalIgnoreCase) ||
        ArrangementName.Contains("combo", StringComparison.OrdinalIgnoreCase) ? "R" :
        ArrangementName.Contains("bass", StringComparison.OrdinalIgnoreCase) ? "B" : "?";

    /// <summary>
    /// A missing BonusArr counts as 0, so only an explicit 1 marks a bonus.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsBonus => BonusArr.GetValueOrDefault() == 1;

    /// <summary>A secondary note chart (Represent=0, BonusArr=0): same name, different notes.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsAlternate => Represent is 0 && BonusArr is 0 && !IsVocals;

    [System.Text.Json.Serialization.JsonIgnore]
    public string BadgeTitle => IsBonus ? $"Bonus {ArrangementName}" : IsAlternate ? $"Alternate {ArrangementName}" : ArrangementName;

    [System.Text.Json.Serialization.JsonIgnore]
    public string TuningDisplay => string.IsNullOrWhiteSpace(Tuning) ? "Unknown tuning" : Tuning;

    /// <summary>
    /// Cache for StringNotes, filled on first read and never cleared, so later changes to
    /// TuningOffsets, Tuning, Type or ArrangementName are not reflected; _tuningRelation follows
    /// the same rule.
    /// </summary>
    private List<TuningStringNote>? _stringNotes;

    /// <summary>
    /// Per-string open notes derived from TuningOffsets; strings whose offset differs
    /// from the arrangement's most common offset are marked as changed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<TuningStringNote> StringNotes => _stringNotes ??= BuildStringNotes();

    /// <summary>True when string notes are available to show in the tuning columns.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasStringNotes => StringNotes.Count > 0;

    private string? _tuningRelation;

    /// <summary>
    /// Returns null for vocals or missing offsets. For bass, detected by Type or by name, it keeps
    /// only the first four offsets, so a six-entry bass array yields four strings.
    /// </summary>
    private short[]? StringOffsets()
    {
        if (IsVocals || TuningOffsets == null) return null;
        return Type == Rocksmith2014.DLCProject.ArrangementName.Bass ||
               ArrangementName.Contains("bass", StringComparison.OrdinalIgnoreCase)
            ? TuningOffsets.Take(Math.Min(TuningOffsets.Length, 4)).ToArray()
            : TuningOffsets;
    }

    private List<TuningStringNote> BuildStringNotes()
    {
        var offsets = StringOffsets();
        if (offsets == null)
            return new List<TuningStringNote>();

        // These are standard-tuning open-string pitch classes, low string first, with C as 0: E A
        // D G B E for six strings, a low B added for seven, and E A D G for bass. Any other string
        // count gives no notes.
        var semis = offsets.Length switch
        {
            7 => new[] { 11, 4, 9, 2, 7, 11, 4 },
            6 => new[] { 4, 9, 2, 7, 11, 4 },
            4 => new[] { 4, 9, 2, 7 },
            _ => Array.Empty<int>()
        };

        if (semis.Length == 0)
            return new List<TuningStringNote>();

        // A '#' anywhere in Tuning selects sharp spellings; otherwise flats are used.
        string[] names = Tuning.Contains('#')
            ? new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" }
            : new[] { "C", "Db", "D", "Eb", "E", "F", "Gb", "G", "Ab", "A", "Bb", "B" };

        int common = CommonOffset(offsets);

        var notes = new List<TuningStringNote>(offsets.Length);
        for (int i = 0; i < offsets.Length; i++)
        {
            // Adding 12 before the second modulo keeps negative sums in range: low E (4) tuned
            // down 5 gives -1, then 11, which names B.
            int pitch = ((semis[i] + offsets[i]) % 12 + 12) % 12;
            notes.Add(new TuningStringNote
            {
                Note = names[pitch],
                Offset = offsets[i],
                Changed = offsets[i] != common
            });
        }
        return notes;
    }

    /// <summary>
    /// Plain-language description of this arrangement's tuning, e.g. "Half step down",
    /// "1.5 steps down", or "dropped low string (2 semitones)" when only string 0 differs.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string TuningRelation => _tuningRelation ??= BuildTuningRelation();

    /// <summary>
    /// Tooltip text covering capo, non-standard A4 tuning pitch, and pick direction.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string TooltipDetail
    {
        get
        {
            var parts = new System.Collections.Generic.List<string>();
            // The pattern also rules out null, so both a missing capo and fret 0 add nothing.
            if (CapoFret is > 0)
                parts.Add($"Capo fret {CapoFret}");
            // Pitches within 0.01 Hz of 440 count as standard; 432 shows as "A432 Hz".
            if (TuningPitch is { } p && Math.Abs(p - 440.0) > 0.01)
                parts.Add($"A{p:0.##} Hz");
            if (IsBassPick != null)
                parts.Add(IsBassPick);
            // The result is empty when no part applies, which is what HasTooltipDetail checks. The
            // string is rebuilt on every read.
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>True when the arrangement has non-standard tuning metadata to show.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasTooltipDetail => TooltipDetail.Length > 0;

    private string BuildTuningRelation()
    {
        // Vocals, missing offsets or fewer than four strings give an empty string.
        var offsets = StringOffsets();
        if (offsets == null || offsets.Length < 4)
            return string.Empty;

        // uniform shift across every string -> standard tuning moved up/down
        if (offsets.All(o => o == offsets[0]))
        {
            if (offsets[0] == 0)
                return "Standard tuning";

            // The sign is dropped here and restored as "down" or "up" below: all -1 gives "Half
            // step down", and all +7 gives "7 semitones up".
            int steps = Math.Abs(offsets[0]);
            string amount = steps switch
            {
                1 => "Half step",
                2 => "Whole step",
                3 => "1.5 steps",
                4 => "2 steps",
                5 => "2.5 steps",
                _ => $"{steps} semitones"
            };
            return (amount + (offsets[0] < 0 ? " down" : " up"));
        }

        // all strings except 0 identical -> only the low string moved
        var rest = offsets.Skip(1).ToArray();
        if (rest.All(o => o == rest[0]))
        {
            // This is the other strings minus the low string, so a lower low string gives a
            // positive number. For {-2,0,0,0,0,0} it gives "dropped low string (2 semitones)", and
            // {-3,-1,-1,-1,-1,-1} gives "1 semitone down, dropped low string (2 semitones)".
            int low = rest[0] - offsets[0];
            string otherAmount = rest[0] == 0
                ? ""
                : $"{Math.Abs(rest[0])} semitone{(Math.Abs(rest[0]) > 1 ? "s" : "")} {(rest[0] < 0 ? "down" : "up")}, ";
            return $"{otherAmount}dropped low string ({low} semitones)";
        }

        // Reached when two of the strings above the lowest differ from each other.
        return "Custom tuning";
    }

    /// <summary>
    /// Most common tuning offset, so the majority of strings anchor the diff highlight.
    /// </summary>
    private static int CommonOffset(short[] offsets)
    {
        // OrderByDescending is stable, so ties keep the value that appears first: {-1,-1,-1,0,0,0}
        // anchors on -1 and flags the three 0 strings.
        var grouped = offsets.GroupBy(o => o).OrderByDescending(g => g.Count()).First();
        // When every offset is distinct, the top group has one member and 0 is used as the anchor
        // instead.
        return grouped.Count() <= 1 ? 0 : grouped.Key;
    }

    public override string ToString()
    {
        return $"{ArrangementName} [{Tuning}]";
    }
}
