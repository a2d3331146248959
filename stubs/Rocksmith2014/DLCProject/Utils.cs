// Stand-in for Rocksmith2014.DLCProject: naming a six-string tuning.
namespace Rocksmith2014.DLCProject;

public static class Utils
{
    /// <summary>The name of a tuning: custom text, or a name part with the words that go before it.</summary>
    public abstract class TuningName
    {
        internal TuningName()
        {
        }

        public static TuningName NewCustomTuning(string item) => new CustomTuning(item);

        public static TuningName NewTranslatableTuning(string item1, string[] item2) => new TranslatableTuning(item1, item2);

        public bool IsCustomTuning => this is CustomTuning;

        public bool IsTranslatableTuning => this is TranslatableTuning;

        /// <summary>A name made of the string notes, e.g. "DADGAD".</summary>
        public sealed class CustomTuning : TuningName
        {
            internal CustomTuning(string item) => Item = item;

            public string Item { get; }
        }

        /// <summary>A name read as Item2[0], Item1, then Item2[1] if present, e.g. ("Standard", ["Eb"])
        /// is "Eb Standard" and ("D", ["Drop"]) is "Drop D".</summary>
        public sealed class TranslatableTuning : TuningName
        {
            internal TranslatableTuning(string item1, string[] item2)
            {
                Item1 = item1;
                Item2 = item2;
            }

            public string Item1 { get; }

            public string[] Item2 { get; }
        }
    }

    private static readonly string[] NoteNames = ["C", "C#", "D", "Eb", "E", "F", "F#", "G", "Ab", "A", "Bb", "B"];

    // Pitch classes of E standard, lowest string first: E A D G B E.
    private static readonly int[] StandardPitches = [4, 9, 2, 7, 11, 4];

    private static string Note(int stringIndex, short offset) =>
        NoteNames[((StandardPitches[stringIndex] + offset) % 12 + 12) % 12];

    /// <summary>
    /// Names a tuning given as semitone offsets from E standard, lowest string first: all strings
    /// equal is "&lt;note&gt; Standard", the lowest string two below otherwise equal strings is
    /// "Drop &lt;note&gt;", anything else is the string notes in order.
    /// </summary>
    public static TuningName getTuningName(short[] tuning)
    {
        if (tuning.All(t => t == tuning[0]))
            return TuningName.NewTranslatableTuning("Standard", [Note(0, tuning[0])]);
        if (tuning.Skip(1).All(t => t == tuning[1]) && tuning[0] == tuning[1] - 2)
            return TuningName.NewTranslatableTuning(Note(0, tuning[0]), ["Drop"]);
        return TuningName.NewCustomTuning(string.Concat(tuning.Take(6).Select((t, i) => Note(i, t))));
    }
}
