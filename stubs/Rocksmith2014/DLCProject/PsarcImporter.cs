// Stand-in for Rocksmith2014.DLCProject.PsarcImporter: unpacks a song package into a folder and makes
// a project of it. Each arrangement manifest (".json") with its SNG or XML of the same name becomes an
// arrangement whose XML file is written to the folder: the package's own XML when it has one, else
// the SNG converted to XML. A vocals SNG with a custom font also gives the font's DDS and, next to it,
// its glyph definitions ("<name>.glyphs.xml"). Showlights XML, album art (DDS under
// gfxassets/album_art) and audio files (under audio/; the largest one not named "_preview" is the
// song, one named "_preview" the preview) are copied out. Names, key, year, volumes and tones come
// from the manifests, author and version from toolkit.version. The layout is that of PackageBuilder.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Conversion;
using Rocksmith2014.XML;
using Sng = Rocksmith2014.SNG;

namespace Rocksmith2014.DLCProject;

public static class PsarcImportTypes
{
    public sealed class PsarcImportResult
    {
        public PsarcImportResult(DLCProject generatedProject) => GeneratedProject = generatedProject;

        public DLCProject GeneratedProject { get; }
    }
}

public static class PsarcImporter
{
    private static readonly string[] AudioExtensions = [".wem", ".ogg", ".wav", ".mp3", ".flac"];

    /// <summary>Unpacks the package into <paramref name="targetDirectory"/> and returns the project made
    /// of it. <paramref name="progress"/> is called once for each arrangement imported.</summary>
    public static async Task<PsarcImportTypes.PsarcImportResult> import(
        FSharpFunc<Unit, Unit> progress, string psarcPath, string targetDirectory)
    {
        var platform = PlatformModule.fromPackageFileName(psarcPath);
        Directory.CreateDirectory(targetDirectory);
        await using var psarc = PSARC.PSARC.Read(
            new FileStream(psarcPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true));
        var names = psarc.Manifest.ToList();

        string? Find(string baseName, string extension) => names.FirstOrDefault(n =>
            n.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            && Path.GetFileNameWithoutExtension(n).Equals(baseName, StringComparison.OrdinalIgnoreCase));

        async Task<string> Extract(string entry)
        {
            string path = Path.Combine(targetDirectory, Path.GetFileName(entry));
            await using var data = await psarc.GetEntryStream(entry);
            await using var file = File.Create(path);
            await data.CopyToAsync(file);
            return path;
        }

        async Task<Sng.SNG?> ReadSng(string? entry)
        {
            if (entry == null) return null;
            await using var data = await psarc.GetEntryStream(entry);
            return await FSharpAsync.StartAsTask(Sng.SNGModule.fromStream(data, platform), null, null);
        }

        string toolkit = "";
        if (names.Contains("toolkit.version"))
        {
            await using var data = await psarc.GetEntryStream("toolkit.version");
            toolkit = await new StreamReader(data).ReadToEndAsync();
        }

        string? ToolkitValue(string key) =>
            Regex.Match(toolkit, $@"^{key}:[ \t]*(.*?)\r?$", RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : null;

        var arrangements = new List<Arrangement>();
        var manifests = new List<Attributes>();
        foreach (var entry in names.Where(n => n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            Attributes? attributes;
            await using (var data = await psarc.GetEntryStream(entry))
                attributes = (await ManifestModule.fromJsonStream(data)).Entries.Values.FirstOrDefault()?.Attributes;
            string baseName = Path.GetFileNameWithoutExtension(entry);
            string? sngEntry = Find(baseName, ".sng"), xmlEntry = Find(baseName, ".xml");
            if (attributes == null || (sngEntry == null && xmlEntry == null))
                continue;

            manifests.Add(attributes);
            var sng = await ReadSng(sngEntry);
            string xmlPath = Path.Combine(targetDirectory, baseName + ".xml");
            bool vocals = string.Equals(attributes.ArrangementName, "Vocals", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(attributes.ArrangementName, "JVocals", StringComparison.OrdinalIgnoreCase);
            if (xmlEntry != null)
                xmlPath = await Extract(xmlEntry);
            else if (vocals)
                SaveVocals(ConvertVocals.sngToXml(sng!), xmlPath);
            else
                ConvertInstrumental.sngToXml(FSharpOption<Attributes>.Some(attributes), sng!).Save(xmlPath);

            if (vocals)
            {
                FSharpOption<string> font = null;
                string fontEntry = sng?.SymbolsTextures.FirstOrDefault()?.Font.Replace('\\', '/').TrimStart('/') ?? "";
                string? packed = names.FirstOrDefault(n => n.Equals(fontEntry, StringComparison.OrdinalIgnoreCase));
                if (packed != null && !fontEntry.Equals(PackageBuilder.DefaultFont.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    string dds = await Extract(packed);
                    SaveGlyphs(ConvertVocals.extractGlyphData(sng!), Path.ChangeExtension(dds, null) + ".glyphs.xml");
                    font = FSharpOption<string>.Some(dds);
                }

                bool japanese = attributes.JapaneseVocal == true
                                || string.Equals(attributes.ArrangementName, "JVocals", StringComparison.OrdinalIgnoreCase);
                arrangements.Add(Arrangement.NewVocals(xmlPath, japanese, font, attributes.MasterID_RDV, PersistentId(attributes)));
            }
            else
            {
                arrangements.Add(Arrangement.NewInstrumental(ToInstrumental(attributes, baseName, xmlPath, sng)));
            }

            progress.Invoke(null!);
        }

        foreach (var entry in names.Where(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                                               && n.Contains("showlights", StringComparison.OrdinalIgnoreCase)))
            arrangements.Add(Arrangement.NewShowlights(await Extract(entry)));

        var art = new List<string>();
        foreach (var entry in names.Where(n => n.StartsWith("gfxassets/album_art/", StringComparison.OrdinalIgnoreCase)
                                               && n.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)))
            art.Add(await Extract(entry));

        var audio = new List<string>();
        foreach (var entry in names.Where(n => n.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
                                               && AudioExtensions.Contains(Path.GetExtension(n).ToLowerInvariant())))
            audio.Add(await Extract(entry));
        string song = audio.Where(a => !a.Contains("_preview", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => new FileInfo(a).Length).FirstOrDefault() ?? "";
        string preview = audio.FirstOrDefault(a => a.Contains("_preview", StringComparison.OrdinalIgnoreCase)) ?? song;

        var first = manifests.FirstOrDefault(m => m.ArrangementName != "Vocals") ?? manifests.FirstOrDefault()
                    ?? throw new InvalidDataException($"{Path.GetFileName(psarcPath)} has no arrangement manifests.");
        var tones = manifests.SelectMany(m => m.Tones ?? [])
            .Select(t => new Tone(
                Text(t.Other, "Key") ?? "", Text(t.Other, "Name") ?? "",
                double.TryParse(t.Volume, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0))
            .DistinctBy(t => t.Key);

        var project = new DLCProject(
            ToolkitValue("Package Version") ?? "1",
            ToolkitValue("Package Author") is { Length: > 0 } author ? FSharpOption<string>.Some(author) : null,
            first.DLCKey ?? "",
            new SortableString(first.ArtistName ?? "", first.ArtistNameSort ?? ""),
            Text(first.Other, "JapaneseArtistName") is { } jaArtist ? FSharpOption<string>.Some(jaArtist) : null,
            first.JapaneseSongName is { Length: > 0 } jaTitle ? FSharpOption<string>.Some(jaTitle) : null,
            new SortableString(first.SongName ?? "", first.SongNameSort ?? ""),
            new SortableString(first.AlbumName ?? "", first.AlbumNameSort ?? ""),
            first.SongYear ?? 0,
            art.FirstOrDefault(a => a.EndsWith("256.dds", StringComparison.OrdinalIgnoreCase)) ?? art.LastOrDefault() ?? "",
            new AudioFile(song, first.SongVolume ?? 0),
            first.SongLength is { } length ? FSharpOption<TimeSpan>.Some(TimeSpan.FromSeconds(length)) : null,
            new AudioFile(preview, first.PreviewVolume ?? 0),
            null,
            null,
            SetModule.Empty<string>(),
            ListModule.OfSeq(arrangements),
            ListModule.OfSeq(tones));
        return new PsarcImportTypes.PsarcImportResult(project);
    }

    private static Instrumental ToInstrumental(Attributes a, string baseName, string xmlPath, Sng.SNG? sng)
    {
        var props = a.ArrangementProperties?.Value;
        if (!Enum.TryParse(a.ArrangementName, true, out ArrangementName name))
            name = baseName.Contains("bass", StringComparison.OrdinalIgnoreCase) ? ArrangementName.Bass
                : baseName.Contains("rhythm", StringComparison.OrdinalIgnoreCase) ? ArrangementName.Rhythm
                : baseName.Contains("combo", StringComparison.OrdinalIgnoreCase) ? ArrangementName.Combo
                : ArrangementName.Lead;
        var routeMask = props != null ? (RouteMask)props.routeMask
            : name switch { ArrangementName.Bass => RouteMask.Bass, ArrangementName.Lead => RouteMask.Lead, _ => RouteMask.Rhythm };
        var priority = props == null || props.represent == 1 ? ArrangementPriority.Main
            : props.bonusArr == 1 ? ArrangementPriority.Bonus
            : ArrangementPriority.Alternative;

        // The scroll speed is the dynamic visual density at the arrangement's top level.
        var density = a.DynamicVisualDensity;
        double scrollSpeed = density is { Length: > 0 }
            ? Math.Round(density[Math.Clamp(a.MaxPhraseDifficulty ?? 0, 0, density.Length - 1)], 1)
            : 1.3;
        var tones = PackageBuilder.ToneKeys.Select(k => Text(a.Other, k)).ToList();

        return new Instrumental(
            ArrangementId.NewArrangementId(Guid.NewGuid()),
            xmlPath,
            name,
            routeMask,
            priority,
            scrollSpeed,
            props?.bassPick == 1,
            a.Tuning?.Value?.ToArray() ?? sng?.MetaData.Tuning.ToArray() ?? new short[6],
            Math.Round(440.0 * Math.Pow(2, (a.CentOffset ?? 0) / 1200), 2),
            tones[0] ?? "",
            ListModule.OfSeq(tones.Skip(1).Where(t => !string.IsNullOrEmpty(t)).Select(t => t!)),
            null,
            null,
            a.MasterID_RDV,
            PersistentId(a));
    }

    private static Guid PersistentId(Attributes a) =>
        Guid.TryParse(a.PersistentID, out var id) ? id : Guid.NewGuid();

    /// <summary>A string held among the properties a manifest type does not name; null if absent.</summary>
    private static string? Text(Dictionary<string, JsonElement>? other, string key) =>
        other != null && other.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static void SaveVocals(Vocals vocals, string path) =>
        new XElement("vocals", new XAttribute("count", vocals.Count), vocals.Select(v => new XElement("vocal",
            new XAttribute("time", XmlText.Sec(v.Time)), new XAttribute("note", v.Note),
            new XAttribute("length", XmlText.Sec(v.Length)), new XAttribute("lyric", v.Lyric)))).Save(path);

    private static void SaveGlyphs(GlyphDefinitions glyphs, string path) =>
        new XElement("GlyphDefinitions",
            new XAttribute("TextureWidth", glyphs.TextureWidth), new XAttribute("TextureHeight", glyphs.TextureHeight),
            new XElement("Glyphs", (glyphs.Glyphs ?? []).Select(g => new XElement("GlyphDefinition",
                new XAttribute("Symbol", g.Symbol),
                new XAttribute("InnerXMin", g.InnerXMin), new XAttribute("InnerXMax", g.InnerXMax),
                new XAttribute("InnerYMin", g.InnerYMin), new XAttribute("InnerYMax", g.InnerYMax),
                new XAttribute("OuterXMin", g.OuterXMin), new XAttribute("OuterXMax", g.OuterXMax),
                new XAttribute("OuterYMin", g.OuterYMin), new XAttribute("OuterYMax", g.OuterYMax))))).Save(path);
}
