// Stand-in for the Rocksmith2014.SNG library: the parts of an SNG (see SNG.cs for its plain form).
// Times are seconds. Members the program does not read are internal.
namespace Rocksmith2014.SNG;

public sealed class Phrase
{
    public int MaxDifficulty { get; internal set; }
    public string Name { get; internal set; } = "";
    public int IterationCount { get; internal set; }
    internal bool Disparity, Ignore, Solo;
}

public sealed class PhraseIteration
{
    public int PhraseId { get; internal set; }
    public float StartTime { get; internal set; }
    public float EndTime { get; internal set; }
}

public sealed class Level
{
    internal int Difficulty;
    internal Anchor[] Anchors = [];
    internal HandShape[] HandShapes = [];

    /// <summary>Single notes and chords in time order; a chord has a ChordId and its chord notes.</summary>
    public Note[] Notes { get; internal set; } = [];
}

public sealed class Note
{
    public float Time { get; internal set; }
    internal sbyte Str, Fret, SlideTo = -1, SlideUnpitchTo = -1, LeftHand = -1;
    internal float Sustain, MaxBend;
    internal uint Mask;
    internal byte Tap, Vibrato;
    internal BendValue[] BendValues = [];
    internal short ChordId = -1;
    internal Note[] ChordNotes = [];
}

/// <summary>A DNA marker: 0 none, 1 solo, 2 riff, 3 chords.</summary>
public sealed class DNA
{
    public float Time { get; internal set; }
    public int DnaId { get; internal set; }
}

public sealed class NoteCounts
{
    public int Easy { get; internal set; }
    public int Medium { get; internal set; }
    public int Hard { get; internal set; }
}

public sealed class MetaData
{
    public float SongLength { get; internal set; }
    public short[] Tuning { get; internal set; } = new short[6];
    internal float Offset, StartBeat;
    internal sbyte CapoFret;
    internal int MaxDifficulty;
}

public sealed class SymbolsTexture
{
    public string Font { get; internal set; } = "";
    internal int Width, Height;
}

internal sealed class SymbolDefinition
{
    internal string Symbol = "";
    /// <summary>Inner x min/max, y min/max, then outer x min/max, y min/max.</summary>
    internal float[] Rect = new float[8];
}

internal sealed class BendValue { internal float Time, Step; }
internal sealed class Anchor { internal float Time, Width; internal sbyte Fret; }
internal sealed class HandShape { internal short ChordId; internal float StartTime, EndTime; }
internal sealed class Beat { internal float Time; internal short Measure; }
internal sealed class Section { internal string Name = ""; internal int Number; internal float StartTime; }
internal sealed class Event { internal float Time; internal string Code = ""; }
internal sealed class ToneChange { internal float Time; internal int Id; internal string Name = ""; }
internal sealed class Vocal { internal float Time, Length; internal int Note; internal string Lyric = ""; }

internal sealed class Chord
{
    internal string Name = "", DisplayName = "";
    internal sbyte[] Frets = new sbyte[6], Fingers = new sbyte[6];
}
