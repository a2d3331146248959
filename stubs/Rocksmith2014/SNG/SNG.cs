// Stand-in for the Rocksmith2014.SNG library. The game's SNG is an encrypted binary layout that this
// stand-in does not reproduce; it uses a plain form of its own design instead:
//   "SNGP" (4 ASCII bytes), a format byte (1), then a zlib stream holding the fields of SNG in the
//   order below, written with BinaryWriter (little-endian numbers, length-prefixed UTF-8 strings,
//   arrays as an int count followed by the items).
// The platform argument does not change this form. Times are seconds.
using System.IO.Compression;
using System.Text;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Rocksmith2014.Common;

namespace Rocksmith2014.SNG;

public sealed class SNG
{
    internal Beat[] Beats { get; init; } = [];
    public Phrase[] Phrases { get; internal init; } = [];
    internal Chord[] Chords { get; init; } = [];
    public PhraseIteration[] PhraseIterations { get; internal init; } = [];
    internal Section[] Sections { get; init; } = [];
    internal Event[] Events { get; init; } = [];
    internal string[] ToneNames { get; init; } = ["", "", "", "", ""];
    internal ToneChange[] Tones { get; init; } = [];
    public DNA[] DNAs { get; internal init; } = [];
    public Level[] Levels { get; internal init; } = [];
    internal Vocal[] Vocals { get; init; } = [];
    public SymbolsTexture[] SymbolsTextures { get; internal init; } = [];
    internal SymbolDefinition[] SymbolDefinitions { get; init; } = [];
    public NoteCounts NoteCounts { get; internal init; } = new();
    public MetaData MetaData { get; internal init; } = new();

    internal void Write(BinaryWriter w)
    {
        w.Arr(Beats, (w, b) => { w.Write(b.Time); w.Write(b.Measure); });
        w.Arr(Phrases, (w, p) =>
        {
            w.Write(p.Name); w.Write(p.MaxDifficulty); w.Write(p.IterationCount);
            w.Write(p.Disparity); w.Write(p.Ignore); w.Write(p.Solo);
        });
        w.Arr(Chords, (w, c) =>
        {
            w.Write(c.Name); w.Write(c.DisplayName);
            for (int s = 0; s < 6; s++) w.Write(c.Frets.ElementAtOrDefault(s));
            for (int s = 0; s < 6; s++) w.Write(c.Fingers.ElementAtOrDefault(s));
        });
        w.Arr(PhraseIterations, (w, pi) => { w.Write(pi.PhraseId); w.Write(pi.StartTime); w.Write(pi.EndTime); });
        w.Arr(Sections, (w, s) => { w.Write(s.Name); w.Write(s.Number); w.Write(s.StartTime); });
        w.Arr(Events, (w, e) => { w.Write(e.Time); w.Write(e.Code); });
        w.Arr(ToneNames, (w, n) => w.Write(n));
        w.Arr(Tones, (w, t) => { w.Write(t.Time); w.Write(t.Id); w.Write(t.Name); });
        w.Arr(DNAs, (w, d) => { w.Write(d.Time); w.Write(d.DnaId); });
        w.Arr(Levels, (w, l) =>
        {
            w.Write(l.Difficulty);
            w.Arr(l.Anchors, (w, a) => { w.Write(a.Time); w.Write(a.Fret); w.Write(a.Width); });
            w.Arr(l.HandShapes, (w, h) => { w.Write(h.ChordId); w.Write(h.StartTime); w.Write(h.EndTime); });
            w.Arr(l.Notes, WriteNote);
        });
        w.Arr(Vocals, (w, v) => { w.Write(v.Time); w.Write(v.Note); w.Write(v.Length); w.Write(v.Lyric); });
        w.Arr(SymbolsTextures, (w, t) => { w.Write(t.Font); w.Write(t.Width); w.Write(t.Height); });
        w.Arr(SymbolDefinitions, (w, s) => { w.Write(s.Symbol); w.Arr(s.Rect, (w, f) => w.Write(f)); });
        w.Write(NoteCounts.Easy); w.Write(NoteCounts.Medium); w.Write(NoteCounts.Hard);
        w.Write(MetaData.Offset); w.Write(MetaData.StartBeat); w.Write(MetaData.SongLength);
        w.Arr(MetaData.Tuning, (w, t) => w.Write(t));
        w.Write(MetaData.CapoFret); w.Write(MetaData.MaxDifficulty);
    }

    private static void WriteNote(BinaryWriter w, Note n)
    {
        w.Write(n.Time); w.Write(n.Str); w.Write(n.Fret); w.Write(n.Sustain); w.Write(n.Mask);
        w.Write(n.SlideTo); w.Write(n.SlideUnpitchTo); w.Write(n.LeftHand); w.Write(n.Tap); w.Write(n.Vibrato);
        w.Write(n.MaxBend);
        w.Arr(n.BendValues, (w, b) => { w.Write(b.Time); w.Write(b.Step); });
        w.Write(n.ChordId);
        w.Arr(n.ChordNotes, WriteNote);
    }

    internal static SNG Read(BinaryReader r) => new()
    {
        Beats = r.Arr(r => new Beat { Time = r.ReadSingle(), Measure = r.ReadInt16() }),
        Phrases = r.Arr(r => new Phrase
        {
            Name = r.ReadString(), MaxDifficulty = r.ReadInt32(), IterationCount = r.ReadInt32(),
            Disparity = r.ReadBoolean(), Ignore = r.ReadBoolean(), Solo = r.ReadBoolean()
        }),
        Chords = r.Arr(r => new Chord
        {
            Name = r.ReadString(), DisplayName = r.ReadString(),
            Frets = [.. Enumerable.Range(0, 6).Select(_ => r.ReadSByte())],
            Fingers = [.. Enumerable.Range(0, 6).Select(_ => r.ReadSByte())]
        }),
        PhraseIterations = r.Arr(r => new PhraseIteration
        {
            PhraseId = r.ReadInt32(), StartTime = r.ReadSingle(), EndTime = r.ReadSingle()
        }),
        Sections = r.Arr(r => new Section { Name = r.ReadString(), Number = r.ReadInt32(), StartTime = r.ReadSingle() }),
        Events = r.Arr(r => new Event { Time = r.ReadSingle(), Code = r.ReadString() }),
        ToneNames = r.Arr(r => r.ReadString()),
        Tones = r.Arr(r => new ToneChange { Time = r.ReadSingle(), Id = r.ReadInt32(), Name = r.ReadString() }),
        DNAs = r.Arr(r => new DNA { Time = r.ReadSingle(), DnaId = r.ReadInt32() }),
        Levels = r.Arr(r => new Level
        {
            Difficulty = r.ReadInt32(),
            Anchors = r.Arr(r => new Anchor { Time = r.ReadSingle(), Fret = r.ReadSByte(), Width = r.ReadSingle() }),
            HandShapes = r.Arr(r => new HandShape { ChordId = r.ReadInt16(), StartTime = r.ReadSingle(), EndTime = r.ReadSingle() }),
            Notes = r.Arr(ReadNote)
        }),
        Vocals = r.Arr(r => new Vocal { Time = r.ReadSingle(), Note = r.ReadInt32(), Length = r.ReadSingle(), Lyric = r.ReadString() }),
        SymbolsTextures = r.Arr(r => new SymbolsTexture { Font = r.ReadString(), Width = r.ReadInt32(), Height = r.ReadInt32() }),
        SymbolDefinitions = r.Arr(r => new SymbolDefinition { Symbol = r.ReadString(), Rect = r.Arr(r => r.ReadSingle()) }),
        NoteCounts = new NoteCounts { Easy = r.ReadInt32(), Medium = r.ReadInt32(), Hard = r.ReadInt32() },
        MetaData = new MetaData
        {
            Offset = r.ReadSingle(), StartBeat = r.ReadSingle(), SongLength = r.ReadSingle(),
            Tuning = r.Arr(r => r.ReadInt16()), CapoFret = r.ReadSByte(), MaxDifficulty = r.ReadInt32()
        }
    };

    private static Note ReadNote(BinaryReader r) => new()
    {
        Time = r.ReadSingle(), Str = r.ReadSByte(), Fret = r.ReadSByte(), Sustain = r.ReadSingle(), Mask = r.ReadUInt32(),
        SlideTo = r.ReadSByte(), SlideUnpitchTo = r.ReadSByte(), LeftHand = r.ReadSByte(), Tap = r.ReadByte(),
        Vibrato = r.ReadByte(), MaxBend = r.ReadSingle(),
        BendValues = r.Arr(r => new BendValue { Time = r.ReadSingle(), Step = r.ReadSingle() }),
        ChordId = r.ReadInt16(),
        ChordNotes = r.Arr(ReadNote)
    };
}

public static class SNGModule
{
    private static readonly byte[] Magic = "SNGP"u8.ToArray();
    private const byte Format = 1;

    /// <summary>Reads the plain stand-in form from the stream's current position.</summary>
    public static FSharpAsync<SNG> fromStream(Stream input, Platform platform) => Later(() =>
    {
        var head = new byte[Magic.Length + 1];
        input.ReadExactly(head);
        if (!head.AsSpan(0, Magic.Length).SequenceEqual(Magic) || head[^1] != Format)
            throw new InvalidDataException("The data is not an SNG in this program's plain form.");
        using var zlib = new ZLibStream(input, CompressionMode.Decompress, leaveOpen: true);
        using var reader = new BinaryReader(zlib, Encoding.UTF8, leaveOpen: true);
        return SNG.Read(reader);
    });

    /// <summary>Writes the plain stand-in form at the stream's current position.</summary>
    public static FSharpAsync<Unit> savePacked(Stream output, Platform platform, SNG sng) => Later<Unit>(() =>
    {
        output.Write(Magic);
        output.WriteByte(Format);
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
        using (var writer = new BinaryWriter(zlib, Encoding.UTF8, leaveOpen: true))
            sng.Write(writer);
        output.Flush();
        return null!;
    });

    /// <summary>An F# async that does the work when it is started, not when it is made.</summary>
    private static FSharpAsync<T> Later<T>(Func<T> work)
    {
        var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return builder.Delay(FSharpFunc<Unit, FSharpAsync<T>>.FromConverter(_ => builder.Return(work())));
    }
}

internal static class Bin
{
    public static void Arr<T>(this BinaryWriter w, T[] items, Action<BinaryWriter, T> write)
    {
        w.Write(items.Length);
        foreach (var item in items) write(w, item);
    }

    public static T[] Arr<T>(this BinaryReader r, Func<BinaryReader, T> read)
    {
        var items = new T[r.ReadInt32()];
        for (int i = 0; i < items.Length; i++) items[i] = read(r);
        return items;
    }
}
