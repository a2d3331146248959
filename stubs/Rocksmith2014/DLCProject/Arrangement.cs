// Stand-in for Rocksmith2014.DLCProject: the arrangements of a project (an F# union whose cases are
// nested classes), the instrumental arrangement record, its enums and id, and ArrangementModule.
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Rocksmith2014.Common;

namespace Rocksmith2014.DLCProject;

/// <summary>The id of an arrangement within a project.</summary>
public sealed class ArrangementId : IComparable<ArrangementId>, IComparable, IEquatable<ArrangementId>
{
    private ArrangementId(Guid item) => Item = item;

    public Guid Item { get; }

    public static ArrangementId NewArrangementId(Guid item) => new(item);

    public int CompareTo(ArrangementId? other) => other is null ? 1 : Item.CompareTo(other.Item);

    public int CompareTo(object? obj) => CompareTo(obj as ArrangementId);

    public bool Equals(ArrangementId? other) => other is not null && Item == other.Item;

    public override bool Equals(object? obj) => Equals(obj as ArrangementId);

    public override int GetHashCode() => Item.GetHashCode();
}

/// <summary>Whether an arrangement is the main one of its path, an alternative, or a bonus one.</summary>
public enum ArrangementPriority
{
    Main = 0,
    Alternative = 1,
    Bonus = 2
}

/// <summary>The path an arrangement is played on (the manifest's route mask).</summary>
public enum RouteMask
{
    None = 0,
    Lead = 1,
    Rhythm = 2,
    Any = 3,
    Bass = 4
}

public static class ArrangementPropertiesOverride
{
    /// <summary>Arrangement properties set by hand. When given, these replace the values the
    /// builder finds in the arrangement for the properties named here.</summary>
    [Flags]
    public enum ArrPropFlags : ulong
    {
        None = 0,
        BarreChords = 1,
        DoubleStops = 2,
        PalmMutes = 4,
        FifthsAndOctaves = 8,
        Syncopation = 16
    }
}

/// <summary>An instrumental arrangement of a project and the XML file it is read from.</summary>
public sealed class Instrumental
{
    public Instrumental(
        ArrangementId id, string xmlPath, ArrangementName name, RouteMask routeMask, ArrangementPriority priority,
        double scrollSpeed, bool bassPicked, short[] tuning, double tuningPitch, string baseTone,
        FSharpList<string> tones, FSharpOption<AudioFile> customAudio,
        FSharpOption<ArrangementPropertiesOverride.ArrPropFlags> arrangementProperties, int masterId, Guid persistentId)
    {
        Id = id;
        XmlPath = xmlPath;
        Name = name;
        RouteMask = routeMask;
        Priority = priority;
        ScrollSpeed = scrollSpeed;
        BassPicked = bassPicked;
        Tuning = tuning;
        TuningPitch = tuningPitch;
        BaseTone = baseTone;
        Tones = tones;
        CustomAudio = customAudio;
        ArrangementProperties = arrangementProperties;
        MasterId = masterId;
        PersistentId = persistentId;
    }

    public ArrangementId Id { get; }
    public string XmlPath { get; }
    public ArrangementName Name { get; }
    public RouteMask RouteMask { get; }
    public ArrangementPriority Priority { get; }
    public double ScrollSpeed { get; }
    public bool BassPicked { get; }
    /// <summary>Semitone offsets from E standard, lowest string first.</summary>
    public short[] Tuning { get; }
    /// <summary>The pitch of A in Hz, 440 for standard pitch.</summary>
    public double TuningPitch { get; }
    /// <summary>The key of the tone the arrangement starts with.</summary>
    public string BaseTone { get; }
    /// <summary>The keys of the tones the arrangement changes to.</summary>
    public FSharpList<string> Tones { get; }
    public FSharpOption<AudioFile> CustomAudio { get; }
    public FSharpOption<ArrangementPropertiesOverride.ArrPropFlags> ArrangementProperties { get; }
    public int MasterId { get; }
    public Guid PersistentId { get; }
}

/// <summary>An arrangement of a project: instrumental, vocals or showlights.</summary>
public abstract class Arrangement
{
    internal Arrangement()
    {
    }

    public abstract int Tag { get; }

    public bool IsInstrumental => Tag == 0;

    public bool IsVocals => Tag == 1;

    public bool IsShowlights => Tag == 2;

    public static Arrangement NewInstrumental(global::Rocksmith2014.DLCProject.Instrumental item) => new Instrumental(item);

    public static Arrangement NewVocals(
        string xmlPath, bool japanese, FSharpOption<string> customFont, int masterId, Guid persistentId) =>
        new Vocals(xmlPath, japanese, customFont, masterId, persistentId);

    public static Arrangement NewShowlights(string xmlPath) => new Showlights(xmlPath);

    public sealed class Instrumental : Arrangement
    {
        internal Instrumental(global::Rocksmith2014.DLCProject.Instrumental item) => Item = item;

        public override int Tag => 0;

        public global::Rocksmith2014.DLCProject.Instrumental Item { get; }
    }

    /// <summary>A lyrics arrangement. CustomFont is the path of the font texture (DDS) whose glyph
    /// definitions sit next to it as "&lt;name&gt;.glyphs.xml".</summary>
    public sealed class Vocals : Arrangement
    {
        internal Vocals(string xmlPath, bool japanese, FSharpOption<string> customFont, int masterId, Guid persistentId)
        {
            XmlPath = xmlPath;
            Japanese = japanese;
            CustomFont = customFont;
            MasterId = masterId;
            PersistentId = persistentId;
        }

        public override int Tag => 1;

        public string XmlPath { get; }
        public bool Japanese { get; }
        public FSharpOption<string> CustomFont { get; }
        public int MasterId { get; }
        public Guid PersistentId { get; }
    }

    public sealed class Showlights : Arrangement
    {
        internal Showlights(string xmlPath) => XmlPath = xmlPath;

        public override int Tag => 2;

        public string XmlPath { get; }
    }
}

public static class ArrangementModule
{
    /// <summary>The instrumental of an instrumental arrangement, None for any other.</summary>
    public static FSharpOption<Instrumental> pickInstrumental(Arrangement arrangement) =>
        arrangement is Arrangement.Instrumental i ? FSharpOption<Instrumental>.Some(i.Item) : null;

    /// <summary>Gives an instrumental or vocals arrangement a new random master id and persistent id,
    /// so the game counts it as a new arrangement. Showlights have no ids and are returned as they are.</summary>
    public static Arrangement generateIds(Arrangement arrangement) =>
        arrangement switch
        {
            Arrangement.Instrumental { Item: var i } => Arrangement.NewInstrumental(new Instrumental(
                i.Id, i.XmlPath, i.Name, i.RouteMask, i.Priority, i.ScrollSpeed, i.BassPicked, i.Tuning,
                i.TuningPitch, i.BaseTone, i.Tones, i.CustomAudio, i.ArrangementProperties,
                NewMasterId(), Guid.NewGuid())),
            Arrangement.Vocals v => Arrangement.NewVocals(v.XmlPath, v.Japanese, v.CustomFont, NewMasterId(), Guid.NewGuid()),
            _ => arrangement
        };

    private static int NewMasterId() => Random.Shared.Next(1, int.MaxValue);
}
