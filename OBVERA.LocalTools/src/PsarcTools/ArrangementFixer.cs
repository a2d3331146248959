using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using Rocksmith2014.XML;

namespace OBVERA.LocalTools.PsarcTools;

/// <summary>
/// Post-conversion arrangement fixes. Applied to both PC and Mac arrangements.
/// </summary>
public static partial class ArrangementFixer
{
    public record FixResult(string FixName, int Count, string Details = "");

    /// <summary>
    /// FixInstrumental takes an InstrumentalArrangement, converts to XDocument,
    /// applies all fixes, converts back to InstrumentalArrangement, and returns
    /// the modified arrangement along with fix results.
    /// </summary>
    public static (InstrumentalArrangement Arrangement, List<FixResult> Fixes) FixInstrumental(InstrumentalArrangement arrangement)
    {
        var doc = ToXDocument(arrangement);
        var fixes = ApplyAllFixes(doc);

        // The round trip back to an arrangement happens only when something changed. Otherwise the
        // caller gets back the same instance it passed in.
        if (fixes.Count > 0)
        {
            return (FromXDocument(doc), fixes);
        }

        return (arrangement, fixes); // No fixes needed
    }

    public static XDocument ToXDocument(InstrumentalArrangement arrangement)
    {
        using var ms = new MemoryStream();
        var settings = new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false) };
        using (var writer = System.Xml.XmlWriter.Create(ms, settings))
        {
            writer.WriteStartDocument();
            // The serializer writes only the contents of the root, so the "song" element has to be
            // opened and closed around it.
            writer.WriteStartElement("song");
            ((IXmlSerializable)arrangement).WriteXml(writer);
            writer.WriteEndElement();
        }
        ms.Position = 0;
        return XDocument.Load(ms);
    }

    public static InstrumentalArrangement FromXDocument(XDocument doc)
    {
        using var ms = new MemoryStream();
        doc.Save(ms);
        ms.Position = 0;
        var readerSettings = new System.Xml.XmlReaderSettings
        {
            IgnoreComments = false,
            IgnoreWhitespace = true
        };
        using var reader = System.Xml.XmlReader.Create(ms, readerSettings);
        // ReadXml expects the reader to be positioned on the root element, which skips the XML
        // declaration first.
        reader.MoveToContent();
        var arr = new InstrumentalArrangement();
        ((IXmlSerializable)arr).ReadXml(reader);
        return arr;
    }

    public static List<FixResult> ApplyAllFixes(XDocument doc)
    {
        // Order matters here. FixCrowdEvents lowercases codes before AddCrowdEvents checks them,
        // and RemoveExtraBeats runs last, so AddCrowdEvents spaces its events from the last beat
        // before any trailing beats are removed.
        var results = new List<Func<XDocument, FixResult>>
        {
            ValidatePhraseNames,
            AddIgnores,
            RemoveOverlappingBendValues,
            FixMissingBendValues,
            RemoveRedundantAnchors,
            FixCrowdEvents,
            AddCrowdEvents,
            RemoveExtraBeats,
        };

        // Each fix changes the document in place. Only fixes that changed something are reported,
        // so an empty list means the document was left untouched.
        return results
            .Select(f => f(doc))
            .Where(r => r.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Ensures phrase names only contain [a-zA-Z0-9 _#] characters.
    /// Invalid characters are removed.
    /// </summary>
    public static FixResult ValidatePhraseNames(XDocument doc)
    {
        int fixed_ = 0;

        // Fix phrase names
        foreach (var phrase in doc.Descendants("phrase"))
        {
            var name = phrase.Attribute("name")?.Value;
            if (name == null) continue;

            // Every character outside the allowed set is stripped. A name made entirely of such
            // characters becomes empty and is still written back.
            var cleaned = InvalidPhraseChars().Replace(name, "");
            if (cleaned != name)
            {
                phrase.SetAttributeValue("name", cleaned);
                fixed_++;
            }
        }

        return new FixResult("ValidatePhraseNames", fixed_, $"Cleaned {fixed_} phrase names");
    }

    /// <summary>
    /// Notes on fret 23 or higher require the ignore attribute.
    /// Sustained harmonics on fret 7 also require the ignore attribute.
    /// </summary>
    public static FixResult AddIgnores(XDocument doc)
    {
        int added = 0;

        foreach (var note in doc.Descendants("note"))
        {
            int fret = GetIntAttr(note, "fret");
            float sustain = GetFloatAttr(note, "sustain");
            int harmonic = GetIntAttr(note, "harmonic");

            bool needsIgnore = false;

            // Frets 23+ require ignore
            if (fret >= 23)
            {
                needsIgnore = true;
            }

            // Sustained fret 7 harmonics require ignore
            if (fret == 7 && harmonic == 1 && sustain > 0)
            {
                needsIgnore = true;
            }

            // An ignore attribute that is already present with any nonzero value is left unchanged
            // and not counted.
            if (needsIgnore && GetIntAttr(note, "ignore") == 0)
            {
                note.SetAttributeValue("ignore", "1");
                added++;
            }
        }

        return new FixResult("AddIgnores", added, $"Added ignore to {added} notes");
    }

    /// <summary>
    /// Removes bend values that share the same time as an earlier bend value
    /// of the same note.
    /// </summary>
    public static FixResult RemoveOverlappingBendValues(XDocument doc)
    {
        int removed = 0;

        foreach (var bendValues in doc.Descendants("bendValues"))
        {
            var values = bendValues.Elements("bendValue").ToList();
            if (values.Count <= 1) continue;

            // Remove values where time is duplicated
            var seenTimes = new HashSet<string>();
            var toRemove = new List<XElement>();

            foreach (var val in values)
            {
                // A missing time becomes the empty key, so a second bend value without a time is
                // removed as a duplicate of the first.
                var time = val.Attribute("time")?.Value ?? "";
                // Times are compared as raw text, so "1.5" and "1.50" are treated as different
                // times.
                if (!seenTimes.Add(time))
                {
                    toRemove.Add(val);
                    removed++;
                }
            }

            foreach (var el in toRemove)
            {
                el.Remove();
            }
        }

        return new FixResult("RemoveOverlappingBendValues", removed, $"Removed {removed} duplicate bends");
    }

    /// <summary>
    /// Ensures every bend note has at least one bend value with a step.
    /// If bend > 0 but no value has a step, adds a bendValue element with step = bend.
    /// If bend is not set and no value has a step, removes the bend values and the bend attribute.
    /// </summary>
    internal static FixResult FixMissingBendValues(XDocument doc)
    {
        int fixed_ = 0;
        var noteElements = doc.Descendants()
            .Where(e => e.Name == "note" || e.Name == "chordNote")
            .ToList();

        foreach (var note in noteElements)
        {
            var bendValues = note.Element("bendValues");
            var values = bendValues?.Elements("bendValue")?.ToList() ?? new List<XElement>();

            float bend = GetFloatAttr(note, "bend");

            // Only elements with a bend attribute or bend values go on to be checked.
            if (bend <= 0 && values.Count == 0) continue; // Not a bend note

            // A bend value counts only if its step is positive. Values with zero or unparseable
            // steps are treated as missing.
            bool hasValidValue = values.Any(v => GetFloatAttr(v, "step") > 0);
            if (!hasValidValue)
            {
                if (bend > 0)
                {
                    // Create bendValues with the bend at the note's time
                    if (bendValues == null)
                    {
                        bendValues = new XElement("bendValues");
                        note.Add(bendValues);
                    }
                    // The new value goes first and copies the note's own time and raw bend text.
                    // The note time defaults to "0" if it is absent.
                    bendValues.AddFirst(new XElement("bendValue",
                        new XAttribute("time", note.Attribute("time")?.Value ?? "0"),
                        new XAttribute("step", note.Attribute("bend")!.Value)));
                    // The count attribute is refreshed after adding, so it includes any step-less
                    // values that were already there.
                    bendValues.SetAttributeValue("count", bendValues.Elements("bendValue").Count());
                }
                else
                {
                    // No bend in attribute and no values with a step - remove the bendValues
                    bendValues?.Remove();
                    note.Attribute("bend")?.Remove();
                }
                // A note is counted once whichever branch runs.
                fixed_++;
            }
        }

        return new FixResult("FixMissingBendValues", fixed_, $"Fixed {fixed_} bends with no bend value");
    }

    /// <summary>
    /// Removes anchors that repeat the fret and width of the previous anchor,
    /// except at phrase iteration times. Skips transcription track anchors.
    /// </summary>
    public static FixResult RemoveRedundantAnchors(XDocument doc)
    {
        // Get anchor elements that are NOT in a transcription track
        var anchorsElements = doc.Descendants("anchors")
            .Where(a => a.Parent?.Name.LocalName != "transcriptionTrack")
            .ToList();
        if (anchorsElements.Count == 0)
        {
            return new FixResult("RemoveRedundantAnchors", 0);
        }

        // Get phrase iteration times
        var phraseTimes = doc.Descendants("phraseIteration")
            .Select(pi => GetFloatAttr(pi, "time"))
            .ToHashSet();

        int removed = 0;

        foreach (var anchorsEl in anchorsElements)
        {
            var anchors = anchorsEl.Elements("anchor").ToList();
            var toRemove = new List<XElement>();

            // Each anchor is compared with its original neighbour in the list, not the last kept
            // one. A run of identical anchors therefore keeps only the first, apart from those at
            // phrase times.
            for (int i = 1; i < anchors.Count; i++)
            {
                var prev = anchors[i - 1];
                var curr = anchors[i];

                int prevFret = GetIntAttr(prev, "fret");
                float prevWidth = GetFloatAttr(prev, "width");
                int currFret = GetIntAttr(curr, "fret");
                float currWidth = GetFloatAttr(curr, "width");
                float currTime = GetFloatAttr(curr, "time");

                // If this anchor is at a phrase boundary, keep it
                bool isPhraseBoundary = phraseTimes.Contains(currTime);

                // Remove if same fret and width as previous (no change), and not at phrase boundary
                if (!isPhraseBoundary && prevFret == currFret && Math.Abs(prevWidth - currWidth) < 0.001f)
                {
                    toRemove.Add(curr);
                    removed++;
                }
            }

            foreach (var el in toRemove)
            {
                el.Remove();
            }

            // Update count (do this AFTER removal so count is correct)
            int newCount = anchorsEl.Elements("anchor").Count();
            anchorsEl.SetAttributeValue("count", newCount);
        }

        return new FixResult("RemoveRedundantAnchors", removed, $"Removed {removed} redundant anchors");
    }

    /// <summary>
    /// Fixes crowd event codes that have wrong casing.
    /// E0/E1/E2 are lowercased to e0/e1/e2.
    /// </summary>
    public static FixResult FixCrowdEvents(XDocument doc)
    {
        int fixed_ = 0;

        foreach (var evt in doc.Descendants("event"))
        {
            var code = evt.Attribute("code")?.Value;
            if (code == "E0" || code == "E1" || code == "E2")
            {
                evt.SetAttributeValue("code", code.ToLowerInvariant());
                fixed_++;
            }
        }

        return new FixResult("FixCrowdEvents", fixed_, $"Lowercased {fixed_} crowd events");
    }

    /// <summary>
    /// Adds base crowd events (e0, e1, e2) if they don't exist.
    /// e0 = 10% through, e1 = 40% through, e2 = 70% through (relative to the last beat).
    /// </summary>
    public static FixResult AddCrowdEvents(XDocument doc)
    {
        var eventsEl = doc.Descendants("events").FirstOrDefault();
        if (eventsEl == null) return new FixResult("AddCrowdEvents", 0);

        // Codes are lowercased before the lookup, so an existing "E1" still counts as present even
        // if FixCrowdEvents has not run.
        var existingCodes = doc.Descendants("event")
            .Select(e => e.Attribute("code")?.Value?.ToLowerInvariant())
            .Where(c => c != null)
            .ToHashSet();

        var beatTimes = doc.Descendants("ebeat").ToList();
        if (beatTimes.Count == 0) return new FixResult("AddCrowdEvents", 0);

        float lastTime = GetFloatAttr(beatTimes.Last(), "time");
        if (lastTime <= 0) return new FixResult("AddCrowdEvents", 0);

        int added = 0;
        var newCrowdEvents = new (string Code, float Position)[]
        {
            ("e0", 0.10f),
            ("e1", 0.40f),
            ("e2", 0.70f),
        };

        foreach (var (code, position) in newCrowdEvents)
        {
            if (!existingCodes.Contains(code))
            {
                // Times scale with the last beat's time. For a last beat at 200.0 s, e0 lands at
                // 20.000, e1 at 80.000 and e2 at 140.000.
                float eventTime = lastTime * position;
                eventsEl.Add(new XElement("event",
                    new XAttribute("time", eventTime.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)),
                    new XAttribute("code", code)));
                added++;
            }
        }

        // Re-count events
        if (added > 0)
        {
            // Snapshot the events before RemoveAll, then re-add them ordered by time, so the
            // appended crowd events end up in time order rather than at the end of the list.
            var eventList = new List<XElement>(eventsEl.Elements("event"));
            eventsEl.RemoveAll();
            // The count written here covers existing plus added events, because it is taken from
            // the snapshot after the new events were appended.
            eventsEl.SetAttributeValue("count", eventList.Count);
            foreach (var evt in eventList.OrderBy(e => GetFloatAttr(e, "time")))
            {
                eventsEl.Add(evt);
            }
        }

        return new FixResult("AddCrowdEvents", added, $"Added {added} crowd events");
    }

    /// <summary>
    /// Removes ebeat elements that occur after the song actually ends.
    /// </summary>
    public static FixResult RemoveExtraBeats(XDocument doc)
    {
        var ebeatsEl = doc.Descendants("ebeats").FirstOrDefault();
        if (ebeatsEl == null) return new FixResult("RemoveExtraBeats", 0);

        // A length of zero means no length attribute, no length element and no timed notes or
        // chords, so nothing is removed rather than every beat.
        float songLength = GetSongLength(doc);
        if (songLength <= 0) return new FixResult("RemoveExtraBeats", 0);

        // Use a small tolerance (0.1s) to avoid removing the last valid beat
        float tolerance = songLength + 0.1f;

        var beatsAfterEnd = ebeatsEl.Elements("ebeat")
            .Where(eb => GetFloatAttr(eb, "time") > tolerance)
            .ToList();

        int removed = beatsAfterEnd.Count;
        foreach (var beat in beatsAfterEnd)
        {
            beat.Remove();
        }

        if (removed > 0)
        {
            // Update count
            int newCount = ebeatsEl.Elements("ebeat").Count();
            ebeatsEl.SetAttributeValue("count", newCount);
        }

        return new FixResult("RemoveExtraBeats", removed, $"Removed {removed} extra beats past song end");
    }

    private static float GetSongLength(XDocument doc)
    {
        // Check the songLength attribute first
        var root = doc.Root;
        var attr = root?.Attribute("songLength");
        // The root attribute wins over a child element. An unparseable value falls through to the
        // next source rather than failing.
        if (attr != null && float.TryParse(attr.Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var val))
        {
            return val;
        }

        // Try the songLength element
        var element = root?.Element("songLength");
        if (element != null && float.TryParse(element.Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var val2))
        {
            return val2;
        }

        // Fallback: estimate from max note/chord time
        float maxTime = doc.Descendants("note")
            .Select(n => GetFloatAttr(n, "time") + GetFloatAttr(n, "sustain"))
            .DefaultIfEmpty(0)
            .Max();

        float maxChordTime = doc.Descendants("chord")
            .Select(c => GetFloatAttr(c, "time"))
            .DefaultIfEmpty(0)
            .Max();

        return Math.Max(maxTime, maxChordTime);
    }

    private static int GetIntAttr(XElement elem, string name)
    {
        var val = elem.Attribute(name)?.Value;
        // Missing or unparseable values read as 0, and every caller treats 0 as "not set". This
        // parse uses the current culture, unlike GetFloatAttr.
        return val != null && int.TryParse(val, out var result) ? result : 0;
    }

    private static float GetFloatAttr(XElement elem, string name)
    {
        var val = elem.Attribute(name)?.Value;
        // Invariant culture is used so "1.5" parses the same on every machine locale. Failures
        // read as 0.
        return val != null && float.TryParse(val, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result : 0;
    }

    [GeneratedRegex(@"[^a-zA-Z0-9 _#]")]
    private static partial Regex InvalidPhraseChars();
}
