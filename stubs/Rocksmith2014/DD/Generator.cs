// Stand-in for Rocksmith2014.DD.Generator: builds dynamic difficulty levels from an arrangement's
// hardest content, in place. Each phrase iteration is thinned evenly: at difficulty d of m it keeps
// about (d + 1) / (m + 1) of its notes and chords, spread across it; below half, chords are played
// as their lowest-string note; linked notes are unlinked on every level but the top. Each level
// keeps the iteration's anchors (with one at its start) and the hand shapes over what it kept.
using Rocksmith2014.DD.Types;
using Rocksmith2014.XML;

namespace Rocksmith2014.DD;

public static class Generator
{
    internal const int MaxLevels = 20;
    private const int ItemsPerLevel = 4;

    public static InstrumentalArrangement generateForArrangement(GeneratorConfig config, InstrumentalArrangement arr)
    {
        if (arr.PhraseIterations.Count == 0)
            throw new InvalidOperationException("The arrangement has no phrase iterations to build levels on.");

        // The hardest content of each iteration, from the arrangement as it is now.
        int count = arr.PhraseIterations.Count;
        var content = Enumerable.Range(0, count).Select(i => arr.ContentAt(arr.TopLevelOf(i), i)).ToArray();
        for (int i = 0; i < count; i++) AnchorAtStart(arr, content, i);

        if (config.PhraseSearchThreshold != null)
            GroupSimilarIterations(arr, content, config.PhraseSearchThreshold.Value);

        var top = new int[arr.Phrases.Count];
        for (int i = 0; i < count; i++)
        {
            int id = arr.PhraseIterations[i].PhraseId;
            if (id < 0 || id >= top.Length)
                throw new InvalidDataException($"Phrase iteration {i} points at a phrase that does not exist.");
            top[id] = Math.Max(top[id], LevelCount(config.LevelCountGeneration, content[i]));
        }
        for (int p = 0; p < top.Length; p++) arr.Phrases[p].MaxDifficulty = (byte)top[p];

        var levels = Enumerable.Range(0, top.DefaultIfEmpty(0).Max() + 1)
            .Select(d => new Level { Difficulty = (sbyte)d }).ToList();
        for (int i = 0; i < count; i++)
        {
            int m = top[arr.PhraseIterations[i].PhraseId];
            for (int d = 0; d <= m; d++) AddReduced(arr, levels[d], content[i], d, m);
        }
        foreach (var level in levels) level.Sort();
        arr.Levels = levels;
        return arr;
    }

    private static int LevelCount(LevelCountGeneration generation, Level content) =>
        Math.Min(MaxLevels - 1, (content.Notes.Count + content.Chords.Count + ItemsPerLevel - 1) / ItemsPerLevel);

    /// <summary>Puts a copy of the anchor in force at an iteration's start there, if it has none.</summary>
    private static void AnchorAtStart(InstrumentalArrangement arr, Level[] content, int i)
    {
        int start = arr.PhraseIterations[i].Time;
        if (content[i].Anchors.Any(a => a.Time == start)) return;
        var before = Enumerable.Range(0, i + 1).Reverse()
            .Select(j => content[j].Anchors.LastOrDefault(a => a.Time < start))
            .FirstOrDefault(a => a != null);
        if (before != null)
            content[i].Anchors.Insert(0, new Anchor { Time = start, Fret = before.Fret, Width = before.Width });
    }

    /// <summary>
    /// Gives each iteration its own phrase, except that one whose content is at least threshold
    /// percent like an earlier iteration's (or that is empty like an earlier one of the same name)
    /// takes that iteration's phrase.
    /// </summary>
    private static void GroupSimilarIterations(InstrumentalArrangement arr, Level[] content, int threshold)
    {
        var iterations = arr.PhraseIterations;
        var keys = content.Select((c, i) => Keys(c, iterations[i].Time)).ToArray();
        string NameOf(int i) => iterations[i].PhraseId >= 0 && iterations[i].PhraseId < arr.Phrases.Count
            ? arr.Phrases[iterations[i].PhraseId].Name
            : "";
        var phrases = new List<Phrase>();
        var assigned = new int[iterations.Count];
        for (int i = 0; i < iterations.Count; i++)
        {
            int match = -1;
            for (int j = 0; j < i && match < 0; j++)
            {
                bool same = keys[i].Count == 0
                    ? keys[j].Count == 0 && NameOf(i) == NameOf(j)
                    : keys[j].Count > 0 && Similarity(keys[i], keys[j]) >= threshold;
                if (same) match = assigned[j];
            }
            if (match < 0)
            {
                int id = iterations[i].PhraseId;
                phrases.Add(id >= 0 && id < arr.Phrases.Count ? arr.Phrases[id].CopyEmpty() : new Phrase { Name = NameOf(i) });
                match = phrases.Count - 1;
            }
            assigned[i] = match;
        }
        arr.Phrases = phrases;
        for (int i = 0; i < iterations.Count; i++) iterations[i].PhraseId = assigned[i];
    }

    /// <summary>Notes and chords by time from the iteration start (to 10 ms), string/fret or chord.</summary>
    private static List<(int, int, int)> Keys(Level c, int start) =>
        c.Notes.Select(n => ((n.Time - start) / 10, (int)n.Str, (int)n.Fret))
            .Concat(c.Chords.Select(ch => ((ch.Time - start) / 10, -1, (int)ch.ChordId)))
            .ToList();

    private static double Similarity(List<(int, int, int)> a, List<(int, int, int)> b)
    {
        var set = b.ToHashSet();
        return 100.0 * a.Count(set.Contains) / Math.Max(a.Count, b.Count);
    }

    private static void AddReduced(InstrumentalArrangement arr, Level level, Level content, int d, int m)
    {
        if (d == m)
        {
            level.Notes.AddRange(content.Notes);
            level.Chords.AddRange(content.Chords);
            level.Anchors.AddRange(content.Anchors);
            level.HandShapes.AddRange(content.HandShapes);
            return;
        }

        double share = (d + 1.0) / (m + 1);
        var items = content.Notes.Select(n => (n.Time, Note: n, Chord: (Chord?)null))
            .Concat(content.Chords.Select(c => (c.Time, Note: (Note?)null, Chord: (Chord?)c)))
            .OrderBy(x => x.Time)
            .ToList();
        var kept = new List<int>();
        for (int k = 0; k < items.Count; k++)
        {
            // Evenly spread: keep an item whenever the running share passes a whole number.
            if (k > 0 && Math.Floor(k * share) == Math.Floor((k - 1) * share)) continue;
            var (time, note, chord) = items[k];
            kept.Add(time);
            if (note != null)
            {
                level.Notes.Add(Unlinked(note));
            }
            else if (share >= 0.5 || LowestNote(arr, chord!) is not { } single)
            {
                var copy = chord!.Copy();
                copy.Mask &= ~NoteMask.LinkNext;
                foreach (var n in copy.ChordNotes) n.Mask &= ~NoteMask.LinkNext;
                level.Chords.Add(copy);
            }
            else
            {
                level.Notes.Add(single);
            }
        }
        level.Anchors.AddRange(content.Anchors);
        level.HandShapes.AddRange(content.HandShapes.Where(h => kept.Any(t => t >= h.StartTime && t < h.EndTime)));
    }

    private static Note Unlinked(Note note)
    {
        var copy = note.Copy();
        copy.Mask &= ~NoteMask.LinkNext;
        return copy;
    }

    /// <summary>A chord's note on its lowest string, from its chord notes or else its template.</summary>
    private static Note? LowestNote(InstrumentalArrangement arr, Chord chord)
    {
        if (chord.ChordNotes.Count > 0)
        {
            var note = Unlinked(chord.ChordNotes.MinBy(n => n.Str)!);
            note.Time = chord.Time;
            return note;
        }
        if (chord.ChordId < 0 || chord.ChordId >= arr.ChordTemplates.Count) return null;
        var frets = arr.ChordTemplates[chord.ChordId].Frets;
        int s = Array.FindIndex(frets, f => f >= 0);
        return s < 0 ? null : new Note
        {
            Time = chord.Time, Str = (sbyte)s, Fret = frets[s], Mask = chord.Mask & ~NoteMask.LinkNext & ~NoteMask.HighDensity
        };
    }
}
