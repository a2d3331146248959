/*
 * Reads an older XML song collection file and converts each entry into a Song with its Arrangement
 * list, for migration. ReadSongCollection loads the whole document with DTD processing prohibited.
 * It takes SongData descendants as entries, or else every child of the root, and converts each one
 * through ConvertSongDataToSong, which reads child elements with GetElementValue and the
 * culture-tolerant Parse helpers. A failing entry or arrangement is logged and skipped, while a
 * failure to load the file returns null. CountSongs streams the file with the same entry rule to
 * give a count without building entities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Migration;

/// <summary>
/// Reads a V2 OBVERA songsInfo.xml file and converts entries into SongData v3 entities.
/// </summary>
public class XmlSongCollectionReader
{
    /// <summary>
    /// Receives warnings for missing files and skipped entries, errors for load failures, and the
    /// final read summary.
    /// </summary>
    private readonly ILoggingService _logger;

    public XmlSongCollectionReader(ILoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Read a V2 songsInfo.xml and return converted SongData v3 entities.
    /// </summary>
    public List<Song>? ReadSongCollection(string xmlPath)
    {
        // Null comes back here and on any load failure, while a readable file with no usable
        // entries yields an empty list.
        if (!File.Exists(xmlPath))
        {
            _logger.Log(LogLevel.Warning, $"Old song collection file not found: {xmlPath}");
            return null;
        }

        try
        {
            // With DtdProcessing.Prohibit, a file containing a DOCTYPE makes the reader throw,
            // which the outer catch turns into a null result.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            };

            using (var reader = System.Xml.XmlReader.Create(xmlPath, settings))
            {
                // The whole document is held in memory, unlike CountSongs, which streams it.
                var doc = XDocument.Load(reader);
                var root = doc.Root;
                if (root == null)
                {
                    _logger.Log(LogLevel.Warning, "Old song collection XML has no root element.");
                    return null;
                }

                // Prefer <SongData> descendants; otherwise treat each child of the root as an entry.
                var songElements = root.Descendants("SongData").ToList();
                // Example: a root holding only <Song> children and no SongData anywhere falls back
                // so that each <Song> becomes an entry.
                if (songElements.Count == 0)
                {
                    // In the fallback, every direct child of the root is an entry whatever its
                    // name, so non-song children that lack both Artist and Title come back null
                    // and are counted as skipped.
                    songElements = root.Elements().ToList();
                }

                var songs = new List<Song>();
                // Counts both entries that convert to null and entries whose conversion threw.
                var skipped = 0;
                foreach (var songElement in songElements)
                {
                    try
                    {
                        // The per-entry try keeps one malformed entry from discarding the songs
                        // already converted.
                        var song = ConvertSongDataToSong(songElement);
                        if (song != null)
                        {
                            songs.Add(song);
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        _logger.Log(LogLevel.Warning, $"Skipped song entry during migration: {ex.Message}");
                    }
                }

                _logger.Log(LogLevel.Information, $"Read {songs.Count} songs from old OBVERA songsInfo.xml ({skipped} skipped)");
                return songs;
            }
        }
        catch (Exception ex)
        {
            // Any exception from creating the reader or loading the document discards all results.
            _logger.Log(LogLevel.Error, $"Failed to read old song collection XML: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Count song entries in the old songsInfo.xml for progress display.
    /// </summary>
    public int CountSongs(string xmlPath)
    {
        // A missing file and an unreadable file both report 0, the same as an empty collection.
        if (!File.Exists(xmlPath)) return 0;

        try
        {
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            };

            using (var reader = System.Xml.XmlReader.Create(xmlPath, settings))
            {
                // Both candidate counts are gathered in one pass, and the choice between them is
                // made only after the whole file is read.
                var count = 0;
                var topLevelCount = 0;
                var foundSongData = false;

                while (reader.Read())
                {
                    // Depth 0 is the root element, excluded just as Descendants excludes the root
                    // in ReadSongCollection.
                    if (reader.NodeType != System.Xml.XmlNodeType.Element || reader.Depth == 0)
                    {
                        continue;
                    }

                    // Depth-1 elements are the root's direct children, matching the
                    // root.Elements() fallback.
                    if (reader.Depth == 1)
                    {
                        topLevelCount++;
                    }

                    // SongData is counted at any depth below the root, matching
                    // root.Descendants("SongData").
                    if (reader.Name == "SongData")
                    {
                        foundSongData = true;
                        count++;
                    }
                }

                // Example: three SongData elements nested under two top-level children give 3, and
                // a file with five top-level children and no SongData gives 5.
                return foundSongData ? count : topLevelCount;
            }
        }
        catch
        {
            // Any read error, such as malformed XML or a DOCTYPE, yields 0.
            return 0;
        }
    }

    /// <summary>
    /// Returns null when both Artist and Title are missing or empty, and lets exceptions from the
    /// calls below propagate to the per-entry catch in ReadSongCollection.
    /// </summary>
    private Song? ConvertSongDataToSong(XElement element)
    {
        var artist = GetElementValue(element, "Artist");
        var title = GetElementValue(element, "Title");
        var album = GetElementValue(element, "Album");

        if (string.IsNullOrEmpty(artist) && string.IsNullOrEmpty(title))
        {
            return null;
        }

        // A missing sort element falls back to the display value, but a present empty element such
        // as <ArtistSort/> yields "" because its Value is empty, not null.
        var artistSort = GetElementValue(element, "ArtistSort") ?? artist ?? "";
        var titleSort = GetElementValue(element, "TitleSort") ?? title ?? "";
        var albumSort = GetElementValue(element, "AlbumSort") ?? album ?? "";
        var filePath = GetElementValue(element, "FilePath") ?? "";

        // The stored key goes through StringValidator.dlcKey, and only an empty result triggers
        // deriving a key from the path or names.
        var dlcKey = Rocksmith2014.DLCProject.StringValidator.dlcKey(GetElementValue(element, "DLCKey") ?? "");
        if (string.IsNullOrEmpty(dlcKey))
        {
            dlcKey = GenerateDlcKey(artist, title, filePath);
        }

        // FileDate is parsed once: the Song's FileDate falls back to DateTime.MinValue, while
        // DateAdded keeps null when the date is absent or unparseable.
        var fileDate = ParseDateTime(GetElementValue(element, "FileDate"));
        var songYearNullable = ParseInt(GetElementValue(element, "SongYear"));

        // AudioFile is always left empty here, and FileName is "" when FilePath is empty.
        var song = new Song
        {
            DlcKey = dlcKey,
            ArtistName = new NameSortPair(artist ?? "", artistSort),
            Title = new NameSortPair(title ?? "", titleSort),
            AlbumName = new NameSortPair(album ?? "", albumSort),
            Year = songYearNullable ?? 0,
            AudioFile = "",
            FileName = Path.GetFileName(filePath),
            FilePath = filePath,
            FileSize = ParseInt(GetElementValue(element, "FileSize")) ?? 0,
            FileDate = fileDate ?? DateTime.MinValue,
            DateAdded = fileDate,
            ToolkitVersion = GetElementValue(element, "ToolkitVersion"),
            PackageAuthor = GetElementValue(element, "PackageAuthor") ?? "",
            AudioCache = GetElementValue(element, "AudioCache") ?? "",
            Status = ParseEnum<SongDataStatus>(GetElementValue(element, "Status")),
            Tagged = ParseEnum<SongTaggerStatus>(GetElementValue(element, "Tagged")),
            RepairStatus = ParseEnum<RepairStatus>(GetElementValue(element, "RepairStatus")),
            Version = ParseFloat(GetElementValue(element, "PackageVersion")),
            Arrangements = ConvertArrangements(element),
        };

        // The status read from XML is overridden by the current disk state, and an empty path also
        // counts as not found.
        if (!File.Exists(filePath))
        {
            song.Status = SongDataStatus.NotFound;
        }

        var ignitionIdStr = GetElementValue(element, "IgnitionId");
        // This int.TryParse overload uses the current culture, and when parsing fails IgnitionId
        // is left at whatever the Song initializer gives it.
        if (!string.IsNullOrEmpty(ignitionIdStr) && int.TryParse(ignitionIdStr, out var ignitionIdVal))
        {
            song.IgnitionId = ignitionIdVal;
        }

        song.IgnitionVersion = GetElementValue(element, "IgnitionVersion");

        return song;
    }

    /// <summary>
    /// The Arrangements container is preferred over Arrangements2D, and only direct Arrangement
    /// children of it are read.
    /// </summary>
    private List<Arrangement> ConvertArrangements(XElement songElement)
    {
        var arrangements = new List<Arrangement>();

        // Old format may use Arrangements2D or Arrangements container.
        var arrangementsContainer = songElement.Element("Arrangements") ?? songElement.Element("Arrangements2D");
        if (arrangementsContainer == null) return arrangements;

        var arrangementElements = arrangementsContainer.Elements("Arrangement");
        foreach (var element in arrangementElements)
        {
            // A failing arrangement is logged and dropped while the others and the song itself are
            // kept.
            try
            {
                // The numeric fields stay null when missing or unparseable, unlike the song-level
                // Year and FileSize, which default to 0.
                var arrangement = new Arrangement
                {
                    PersistentId = GetElementValue(element, "PersistentId") ?? "",
                    ArrangementName = GetElementValue(element, "ArrangementName") ?? "",
                    Tuning = GetElementValue(element, "Tuning") ?? "",
                    ToneBase = GetElementValue(element, "ToneBase") ?? "",
                    Tones = GetElementValue(element, "Tones") ?? "",
                    ChordNamesCounts = GetElementValue(element, "ChordNamesCounts") ?? "",
                    CapoFret = ParseInt(GetElementValue(element, "CapoFret")),
                    DdMax = ParseInt(GetElementValue(element, "DdMax")),
                    ScrollSpeed = ParseFloat(GetElementValue(element, "ScrollSpeed")),
                    TuningPitch = ParseDouble(GetElementValue(element, "TuningPitch")),
                    TonesCount = ParseInt(GetElementValue(element, "TonesCount")),
                    SectionsCount = ParseInt(GetElementValue(element, "SectionsCount")),
                    SongDifficulty = ParseDouble(GetElementValue(element, "SongDifficulty")),
                    NoteCount = ParseInt(GetElementValue(element, "NoteCount")),
                    ChordCount = ParseInt(GetElementValue(element, "ChordCount")),
                    BendCount = ParseInt(GetElementValue(element, "BendCount")),
                    HammerOnCount = ParseInt(GetElementValue(element, "HammerOnCount")),
                    HarmonicCount = ParseInt(GetElementValue(element, "HarmonicCount")),
                    HarmonicPinchCount = ParseInt(GetElementValue(element, "HarmonicPinchCount")),
                    HighestFretUsed = ParseInt(GetElementValue(element, "HighestFretUsed")),
                    SlideCount = ParseInt(GetElementValue(element, "SlideCount")),
                    SustainCount = ParseInt(GetElementValue(element, "SustainCount")),
                    TapCount = ParseInt(GetElementValue(element, "TapCount")),
                    TremoloCount = ParseInt(GetElementValue(element, "TremoloCount")),
                    VibratoCount = ParseInt(GetElementValue(element, "VibratoCount")),
                    BassPick = ParseInt(GetElementValue(element, "BassPick")),
                    BonusArr = ParseInt(GetElementValue(element, "BonusArr")),
                    Represent = ParseInt(GetElementValue(element, "Represent")),
                };
                arrangements.Add(arrangement);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, $"Skipped arrangement during migration: {ex.Message}");
            }
        }

        return arrangements;
    }

    /// <summary>
    /// Example: "C:\dlc\MySong_v1_p.psarc" gives "MySong_v1_p" without its extension, and the _p
    /// suffix is then trimmed to give "MySong_v1".
    /// </summary>
    private static string GenerateDlcKey(string? artist, string? title, string filePath)
    {
        // Derive the key from the package filename, without its platform suffix.
        if (!string.IsNullOrEmpty(filePath))
        {
            var filename = Path.GetFileNameWithoutExtension(filePath);
            // These substrings are removed wherever they occur, so "Foo_p.disabled.psarc" becomes
            // "Foo_p.disabled" and then "Foo".
            filename = filename.Replace("_p.disabled", "").Replace("_m.disabled", "");
            if (filename.EndsWith("_p", StringComparison.Ordinal) || filename.EndsWith("_m", StringComparison.Ordinal))
            {
                // Drops the last two characters, the underscore and the platform letter.
                filename = filename[..^2];
            }
            if (!string.IsNullOrEmpty(filename))
            {
                return filename;
            }
        }

        // Example: artist "AC/DC" and title "Back In Black" give "acdc_backinblack".
        var artistKey = SanitizeForKey(artist);
        var titleKey = SanitizeForKey(title);
        var willReturn = artistKey + "_" + titleKey;
        return string.IsNullOrWhiteSpace(willReturn) ? "unknown" : willReturn;
    }

    /// <summary>
    /// char.IsLetterOrDigit is Unicode-aware, so accented letters survive while spaces and
    /// punctuation other than '_' are removed.
    /// </summary>
    private static string SanitizeForKey(string? input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        return new string(input.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// A missing element gives null and an empty one gives "", and Value joins the text of all
    /// nested descendants.
    /// </summary>
    private static string? GetElementValue(XElement parent, string elementName)
    {
        var element = parent.Element(elementName);
        return element?.Value;
    }

    /// <summary>
    /// The invariant culture is tried first so that files written with invariant formatting parse
    /// the same on any machine, and the current culture is only a fallback.
    /// </summary>
    private static int? ParseInt(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }

        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out result) ? result : null;
    }

    /// <summary>
    /// Example: "3,5" fails under the invariant culture because NumberStyles.Float does not allow
    /// group separators, but it parses as 3.5 where the current culture uses a comma as the decimal
    /// separator.
    /// </summary>
    private static float? ParseFloat(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }

        return float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out result) ? result : null;
    }

    private static double? ParseDouble(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }

        return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out result) ? result : null;
    }

    /// <summary>
    /// DateTime.TryParse here uses the current culture only, and unparseable text gives null.
    /// </summary>
    private static DateTime? ParseDateTime(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return DateTime.TryParse(value, out var result) ? result : null;
    }

    /// <summary>
    /// Matching ignores case, unknown names give the enum's default value, and numeric text is
    /// accepted as the underlying value.
    /// </summary>
    private static T ParseEnum<T>(string? value) where T : struct, Enum
    {
        if (string.IsNullOrEmpty(value)) return default;
        return Enum.TryParse<T>(value, ignoreCase: true, out var result) ? result : default;
    }
}
