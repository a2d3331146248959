// Stand-in for Rocksmith2014.XML.Processing.PhraseGenerator: replaces an arrangement's phrases with
// generated ones. A COUNT phrase starts at the first beat, then a phrase starts every
// MeasuresPerPhrase measures from the measure holding the first note or chord, and END starts at
// the first measure after the last note ends. Each iteration gets its own phrase.
namespace Rocksmith2014.XML.Processing;

public static class PhraseGenerator
{
    private const int MeasuresPerPhrase = 8;

    public static void generate(InstrumentalArrangement arr)
    {
        // Phrases own the difficulty levels, so existing levels are joined first.
        if (arr.Levels.Count != 1) arr.RemoveDD();
        var level = arr.Levels[0];

        var starts = level.Notes.Select(n => n.Time).Concat(level.Chords.Select(c => c.Time)).ToList();
        if (starts.Count == 0)
            throw new InvalidOperationException("The arrangement has no notes to build phrases on.");
        int first = starts.Min();
        int end = level.Notes.Select(n => n.Time + n.Sustain)
            .Concat(level.Chords.Select(c => c.Time + c.ChordNotes.Select(n => n.Sustain).DefaultIfEmpty(0).Max()))
            .Max();

        var measures = arr.Ebeats.Where(b => b.Measure >= 0).Select(b => b.Time).ToList();
        if (measures.Count == 0) measures.Add(Math.Min(0, first));
        int startIndex = Math.Max(0, measures.FindLastIndex(t => t <= first));

        var times = new List<(int Time, string Name)>();
        int countTime = arr.Ebeats.Count > 0 ? arr.Ebeats[0].Time : measures[0];
        if (countTime < measures[startIndex]) times.Add((countTime, "COUNT"));
        for (int m = startIndex; m < measures.Count && (m == startIndex || measures[m] < end); m += MeasuresPerPhrase)
            times.Add((measures[m], "p" + (times.Count(t => t.Name != "COUNT") + 1)));
        int endIndex = measures.FindIndex(t => t > end);
        int endTime = endIndex >= 0 ? measures[endIndex] : end;
        if (endTime > times[^1].Time) times.Add((endTime, "END"));

        arr.Phrases = times.Select(t => new Phrase { Name = t.Name }).ToList();
        arr.PhraseIterations = times.Select((t, i) => new PhraseIteration { Time = t.Time, PhraseId = i }).ToList();
    }
}
