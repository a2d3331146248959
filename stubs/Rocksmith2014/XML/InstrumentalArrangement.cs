// Stand-in for the Rocksmith2014.XML library: an instrumental arrangement and its XML form.
// The XML is the game's arrangement XML, kept plain: a <song> root holding the metadata elements
// (<title>, <offset>, <songLength>, <tuning string0..5>, <arrangementProperties>, ...), tone names
// and changes, <phrases>, <phraseIterations>, <chordTemplates>, <ebeats>, <sections>, <events>,
// <transcriptionTrack> and <levels><level difficulty=".."> with <notes>, <chords> (<chordNote>),
// <anchors> and <handShapes>. Lists carry a count attribute; times are seconds.
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using static Rocksmith2014.XML.XmlText;

namespace Rocksmith2014.XML;

public sealed class InstrumentalArrangement : IXmlSerializable
{
    private static readonly string[] ToneElements = ["tonebase", "tonea", "toneb", "tonec", "toned"];

    private static readonly (string Name, NoteMask Flag)[] NoteFlags =
    [
        ("linkNext", NoteMask.LinkNext), ("accent", NoteMask.Accent), ("hammerOn", NoteMask.HammerOn),
        ("harmonic", NoteMask.Harmonic), ("hopo", NoteMask.Hopo), ("ignore", NoteMask.Ignore),
        ("mute", NoteMask.Mute), ("palmMute", NoteMask.PalmMute), ("pullOff", NoteMask.PullOff),
        ("harmonicPinch", NoteMask.HarmonicPinch), ("tremolo", NoteMask.Tremolo),
        ("pickDirection", NoteMask.PickDirection), ("slap", NoteMask.Slap), ("pluck", NoteMask.Pluck)
    ];

    private static readonly (string Name, NoteMask Flag)[] ChordFlags =
    [
        ("linkNext", NoteMask.LinkNext), ("accent", NoteMask.Accent), ("fretHandMute", NoteMask.Mute),
        ("highDensity", NoteMask.HighDensity), ("ignore", NoteMask.Ignore), ("palmMute", NoteMask.PalmMute),
        ("hopo", NoteMask.Hopo)
    ];

    public MetaData MetaData { get; private set; } = new();
    public List<Phrase> Phrases { get; internal set; } = [];
    public List<PhraseIteration> PhraseIterations { get; internal set; } = [];
    public List<Ebeat> Ebeats { get; internal set; } = [];
    public List<Level> Levels { get; internal set; } = [];
    internal List<ChordTemplate> ChordTemplates = [];
    internal List<Section> Sections = [];
    internal List<Event> Events = [];
    internal string[] ToneNames = ["", "", "", "", ""];
    internal List<ToneChange> Tones = [];
    internal Level TranscriptionTrack = new() { Difficulty = -1 };

    public static InstrumentalArrangement Load(string path)
    {
        var arrangement = new InstrumentalArrangement();
        arrangement.Read(XDocument.Load(path).Root ?? throw new XmlException($"{path} has no root element."));
        return arrangement;
    }

    /// <summary>An abridged file leaves out attributes that hold their default value.</summary>
    public void Save(string path, bool writeAbridgedXml = true) =>
        new XDocument(new XElement("song", Write(writeAbridgedXml))).Save(path);

    /// <summary>Keeps only the hardest content of each phrase, as one level.</summary>
    public Task RemoveDD(bool matchPhrasesToSections = false)
    {
        Levels = [Flatten()];
        foreach (var phrase in Phrases) phrase.MaxDifficulty = 0;

        if (matchPhrasesToSections && Sections.Count > 0)
        {
            // One phrase per section name, with an iteration at each section's start.
            var names = Sections.Select(s => s.Name).Distinct().ToList();
            Phrases = names.Select(n => new Phrase { Name = n }).ToList();
            PhraseIterations = Sections
                .Select(s => new PhraseIteration { Time = s.StartTime, PhraseId = names.IndexOf(s.Name) })
                .ToList();
        }
        return Task.CompletedTask;
    }

    XmlSchema? IXmlSerializable.GetSchema() => null;

    /// <summary>Reads the whole root element the reader is on.</summary>
    void IXmlSerializable.ReadXml(XmlReader reader) => Read((XElement)XNode.ReadFrom(reader));

    /// <summary>Writes the contents of the root element only.</summary>
    void IXmlSerializable.WriteXml(XmlWriter writer)
    {
        foreach (var element in Write(true)) element.WriteTo(writer);
    }

    // --- content by phrase iteration ---

    /// <summary>The phrase iteration a time falls in; content before the first one counts to it.</summary>
    internal int IterationOf(int time)
    {
        // Iterations are in time order: find the last one starting at or before the time.
        int lo = 0, hi = PhraseIterations.Count - 1, found = 0;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (PhraseIterations[mid].Time <= time) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found;
    }

    /// <summary>The level that holds an iteration's hardest content.</summary>
    internal int TopLevelOf(int iteration)
    {
        int last = Levels.Count - 1;
        if (iteration >= PhraseIterations.Count) return last;
        int id = PhraseIterations[iteration].PhraseId;
        return id >= 0 && id < Phrases.Count ? Math.Min(Phrases[id].MaxDifficulty, last) : last;
    }

    /// <summary>The content of one phrase iteration at a difficulty (capped by the levels there are).</summary>
    internal Level ContentAt(int difficulty, int iteration)
    {
        if (Levels.Count == 0) return new Level();
        var level = Levels[Math.Clamp(difficulty, 0, Levels.Count - 1)];
        bool In(int time) => PhraseIterations.Count == 0 || IterationOf(time) == iteration;
        return new Level
        {
            Difficulty = level.Difficulty,
            Notes = level.Notes.Where(n => In(n.Time)).ToList(),
            Chords = level.Chords.Where(c => In(c.Time)).ToList(),
            Anchors = level.Anchors.Where(a => In(a.Time)).ToList(),
            HandShapes = level.HandShapes.Where(h => In(h.StartTime)).ToList()
        };
    }

    /// <summary>Every phrase iteration's hardest content joined into one level.</summary>
    internal Level Flatten()
    {
        var flat = new Level();
        int count = Math.Max(1, PhraseIterations.Count);
        for (int i = 0; i < count; i++)
        {
            var part = ContentAt(TopLevelOf(i), i);
            flat.Notes.AddRange(part.Notes);
            flat.Chords.AddRange(part.Chords);
            flat.Anchors.AddRange(part.Anchors);
            flat.HandShapes.AddRange(part.HandShapes);
        }
        flat.Sort();
        return flat;
    }

    // --- reading ---

    private void Read(XElement root)
    {
        var md = MetaData = new MetaData();
        md.Title = Text(root, "title");
        md.Arrangement = Text(root, "arrangement");
        md.Offset = Ms(root.Element("offset")?.Value);
        md.CentOffset = Num(root.Element("centOffset")?.Value);
        md.SongLength = Ms(root.Element("songLength")?.Value);
        md.StartBeat = Ms(root.Element("startBeat")?.Value);
        md.AverageTempo = (float)Num(root.Element("averageTempo")?.Value);
        if (root.Element("tuning") is { } tuning)
            for (int s = 0; s < 6; s++) md.Tuning[s] = (short)Int(tuning, "string" + s);
        md.Capo = (sbyte)Num(root.Element("capo")?.Value);
        md.ArtistName = Text(root, "artistName");
        md.ArtistNameSort = Text(root, "artistNameSort");
        md.AlbumName = Text(root, "albumName");
        md.AlbumYear = (int)Num(root.Element("albumYear")?.Value);
        if (root.Element("arrangementProperties") is { } props)
            for (int i = 0; i < ArrangementProperties.Names.Length; i++)
                md.ArrangementProperties.Values[i] = (byte)Int(props, ArrangementProperties.Names[i]);

        for (int i = 0; i < ToneElements.Length; i++) ToneNames[i] = Text(root, ToneElements[i]);
        Tones = Items(root, "tones", "tone")
            .Select(e => new ToneChange { Time = Ms(e, "time"), Id = Int(e, "id"), Name = Str(e, "name") }).ToList();
        Phrases = Items(root, "phrases", "phrase").Select(e => new Phrase
        {
            Name = Str(e, "name"),
            MaxDifficulty = (byte)Int(e, "maxDifficulty"),
            Disparity = Int(e, "disparity") > 0,
            Ignore = Int(e, "ignore") > 0,
            Solo = Int(e, "solo") > 0
        }).ToList();
        PhraseIterations = Items(root, "phraseIterations", "phraseIteration")
            .Select(e => new PhraseIteration { Time = Ms(e, "time"), PhraseId = Int(e, "phraseId") }).ToList();
        ChordTemplates = Items(root, "chordTemplates", "chordTemplate").Select(e =>
        {
            var t = new ChordTemplate { Name = Str(e, "chordName"), DisplayName = Str(e, "displayName") };
            for (int s = 0; s < 6; s++)
            {
                t.Frets[s] = (sbyte)Int(e, "fret" + s, -1);
                t.Fingers[s] = (sbyte)Int(e, "finger" + s, -1);
            }
            return t;
        }).ToList();
        Ebeats = Items(root, "ebeats", "ebeat")
            .Select(e => new Ebeat { Time = Ms(e, "time"), Measure = (short)Int(e, "measure", -1) }).ToList();
        Sections = Items(root, "sections", "section").Select(e => new Section
        {
            Name = Str(e, "name"), Number = Int(e, "number"), StartTime = Ms(e, "startTime")
        }).ToList();
        Events = Items(root, "events", "event")
            .Select(e => new Event { Time = Ms(e, "time"), Code = Str(e, "code") }).ToList();
        TranscriptionTrack = root.Element("transcriptionTrack") is { } track
            ? ReadLevel(track)
            : new Level { Difficulty = -1 };
        Levels = Items(root, "levels", "level").Select(ReadLevel).ToList();
    }

    private static Level ReadLevel(XElement e) => new()
    {
        Difficulty = (sbyte)Int(e, "difficulty"),
        Notes = Items(e, "notes", "note").Select(ReadNote).ToList(),
        Chords = Items(e, "chords", "chord").Select(c => new Chord
        {
            Time = Ms(c, "time"),
            ChordId = (short)Int(c, "chordId"),
            Mask = ReadMask(c, ChordFlags),
            ChordNotes = c.Elements("chordNote").Select(ReadNote).ToList()
        }).ToList(),
        Anchors = Items(e, "anchors", "anchor").Select(a => new Anchor
        {
            Time = Ms(a, "time"), Fret = (sbyte)Int(a, "fret"), Width = (float)Num(a, "width", 4)
        }).ToList(),
        HandShapes = Items(e, "handShapes", "handShape").Select(h => new HandShape
        {
            ChordId = (short)Int(h, "chordId"), StartTime = Ms(h, "startTime"), EndTime = Ms(h, "endTime")
        }).ToList()
    };

    private static Note ReadNote(XElement e) => new()
    {
        Time = Ms(e, "time"),
        Str = (sbyte)Int(e, "string"),
        Fret = (sbyte)Int(e, "fret"),
        Sustain = Ms(e, "sustain"),
        MaxBend = (float)Num(e, "bend"),
        SlideTo = (sbyte)Int(e, "slideTo", -1),
        SlideUnpitchTo = (sbyte)Int(e, "slideUnpitchTo", -1),
        Tap = (byte)Math.Max(0, Int(e, "tap")),
        Vibrato = (byte)Math.Max(0, Int(e, "vibrato")),
        LeftHand = (sbyte)Int(e, "leftHand", -1),
        Mask = ReadMask(e, NoteFlags),
        BendValues = Items(e, "bendValues", "bendValue")
            .Select(b => new BendValue { Time = Ms(b, "time"), Step = (float)Num(b, "step") }).ToList()
    };

    private static NoteMask ReadMask(XElement e, (string Name, NoteMask Flag)[] flags) =>
        flags.Where(f => Int(e, f.Name) > 0).Aggregate(NoteMask.None, (m, f) => m | f.Flag);

    // --- writing ---

    private IEnumerable<XElement> Write(bool abridged)
    {
        var md = MetaData;
        yield return new XElement("title", md.Title);
        yield return new XElement("arrangement", md.Arrangement);
        yield return new XElement("offset", Sec(md.Offset));
        yield return new XElement("centOffset", Format(md.CentOffset));
        yield return new XElement("songLength", Sec(md.SongLength));
        yield return new XElement("startBeat", Sec(md.StartBeat));
        yield return new XElement("averageTempo", Format(md.AverageTempo));
        var tuning = new XElement("tuning");
        for (int s = 0; s < 6; s++) tuning.Set("string" + s, md.Tuning.ElementAtOrDefault(s));
        yield return tuning;
        yield return new XElement("capo", md.Capo);
        yield return new XElement("artistName", md.ArtistName);
        yield return new XElement("artistNameSort", md.ArtistNameSort);
        yield return new XElement("albumName", md.AlbumName);
        yield return new XElement("albumYear", md.AlbumYear);
        var props = new XElement("arrangementProperties");
        for (int i = 0; i < ArrangementProperties.Names.Length; i++)
            props.Set(ArrangementProperties.Names[i], md.ArrangementProperties.Values[i]);
        yield return props;
        for (int i = 0; i < ToneElements.Length; i++)
            if (!abridged || ToneNames[i].Length > 0) yield return new XElement(ToneElements[i], ToneNames[i]);
        yield return List("tones", Tones, t => new XElement("tone").Set("time", Sec(t.Time)).Set("id", t.Id).Set("name", t.Name));
        yield return List("phrases", Phrases, p => new XElement("phrase")
            .Set("disparity", p.Disparity).Set("ignore", p.Ignore).Set("maxDifficulty", p.MaxDifficulty)
            .Set("name", p.Name).Set("solo", p.Solo));
        yield return List("phraseIterations", PhraseIterations, pi => new XElement("phraseIteration")
            .Set("time", Sec(pi.Time)).Set("phraseId", pi.PhraseId));
        yield return List("chordTemplates", ChordTemplates, t =>
        {
            var e = new XElement("chordTemplate").Set("chordName", t.Name).Set("displayName", t.DisplayName);
            for (int s = 0; s < 6; s++) e.Set("finger" + s, t.Fingers[s]);
            for (int s = 0; s < 6; s++) e.Set("fret" + s, t.Frets[s]);
            return e;
        });
        yield return List("ebeats", Ebeats, b => new XElement("ebeat").Set("time", Sec(b.Time)).Set("measure", b.Measure));
        yield return List("sections", Sections, s => new XElement("section")
            .Set("name", s.Name).Set("number", s.Number).Set("startTime", Sec(s.StartTime)));
        yield return List("events", Events, e => new XElement("event").Set("time", Sec(e.Time)).Set("code", e.Code));
        yield return WriteLevel("transcriptionTrack", TranscriptionTrack, abridged);
        yield return List("levels", Levels, l => WriteLevel("level", l, abridged));
    }

    private static XElement WriteLevel(string name, Level level, bool abridged) =>
        new(name, new XAttribute("difficulty", level.Difficulty),
            List("notes", level.Notes, n => WriteNote("note", n, abridged)),
            List("chords", level.Chords, c =>
            {
                var e = new XElement("chord").Set("time", Sec(c.Time)).Set("chordId", c.ChordId);
                WriteMask(e, c.Mask, ChordFlags, abridged);
                e.Add(c.ChordNotes.Select(n => WriteNote("chordNote", n, abridged)));
                return e;
            }),
            List("anchors", level.Anchors, a => new XElement("anchor")
                .Set("time", Sec(a.Time)).Set("fret", a.Fret).Set("width", a.Width)),
            List("handShapes", level.HandShapes, h => new XElement("handShape")
                .Set("chordId", h.ChordId).Set("startTime", Sec(h.StartTime)).Set("endTime", Sec(h.EndTime))));

    private static XElement WriteNote(string name, Note n, bool abridged)
    {
        var e = new XElement(name).Set("time", Sec(n.Time)).Set("string", n.Str).Set("fret", n.Fret)
            .Set("sustain", Sec(n.Sustain), abridged, Sec(0))
            .Set("bend", n.MaxBend, abridged, 0f)
            .Set("slideTo", n.SlideTo, abridged, (sbyte)-1)
            .Set("slideUnpitchTo", n.SlideUnpitchTo, abridged, (sbyte)-1)
            .Set("tap", n.Tap, abridged, (byte)0)
            .Set("vibrato", n.Vibrato, abridged, (byte)0)
            .Set("leftHand", n.LeftHand, abridged, (sbyte)-1);
        WriteMask(e, n.Mask, NoteFlags, abridged);
        if (n.BendValues.Count > 0)
            e.Add(List("bendValues", n.BendValues, b => new XElement("bendValue").Set("time", Sec(b.Time)).Set("step", b.Step)));
        return e;
    }

    private static void WriteMask(XElement e, NoteMask mask, (string Name, NoteMask Flag)[] flags, bool abridged)
    {
        foreach (var (name, flag) in flags) e.Set(name, mask.HasFlag(flag), abridged, false);
    }
}
