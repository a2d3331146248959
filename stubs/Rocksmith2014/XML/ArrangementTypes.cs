// Stand-in for the Rocksmith2014.XML library: the parts of an instrumental arrangement.
// Times are milliseconds. Members the program does not read are internal.
namespace Rocksmith2014.XML;

public sealed class MetaData
{
    internal string Title = "", Arrangement = "", ArtistName = "", ArtistNameSort = "", AlbumName = "";
    internal int Offset, SongLength, StartBeat, AlbumYear;
    internal double CentOffset;
    internal float AverageTempo;
    internal short[] Tuning = new short[6];
    internal sbyte Capo;

    public ArrangementProperties ArrangementProperties { get; internal set; } = new();
}

/// <summary>The arrangement's technique and path flags, one 0/1 attribute each.</summary>
public sealed class ArrangementProperties
{
    internal static readonly string[] Names =
    [
        "represent", "bonusArr", "standardTuning", "nonStandardChords", "barreChords", "powerChords",
        "dropDPower", "openChords", "fingerPicking", "pickDirection", "doubleStops", "palmMutes",
        "harmonics", "pinchHarmonics", "hopo", "tremolo", "slides", "unpitchedSlides", "bends", "tapping",
        "vibrato", "fretHandMutes", "slapPop", "twoFingerPicking", "fifthsAndOctaves", "syncopation",
        "bassPick", "sustain", "pathLead", "pathRhythm", "pathBass", "routeMask"
    ];

    internal readonly byte[] Values = new byte[Names.Length];

    private bool Flag(string name) => Values[System.Array.IndexOf(Names, name)] != 0;

    public bool NonStandardChords => Flag("nonStandardChords");
    public bool BarreChords => Flag("barreChords");
    public bool PowerChords => Flag("powerChords");
    public bool DropDPower => Flag("dropDPower");
    public bool OpenChords => Flag("openChords");
    public bool FingerPicking => Flag("fingerPicking");
    public bool DoubleStops => Flag("doubleStops");
    public bool PalmMutes => Flag("palmMutes");
    public bool Harmonics => Flag("harmonics");
    public bool PinchHarmonics => Flag("pinchHarmonics");
    public bool Hopo => Flag("hopo");
    public bool Tremolo => Flag("tremolo");
    public bool Slides => Flag("slides");
    public bool UnpitchedSlides => Flag("unpitchedSlides");
    public bool Bends => Flag("bends");
    public bool Tapping => Flag("tapping");
    public bool Vibrato => Flag("vibrato");
    public bool FretHandMutes => Flag("fretHandMutes");
    public bool SlapPop => Flag("slapPop");
    public bool TwoFingerPicking => Flag("twoFingerPicking");
    public bool FifthsAndOctaves => Flag("fifthsAndOctaves");
    public bool Syncopation => Flag("syncopation");
    public bool Sustain => Flag("sustain");
    public bool PathBass => Flag("pathBass");

    /// <summary>Copies the same-named fields of a manifest's arrangement properties record.</summary>
    internal void CopyFrom(object manifestProperties)
    {
        for (int i = 0; i < Names.Length; i++)
        {
            var type = manifestProperties.GetType();
            var value = type.GetProperty(Names[i])?.GetValue(manifestProperties)
                        ?? type.GetField(Names[i])?.GetValue(manifestProperties);
            if (value != null) Values[i] = Convert.ToByte(value);
        }
    }
}

public sealed class Phrase
{
    public string Name { get; internal set; } = "";
    public byte MaxDifficulty { get; internal set; }
    internal bool Disparity, Ignore, Solo;

    internal Phrase CopyEmpty() => new() { Name = Name, Disparity = Disparity, Ignore = Ignore, Solo = Solo };
}

public sealed class PhraseIteration
{
    public int PhraseId { get; internal set; }
    internal int Time;
}

public sealed class Ebeat
{
    /// <summary>The measure number on the first beat of a measure, -1 on the others.</summary>
    public short Measure { get; internal set; } = -1;
    internal int Time;
}

/// <summary>The notes, chords, anchors and hand shapes of one difficulty level.</summary>
public sealed class Level
{
    internal sbyte Difficulty;
    internal List<Note> Notes = [];
    internal List<Chord> Chords = [];
    internal List<Anchor> Anchors = [];
    internal List<HandShape> HandShapes = [];

    internal void Sort()
    {
        Notes.Sort((a, b) => a.Time.CompareTo(b.Time));
        Chords.Sort((a, b) => a.Time.CompareTo(b.Time));
        Anchors.Sort((a, b) => a.Time.CompareTo(b.Time));
        HandShapes.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
    }
}

[Flags]
internal enum NoteMask
{
    None = 0, LinkNext = 1, Accent = 2, HammerOn = 4, Harmonic = 8, Hopo = 16, Ignore = 32, Mute = 64,
    PalmMute = 128, PullOff = 256, HarmonicPinch = 512, Tremolo = 1024, PickDirection = 2048,
    Slap = 4096, Pluck = 8192, HighDensity = 16384
}

internal sealed class Note
{
    internal int Time, Sustain;
    internal sbyte Str, Fret, SlideTo = -1, SlideUnpitchTo = -1, LeftHand = -1;
    internal byte Tap, Vibrato;
    internal float MaxBend;
    internal NoteMask Mask;
    internal List<BendValue> BendValues = [];

    internal Note Copy()
    {
        var n = (Note)MemberwiseClone();
        n.BendValues = [.. BendValues];
        return n;
    }
}

internal sealed class Chord
{
    internal int Time;
    internal short ChordId;
    internal NoteMask Mask;
    internal List<Note> ChordNotes = [];

    internal Chord Copy()
    {
        var c = (Chord)MemberwiseClone();
        c.ChordNotes = ChordNotes.Select(n => n.Copy()).ToList();
        return c;
    }
}

internal sealed class BendValue
{
    internal int Time;
    internal float Step;
}

internal sealed class Anchor
{
    internal int Time;
    internal sbyte Fret;
    internal float Width = 4;
}

internal sealed class HandShape
{
    internal short ChordId;
    internal int StartTime, EndTime;
}

internal sealed class ChordTemplate
{
    internal string Name = "", DisplayName = "";
    internal sbyte[] Frets = [-1, -1, -1, -1, -1, -1];
    internal sbyte[] Fingers = [-1, -1, -1, -1, -1, -1];
}

internal sealed class Section
{
    internal string Name = "";
    internal int Number, StartTime;
}

internal sealed class Event
{
    internal int Time;
    internal string Code = "";
}

internal sealed class ToneChange
{
    internal int Time, Id;
    internal string Name = "";
}
