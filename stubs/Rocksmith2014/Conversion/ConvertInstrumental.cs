// Stand-in for Rocksmith2014.Conversion.ConvertInstrumental: converts between an arrangement and the
// stand-in SNG form (see SNG/SNG.cs). The SNG holds the chart; the song's names, year, tempo, cent
// offset and arrangement properties come from the manifest attributes when they are given.
// The SNG also gets what the game reads from it directly: phrase iteration end times and counts,
// note counts and DNA markers (from the dna_none/dna_solo/dna_riff/dna_chord events).
using Microsoft.FSharp.Core;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.XML;
using Phrase = Rocksmith2014.XML.Phrase;
using PhraseIteration = Rocksmith2014.XML.PhraseIteration;
using Sng = Rocksmith2014.SNG;

namespace Rocksmith2014.Conversion;

public static class ConvertInstrumental
{
    private static readonly string[] DnaCodes = ["dna_none", "dna_solo", "dna_riff", "dna_chord"];

    private static float Sec(int ms) => ms / 1000f;
    private static int Ms(float seconds) => (int)Math.Round(seconds * 1000.0);

    public static InstrumentalArrangement sngToXml(FSharpOption<Attributes> attributes, Sng.SNG sng)
    {
        var arr = new InstrumentalArrangement();
        var md = arr.MetaData;
        // A null Attributes can arrive wrapped as Some(null).
        if (attributes?.Value is { } a)
        {
            md.Title = a.SongName ?? "";
            md.Arrangement = a.ArrangementName ?? "";
            md.ArtistName = a.ArtistName ?? "";
            md.ArtistNameSort = a.ArtistNameSort ?? "";
            md.AlbumName = a.AlbumName ?? "";
            md.AlbumYear = a.SongYear ?? 0;
            md.AverageTempo = a.SongAverageTempo ?? 0;
            md.CentOffset = a.CentOffset ?? 0;
            if (a.ArrangementProperties?.Value is { } props) md.ArrangementProperties.CopyFrom(props);
        }
        md.Offset = Ms(sng.MetaData.Offset);
        md.StartBeat = Ms(sng.MetaData.StartBeat);
        md.SongLength = Ms(sng.MetaData.SongLength);
        md.Tuning = [.. sng.MetaData.Tuning];
        md.Capo = sng.MetaData.CapoFret;

        arr.Phrases = sng.Phrases.Select(p => new Phrase
        {
            Name = p.Name, MaxDifficulty = (byte)p.MaxDifficulty, Disparity = p.Disparity, Ignore = p.Ignore, Solo = p.Solo
        }).ToList();
        arr.PhraseIterations = sng.PhraseIterations
            .Select(pi => new PhraseIteration { Time = Ms(pi.StartTime), PhraseId = pi.PhraseId }).ToList();
        arr.ChordTemplates = sng.Chords.Select(c => new ChordTemplate
        {
            Name = c.Name, DisplayName = c.DisplayName, Frets = [.. c.Frets], Fingers = [.. c.Fingers]
        }).ToList();
        arr.Ebeats = sng.Beats.Select(b => new Ebeat { Time = Ms(b.Time), Measure = b.Measure }).ToList();
        arr.Sections = sng.Sections.Select(s => new Section { Name = s.Name, Number = s.Number, StartTime = Ms(s.StartTime) }).ToList();
        arr.Events = sng.Events.Select(e => new Event { Time = Ms(e.Time), Code = e.Code }).ToList();
        arr.ToneNames = [.. sng.ToneNames];
        arr.Tones = sng.Tones.Select(t => new ToneChange { Time = Ms(t.Time), Id = t.Id, Name = t.Name }).ToList();
        arr.Levels = sng.Levels.Select(l => new Level
        {
            Difficulty = (sbyte)l.Difficulty,
            Notes = l.Notes.Where(n => n.ChordId < 0).Select(ToXmlNote).ToList(),
            Chords = l.Notes.Where(n => n.ChordId >= 0).Select(n => new Chord
            {
                Time = Ms(n.Time), ChordId = n.ChordId, Mask = (NoteMask)n.Mask,
                ChordNotes = n.ChordNotes.Select(ToXmlNote).ToList()
            }).ToList(),
            Anchors = l.Anchors.Select(a => new Anchor { Time = Ms(a.Time), Fret = a.Fret, Width = a.Width }).ToList(),
            HandShapes = l.HandShapes.Select(h => new HandShape
            {
                ChordId = h.ChordId, StartTime = Ms(h.StartTime), EndTime = Ms(h.EndTime)
            }).ToList()
        }).ToList();
        return arr;
    }

    public static Sng.SNG xmlToSng(InstrumentalArrangement arr)
    {
        var md = arr.MetaData;
        var iterations = arr.PhraseIterations;
        return new Sng.SNG
        {
            Beats = arr.Ebeats.Select(b => new Sng.Beat { Time = Sec(b.Time), Measure = b.Measure }).ToArray(),
            Phrases = arr.Phrases.Select((p, id) => new Sng.Phrase
            {
                Name = p.Name, MaxDifficulty = p.MaxDifficulty, Disparity = p.Disparity, Ignore = p.Ignore, Solo = p.Solo,
                IterationCount = iterations.Count(pi => pi.PhraseId == id)
            }).ToArray(),
            Chords = arr.ChordTemplates.Select(c => new Sng.Chord
            {
                Name = c.Name, DisplayName = c.DisplayName, Frets = [.. c.Frets], Fingers = [.. c.Fingers]
            }).ToArray(),
            // An iteration ends where the next one starts; the last one at the end of the song.
            PhraseIterations = iterations.Select((pi, i) => new Sng.PhraseIteration
            {
                PhraseId = pi.PhraseId,
                StartTime = Sec(pi.Time),
                EndTime = Sec(i + 1 < iterations.Count ? iterations[i + 1].Time : Math.Max(pi.Time, md.SongLength))
            }).ToArray(),
            Sections = arr.Sections.Select(s => new Sng.Section { Name = s.Name, Number = s.Number, StartTime = Sec(s.StartTime) }).ToArray(),
            Events = arr.Events.Select(e => new Sng.Event { Time = Sec(e.Time), Code = e.Code }).ToArray(),
            ToneNames = [.. arr.ToneNames],
            Tones = arr.Tones.Select(t => new Sng.ToneChange { Time = Sec(t.Time), Id = t.Id, Name = t.Name }).ToArray(),
            DNAs = arr.Events
                .Where(e => Array.IndexOf(DnaCodes, e.Code) >= 0)
                .OrderBy(e => e.Time)
                .Select(e => new Sng.DNA { Time = Sec(e.Time), DnaId = Array.IndexOf(DnaCodes, e.Code) })
                .ToArray(),
            Levels = arr.Levels.Select(l => new Sng.Level
            {
                Difficulty = l.Difficulty,
                Anchors = l.Anchors.Select(a => new Sng.Anchor { Time = Sec(a.Time), Fret = a.Fret, Width = a.Width }).ToArray(),
                HandShapes = l.HandShapes.Select(h => new Sng.HandShape
                {
                    ChordId = h.ChordId, StartTime = Sec(h.StartTime), EndTime = Sec(h.EndTime)
                }).ToArray(),
                Notes = l.Notes.Select(ToSngNote)
                    .Concat(l.Chords.Select(c => new Sng.Note
                    {
                        Time = Sec(c.Time), ChordId = c.ChordId, Mask = (uint)c.Mask,
                        Sustain = Sec(c.ChordNotes.Select(n => n.Sustain).DefaultIfEmpty(0).Max()),
                        ChordNotes = c.ChordNotes.Select(ToSngNote).ToArray()
                    }))
                    .OrderBy(n => n.Time)
                    .ToArray()
            }).ToArray(),
            NoteCounts = CountNotes(arr),
            MetaData = new Sng.MetaData
            {
                Offset = Sec(md.Offset), StartBeat = Sec(md.StartBeat), SongLength = Sec(md.SongLength),
                Tuning = [.. md.Tuning], CapoFret = md.Capo, MaxDifficulty = Math.Max(0, arr.Levels.Count - 1)
            }
        };
    }

    /// <summary>
    /// Notes and chords (ignored ones left out) summed over the phrase iterations: hard at each
    /// iteration's top difficulty, medium at two thirds of it and easy at one third.
    /// </summary>
    private static Sng.NoteCounts CountNotes(InstrumentalArrangement arr)
    {
        int Count(Level l) => l.Notes.Count(n => !n.Mask.HasFlag(NoteMask.Ignore))
                              + l.Chords.Count(c => !c.Mask.HasFlag(NoteMask.Ignore));
        var counts = new Sng.NoteCounts();
        for (int i = 0; i < Math.Max(1, arr.PhraseIterations.Count); i++)
        {
            int top = arr.TopLevelOf(i);
            counts.Easy += Count(arr.ContentAt(top / 3, i));
            counts.Medium += Count(arr.ContentAt(top * 2 / 3, i));
            counts.Hard += Count(arr.ContentAt(top, i));
        }
        return counts;
    }

    private static Note ToXmlNote(Sng.Note n) => new()
    {
        Time = Ms(n.Time), Str = n.Str, Fret = n.Fret, Sustain = Ms(n.Sustain), Mask = (NoteMask)n.Mask,
        SlideTo = n.SlideTo, SlideUnpitchTo = n.SlideUnpitchTo, LeftHand = n.LeftHand, Tap = n.Tap,
        Vibrato = n.Vibrato, MaxBend = n.MaxBend,
        BendValues = n.BendValues.Select(b => new BendValue { Time = Ms(b.Time), Step = b.Step }).ToList()
    };

    private static Sng.Note ToSngNote(Note n) => new()
    {
        Time = Sec(n.Time), Str = n.Str, Fret = n.Fret, Sustain = Sec(n.Sustain), Mask = (uint)n.Mask,
        SlideTo = n.SlideTo, SlideUnpitchTo = n.SlideUnpitchTo, LeftHand = n.LeftHand, Tap = n.Tap,
        Vibrato = n.Vibrato, MaxBend = n.MaxBend,
        BendValues = n.BendValues.Select(b => new Sng.BendValue { Time = Sec(b.Time), Step = b.Step }).ToArray()
    };
}
