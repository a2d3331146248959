// Stand-in for Rocksmith2014.DLCProject.PackageBuilder: builds a song package (PSARC) from a project.
// For each platform it writes "<base>_p.psarc" (PC) or "<base>_m.psarc" (Mac) holding, with KEY the
// DLC key in lower case and NAME the arrangement's file name (lead, lead2, rhythm, bass, vocals,
// jvocals, ...):
//   appid.appid, toolkit.version (builder version, author, project version),
//   gamexblocks/nsongs/KEY.xblock (one entity per arrangement), KEY_aggregategraph.nt (every file),
//   gfxassets/album_art/album_KEY_64|128|256.dds, manifests/songs_dlc_KEY/songs_dlc_KEY.hsan (header),
//   manifests/songs_dlc_KEY/KEY_NAME.json, songs/bin/generic|macos/KEY_NAME.sng (the stand-in SNG form),
//   songs/arr/KEY_showlights.xml, assets/ui/lyrics/KEY/lyrics_KEY.dds (a custom lyrics font), and the
//   audio files as they are given: audio/windows|mac/song_KEY.EXT and song_KEY_preview.EXT.
// No audio is converted and no soundbank is written. Album art is packed as DDS: a file named
// "<name>_64|128|256.dds" brings its siblings of the other sizes, any other DDS is used for all three
// sizes, and art in another format is not packed. A manifest's scroll speed is its dynamic visual
// density, the same at every level; tone keys and names sit in "Tone_Base", "Tone_A".."Tone_D" and the
// tones' "Key" and "Name".
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Conversion;
using Rocksmith2014.DD;
using Rocksmith2014.DD.Types;
using Rocksmith2014.PSARC;
using Rocksmith2014.XML;
using Rocksmith2014.XML.Processing;
using ManifestPhrase = Rocksmith2014.Common.Manifest.Phrase;
using ManifestPhraseIteration = Rocksmith2014.Common.Manifest.PhraseIteration;
using ManifestProperties = Rocksmith2014.Common.Manifest.ArrangementProperties;
using Sng = Rocksmith2014.SNG;
using XmlProperties = Rocksmith2014.XML.ArrangementProperties;

namespace Rocksmith2014.DLCProject;

public static class PackageBuilder
{
    /// <summary>The path of the packages to build, without the platform suffix and extension.</summary>
    public sealed class TargetPathType
    {
        private TargetPathType(string item) => Item = item;

        public string Item { get; }

        public int Tag => 0;

        public bool IsWithoutPlatformOrExtension => true;

        public static TargetPathType NewWithoutPlatformOrExtension(string item) => new(item);
    }

    /// <summary>With this, every arrangement gets new ids before the build, and the arrangements with
    /// their new ids are handed to PostNewIds so the project can keep them.</summary>
    public sealed class IdResetConfig
    {
        public IdResetConfig(FSharpFunc<FSharpList<Arrangement>, Unit> postNewIds) => PostNewIds = postNewIds;

        public FSharpFunc<FSharpList<Arrangement>, Unit> PostNewIds { get; }
    }

    public sealed class BuildConfig
    {
        public BuildConfig(
            FSharpList<Platform> platforms, string builderVersion, string author, Common.AppId appId, bool generateDD,
            bool forcePhraseCreation, GeneratorConfig ddConfig, bool applyImprovements, bool saveDebugFiles,
            FSharpAsync<Unit> audioConversionTask, FSharpOption<IdResetConfig> idResetConfig,
            FSharpOption<IProgress<double>> progressReporter)
        {
            Platforms = platforms;
            BuilderVersion = builderVersion;
            Author = author;
            AppId = appId;
            GenerateDD = generateDD;
            ForcePhraseCreation = forcePhraseCreation;
            DDConfig = ddConfig;
            ApplyImprovements = applyImprovements;
            SaveDebugFiles = saveDebugFiles;
            AudioConversionTask = audioConversionTask;
            IdResetConfig = idResetConfig;
            ProgressReporter = progressReporter;
        }

        public FSharpList<Platform> Platforms { get; }
        public string BuilderVersion { get; }
        public string Author { get; }
        public Common.AppId AppId { get; }
        /// <summary>Generate difficulty levels for arrangements that have one level.</summary>
        public bool GenerateDD { get; }
        /// <summary>Replace the phrases of arrangements that have one level with generated ones.</summary>
        public bool ForcePhraseCreation { get; }
        public GeneratorConfig DDConfig { get; }
        /// <summary>Sort each level's content by time and drop notes repeated at the same time and string.</summary>
        public bool ApplyImprovements { get; }
        /// <summary>Save each arrangement as built next to its XML file as "&lt;name&gt;_debug.xml".</summary>
        public bool SaveDebugFiles { get; }
        /// <summary>Run to its end before anything is packed.</summary>
        public FSharpAsync<Unit> AudioConversionTask { get; }
        public FSharpOption<IdResetConfig> IdResetConfig { get; }
        public FSharpOption<IProgress<double>> ProgressReporter { get; }
    }

    internal const string DefaultFont = @"assets\ui\lyrics\lyrics.dds";
    internal static readonly string[] ToneKeys = ["Tone_Base", "Tone_A", "Tone_B", "Tone_C", "Tone_D"];

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>One arrangement as built: its file name, manifest attributes and SNG (none for showlights).</summary>
    private sealed record Part(string Name, Arrangement Source, Attributes? Attributes, Sng.SNG? Sng);

    /// <summary>
    /// Builds one package per platform of the configuration from the project, and returns the package
    /// paths and, for each instrumental arrangement, what the build changed in it.
    /// </summary>
    public static FSharpAsync<Tuple<string[], FSharpMap<ArrangementId, FSharpList<string>>>> buildPackages(
        TargetPathType targetPath, BuildConfig config, DLCProject project)
    {
        var async = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return async.Bind(FSharpAsync.CancellationToken,
            FSharpFunc<CancellationToken, FSharpAsync<Tuple<string[], FSharpMap<ArrangementId, FSharpList<string>>>>>.FromConverter(
                ct => FSharpAsync.AwaitTask(BuildAsync(targetPath.Item, config, project, ct))));
    }

    private static async Task<Tuple<string[], FSharpMap<ArrangementId, FSharpList<string>>>> BuildAsync(
        string basePath, BuildConfig config, DLCProject project, CancellationToken ct)
    {
        await FSharpAsync.StartAsTask(config.AudioConversionTask, null, FSharpOption<CancellationToken>.Some(ct));
        var progress = config.ProgressReporter?.Value;

        var arrangements = project.Arrangements.ToList();
        if (config.IdResetConfig != null)
        {
            arrangements = arrangements.Select(ArrangementModule.generateIds).ToList();
            config.IdResetConfig.Value.PostNewIds.Invoke(ListModule.OfSeq(arrangements));
        }

        string key = project.DLCKey.ToLowerInvariant();
        var names = new Dictionary<string, int>();
        string NameOf(string name) =>
            (names[name] = names.GetValueOrDefault(name) + 1) == 1 ? name : name + names[name];

        var changes = new List<Tuple<ArrangementId, FSharpList<string>>>();
        var parts = new List<Part>();
        int steps = arrangements.Count + config.Platforms.Length, step = 0;
        foreach (var arrangement in arrangements)
        {
            ct.ThrowIfCancellationRequested();
            if (arrangement is Arrangement.Instrumental { Item: var inst })
            {
                var done = new List<string>();
                var arr = Prepare(inst, config, done);
                var sng = ConvertInstrumental.xmlToSng(arr);
                int partition = parts.Count(p => p.Attributes?.ArrangementName == inst.Name.ToString()) + 1;
                parts.Add(new Part(NameOf(inst.Name.ToString().ToLowerInvariant()), arrangement,
                    InstrumentalAttributes(project, inst, arr, sng, partition), sng));
                changes.Add(Tuple.Create(inst.Id, ListModule.OfSeq(done)));
            }
            else if (arrangement is Arrangement.Vocals vocals)
            {
                float songLength = parts.Where(p => p.Sng != null).Select(p => p.Sng!.MetaData.SongLength).DefaultIfEmpty(0).Max();
                var sng = VocalsSng(vocals, key, songLength);
                var attributes = SongAttributes(project, vocals.PersistentId, vocals.MasterId, "Vocals", sng.MetaData.SongLength);
                attributes.JapaneseVocal = vocals.Japanese;
                parts.Add(new Part(NameOf(vocals.Japanese ? "jvocals" : "vocals"), arrangement, attributes, sng));
            }
            else
            {
                parts.Add(new Part(NameOf("showlights"), arrangement, null, null));
            }

            progress?.Report((double)++step / steps);
        }

        var paths = new List<string>();
        foreach (var platform in config.Platforms)
        {
            ct.ThrowIfCancellationRequested();
            var entries = await MakeEntries(project, config, platform, key, parts);
            string path = basePath + (platform.IsMac ? "_m" : "_p") + ".psarc";
            try
            {
                await PSARC.PSARC.Create(new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None),
                    ListModule.OfSeq(entries));
            }
            finally
            {
                foreach (var entry in entries) entry.Data.Dispose();
            }

            paths.Add(path);
            progress?.Report((double)++step / steps);
        }

        return Tuple.Create(paths.ToArray(), MapModule.OfSeq(changes));
    }

    /// <summary>Loads an instrumental's XML and readies it for the game: improvements, phrases, DD,
    /// the project's tuning and pitch. Notes what it changed in <paramref name="done"/>.</summary>
    private static InstrumentalArrangement Prepare(Instrumental inst, BuildConfig config, List<string> done)
    {
        var arr = InstrumentalArrangement.Load(inst.XmlPath);
        if (config.ApplyImprovements)
        {
            int removed = 0;
            foreach (var level in arr.Levels)
            {
                var seen = new HashSet<(int, sbyte)>();
                removed += level.Notes.RemoveAll(n => !seen.Add((n.Time, n.Str)));
                level.Sort();
            }

            done.Add(removed > 0 ? $"Improvements applied: {removed} repeated note(s) removed" : "Improvements applied");
        }

        bool flat = arr.Levels.Count <= 1;
        if ((config.ForcePhraseCreation && flat) || (config.GenerateDD && flat && arr.PhraseIterations.Count == 0))
        {
            PhraseGenerator.generate(arr);
            done.Add("Phrases generated");
        }

        if (config.GenerateDD && flat)
        {
            Generator.generateForArrangement(config.DDConfig, arr);
            done.Add("Dynamic difficulty generated");
        }

        arr.MetaData.Tuning = Enumerable.Range(0, 6).Select(i => inst.Tuning.ElementAtOrDefault(i)).ToArray();
        arr.MetaData.CentOffset = CentOffset(inst.TuningPitch);
        if (config.SaveDebugFiles)
            arr.Save(Path.ChangeExtension(inst.XmlPath, null) + "_debug.xml");
        return arr;
    }

    /// <summary>The cents from A440 of a tuning pitch.</summary>
    private static double CentOffset(double pitch) => pitch > 0 ? Math.Round(1200 * Math.Log2(pitch / 440.0), 3) : 0;

    /// <summary>The attributes every arrangement manifest shares: names, ids, song length and volumes.</summary>
    private static Attributes SongAttributes(DLCProject p, Guid persistentId, int masterId, string arrangementName, float songLength)
    {
        var attributes = new Attributes
        {
            AlbumName = p.AlbumName.Value,
            AlbumNameSort = p.AlbumName.SortValue,
            ArtistName = p.ArtistName.Value,
            ArtistNameSort = p.ArtistName.SortValue,
            SongName = p.Title.Value,
            SongNameSort = p.Title.SortValue,
            JapaneseSongName = p.JapaneseTitle?.Value,
            SongYear = p.Year,
            DLCKey = p.DLCKey,
            ArrangementName = arrangementName,
            PersistentID = persistentId.ToString("N").ToUpperInvariant(),
            MasterID_RDV = masterId,
            SongLength = songLength,
            SongVolume = (float)p.AudioFile.Volume,
            PreviewVolume = (float)p.AudioPreviewFile.Volume,
            Other = []
        };
        if (p.JapaneseArtistName != null)
            attributes.Other["JapaneseArtistName"] = JsonSerializer.SerializeToElement(p.JapaneseArtistName.Value);
        return attributes;
    }

    private static Attributes InstrumentalAttributes(
        DLCProject project, Instrumental inst, InstrumentalArrangement arr, Sng.SNG sng, int partition)
    {
        var a = SongAttributes(project, inst.PersistentId, inst.MasterId, inst.Name.ToString(), sng.MetaData.SongLength);
        var md = arr.MetaData;
        a.ArrangementProperties = FSharpOption<ManifestProperties>.Some(Properties(inst, md.ArrangementProperties));
        a.Tuning = FSharpOption<Tuning>.Some(Tuning.FromArray(inst.Tuning));
        a.CentOffset = md.CentOffset;
        a.CapoFret = md.Capo;
        a.SongAverageTempo = md.AverageTempo > 0 ? md.AverageTempo : AverageTempo(arr);
        a.SongPartition = partition;
        a.MaxPhraseDifficulty = Math.Max(0, sng.Levels.Length - 1);
        a.Phrases = sng.Phrases.Select(p => new ManifestPhrase((sbyte)p.MaxDifficulty, p.Name, p.IterationCount)).ToArray();
        a.PhraseIterations = sng.PhraseIterations.Select(pi =>
        {
            var phrase = pi.PhraseId >= 0 && pi.PhraseId < sng.Phrases.Length ? sng.Phrases[pi.PhraseId] : null;
            return new ManifestPhraseIteration(pi.PhraseId, phrase?.MaxDifficulty ?? 0, phrase?.Name ?? "", pi.StartTime, pi.EndTime);
        }).ToArray();

        var counts = sng.NoteCounts;
        int hard = Math.Max(1, counts.Hard);
        a.NotesEasy = counts.Easy;
        a.NotesMedium = counts.Medium;
        a.NotesHard = counts.Hard;
        a.EasyMastery = Math.Round((double)counts.Easy / hard, 9);
        a.MediumMastery = Math.Round((double)counts.Medium / hard, 9);
        a.Score_MaxNotes = counts.Hard;
        a.Score_PNV = 100000f / hard;
        a.TargetScore = 100000;
        a.DNA_Solo = DnaTime(sng, 1);
        a.DNA_Riffs = DnaTime(sng, 2);
        a.DNA_Chords = DnaTime(sng, 3);
        a.DynamicVisualDensity = Enumerable.Repeat((float)inst.ScrollSpeed, 20).ToArray();

        var keys = new[] { inst.BaseTone }.Concat(inst.Tones).ToList();
        a.Tones = project.Tones.Where(t => keys.Contains(t.Key)).Select(t => new ToneDto
        {
            Volume = t.Volume.ToString("0.000", CultureInfo.InvariantCulture),
            MacVolume = t.Volume.ToString("0.000", CultureInfo.InvariantCulture),
            Other = new()
            {
                ["Key"] = JsonSerializer.SerializeToElement(t.Key),
                ["Name"] = JsonSerializer.SerializeToElement(t.Name)
            }
        }).ToArray();
        for (int i = 0; i < ToneKeys.Length && i < keys.Count; i++)
            a.Other[ToneKeys[i]] = JsonSerializer.SerializeToElement(keys[i] ?? "");
        return a;
    }

    /// <summary>The XML's arrangement properties with the project's priority, path, bass picking,
    /// tuning and overrides written over them.</summary>
    private static ManifestProperties Properties(Instrumental inst, XmlProperties xml)
    {
        var v = (byte[])xml.Values.Clone();
        void Set(string name, bool value) => v[Array.IndexOf(XmlProperties.Names, name)] = value ? (byte)1 : (byte)0;
        Set("represent", inst.Priority == ArrangementPriority.Main);
        Set("bonusArr", inst.Priority == ArrangementPriority.Bonus);
        Set("standardTuning", inst.Tuning.All(t => t == 0));
        Set("bassPick", inst.BassPicked);
        Set("pathLead", inst.RouteMask == RouteMask.Lead);
        Set("pathRhythm", inst.RouteMask == RouteMask.Rhythm);
        Set("pathBass", inst.RouteMask == RouteMask.Bass);
        v[Array.IndexOf(XmlProperties.Names, "routeMask")] = (byte)inst.RouteMask;
        if (inst.ArrangementProperties != null)
        {
            var flags = inst.ArrangementProperties.Value;
            Set("barreChords", flags.HasFlag(ArrangementPropertiesOverride.ArrPropFlags.BarreChords));
            Set("doubleStops", flags.HasFlag(ArrangementPropertiesOverride.ArrPropFlags.DoubleStops));
            Set("palmMutes", flags.HasFlag(ArrangementPropertiesOverride.ArrPropFlags.PalmMutes));
            Set("fifthsAndOctaves", flags.HasFlag(ArrangementPropertiesOverride.ArrPropFlags.FifthsAndOctaves));
            Set("syncopation", flags.HasFlag(ArrangementPropertiesOverride.ArrPropFlags.Syncopation));
        }

        return new ManifestProperties(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11],
            v[12], v[13], v[14], v[15], v[16], v[17], v[18], v[19], v[20], v[21], v[22], v[23], v[24], v[25],
            v[26], v[27], v[28], v[29], v[30], v[31]);
    }

    /// <summary>Beats per minute over the beats of the arrangement; 0 with fewer than two beats.</summary>
    private static float AverageTempo(InstrumentalArrangement arr)
    {
        var beats = arr.Ebeats;
        if (beats.Count < 2 || beats[^1].Time <= beats[0].Time) return 0;
        return (float)Math.Round(60000.0 * (beats.Count - 1) / (beats[^1].Time - beats[0].Time), 3);
    }

    /// <summary>Seconds spent in a DNA state: from each marker of the state to the next marker.</summary>
    private static double DnaTime(Sng.SNG sng, int dnaId)
    {
        double sum = 0;
        for (int i = 0; i < sng.DNAs.Length; i++)
        {
            if (sng.DNAs[i].DnaId != dnaId) continue;
            float end = i + 1 < sng.DNAs.Length ? sng.DNAs[i + 1].Time : sng.MetaData.SongLength;
            sum += Math.Max(0, end - sng.DNAs[i].Time);
        }

        return Math.Round(sum, 3);
    }

    /// <summary>The SNG of a vocals arrangement, with the glyphs of its custom font if it has one.</summary>
    private static Sng.SNG VocalsSng(Arrangement.Vocals arrangement, string key, float songLength)
    {
        var vocals = Vocals.Load(arrangement.XmlPath);
        GlyphDefinitions? glyphs = arrangement.CustomFont != null
            ? GlyphDefinitions.Load(Path.ChangeExtension(arrangement.CustomFont.Value, null) + ".glyphs.xml")
            : null;
        float end = vocals.Select(v => (v.Time + v.Length) / 1000f).DefaultIfEmpty(0).Max();
        return new Sng.SNG
        {
            Vocals = vocals.Select(v => new Sng.Vocal { Time = v.Time / 1000f, Length = v.Length / 1000f, Note = v.Note, Lyric = v.Lyric }).ToArray(),
            SymbolsTextures = glyphs == null ? [] :
                [new Sng.SymbolsTexture { Font = $@"assets\ui\lyrics\{key}\lyrics_{key}.dds", Width = glyphs.TextureWidth, Height = glyphs.TextureHeight }],
            SymbolDefinitions = (glyphs?.Glyphs ?? []).Select(g => new Sng.SymbolDefinition
            {
                Symbol = g.Symbol,
                Rect = [g.InnerXMin, g.InnerXMax, g.InnerYMin, g.InnerYMax, g.OuterXMin, g.OuterXMax, g.OuterYMin, g.OuterYMax]
            }).ToArray(),
            MetaData = new Sng.MetaData { SongLength = Math.Max(songLength, end) }
        };
    }

    private static async Task<List<NamedEntry>> MakeEntries(
        DLCProject project, BuildConfig config, Platform platform, string key, List<Part> parts)
    {
        string sngFolder = platform.IsMac ? "songs/bin/macos" : "songs/bin/generic";
        string audioFolder = platform.IsMac ? "audio/mac" : "audio/windows";
        string manifestFolder = $"manifests/songs_dlc_{key}";
        var files = new List<NamedEntry>();

        foreach (var (size, path) in AlbumArt(project.AlbumArtFile))
            files.Add(FromFile($"gfxassets/album_art/album_{key}_{size}.dds", path));

        var header = parts.Where(p => p.Attributes != null)
            .Select(p => Tuple.Create(p.Attributes!.PersistentID, new AttributesContainer(HeaderAttributes(p.Attributes))));
        files.Add(FromJson($"{manifestFolder}/songs_dlc_{key}.hsan",
            new Manifest(MapModule.OfSeq(header), "RSEnumerable_Song", 2, "Static.Songs.Headers")));

        foreach (var part in parts.Where(p => p.Attributes != null))
            files.Add(FromJson($"{manifestFolder}/{key}_{part.Name}.json", ManifestModule.create(part.Attributes!)));

        foreach (var part in parts.Where(p => p.Sng != null))
        {
            var data = MemoryStreamPool.Default.GetStream();
            await FSharpAsync.StartAsTask(Sng.SNGModule.savePacked(data, platform, part.Sng!), null, null);
            files.Add(new NamedEntry($"{sngFolder}/{key}_{part.Name}.sng", data));
        }

        string? showlights = null;
        foreach (var part in parts.Where(p => p.Source is Arrangement.Showlights))
        {
            showlights = $"songs/arr/{key}_{part.Name}.xml";
            files.Add(FromFile(showlights, ((Arrangement.Showlights)part.Source).XmlPath));
        }

        var font = parts.Select(p => p.Source).OfType<Arrangement.Vocals>().FirstOrDefault(v => v.CustomFont != null);
        if (font != null)
            files.Add(FromFile($"assets/ui/lyrics/{key}/lyrics_{key}.dds", font.CustomFont.Value));

        files.Add(FromFile($"{audioFolder}/song_{key}{Path.GetExtension(project.AudioFile.Path)}", project.AudioFile.Path));
        string preview = project.AudioPreviewFile?.Path ?? "";
        if (preview.Length > 0 && File.Exists(preview) && Path.GetFullPath(preview) != Path.GetFullPath(project.AudioFile.Path))
            files.Add(FromFile($"{audioFolder}/song_{key}_preview{Path.GetExtension(preview)}", preview));
        foreach (var part in parts)
            if (part.Source is Arrangement.Instrumental { Item.CustomAudio: { } custom })
                files.Add(FromFile($"{audioFolder}/song_{key}_{part.Name}{Path.GetExtension(custom.Value.Path)}", custom.Value.Path));

        var entities = parts.Where(p => p.Attributes != null).Select(p => XBlock.createEntity(
            p.Attributes!.PersistentID.ToLowerInvariant(), "RSEnumerable_Song", $"{project.DLCKey}_{p.Name}",
            EntityProperties(key, p, files, showlights)));
        var xblock = MemoryStreamPool.Default.GetStream();
        XBlock.serialize(xblock, XBlock.createGame(entities.ToArray()));
        files.Add(new NamedEntry($"gamexblocks/nsongs/{key}.xblock", xblock));

        var graph = MemoryStreamPool.Default.GetStream();
        AggregateGraph.serialize(graph, new AggregateGraph.Graph(ListModule.OfSeq(files.Select(f => GraphItem(f.Name)))));

        var toolkit = new StringBuilder()
            .Append($"Toolkit version: {config.BuilderVersion}\n")
            .Append($"Package Author: {config.Author}\n")
            .Append($"Package Version: {project.Version}\n");
        return
        [
            FromBytes("appid.appid", Encoding.ASCII.GetBytes(config.AppId.Item.ToString(CultureInfo.InvariantCulture))),
            FromBytes("toolkit.version", Encoding.UTF8.GetBytes(toolkit.ToString())),
            new NamedEntry($"{key}_aggregategraph.nt", graph),
            .. files
        ];
    }

    /// <summary>The sizes and files of the album art: "&lt;name&gt;_64|128|256.dds" brings its siblings,
    /// another DDS serves all sizes, and art in any other format or a missing file gives none.</summary>
    private static IEnumerable<(int Size, string Path)> AlbumArt(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path) || !path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
            yield break;
        var sized = Regex.Match(path, @"^(.*)_(64|128|256)\.dds$", RegexOptions.IgnoreCase);
        foreach (int size in new[] { 64, 128, 256 })
        {
            string sibling = sized.Success ? $"{sized.Groups[1].Value}_{size}.dds" : path;
            yield return (size, File.Exists(sibling) ? sibling : path);
        }
    }

    /// <summary>The header entry of an arrangement: its manifest attributes without phrases, tones and densities.</summary>
    private static Attributes HeaderAttributes(Attributes a) => new()
    {
        AlbumName = a.AlbumName, AlbumNameSort = a.AlbumNameSort, ArtistName = a.ArtistName,
        ArtistNameSort = a.ArtistNameSort, SongName = a.SongName, SongNameSort = a.SongNameSort,
        JapaneseSongName = a.JapaneseSongName, SongYear = a.SongYear, DLCKey = a.DLCKey,
        ArrangementName = a.ArrangementName, PersistentID = a.PersistentID, MasterID_RDV = a.MasterID_RDV,
        JapaneseVocal = a.JapaneseVocal, SongLength = a.SongLength, SongAverageTempo = a.SongAverageTempo,
        CapoFret = a.CapoFret, CentOffset = a.CentOffset, ArrangementProperties = a.ArrangementProperties,
        Tuning = a.Tuning, NotesEasy = a.NotesEasy, NotesMedium = a.NotesMedium, NotesHard = a.NotesHard,
        EasyMastery = a.EasyMastery, MediumMastery = a.MediumMastery, DNA_Chords = a.DNA_Chords,
        DNA_Riffs = a.DNA_Riffs, DNA_Solo = a.DNA_Solo, SongVolume = a.SongVolume, PreviewVolume = a.PreviewVolume
    };

    /// <summary>The entity properties of an arrangement: the urns of its header, manifest, SNG and of
    /// the art, lyrics font and showlights files the package has.</summary>
    private static IEnumerable<(string, string)> EntityProperties(string key, Part part, List<NamedEntry> files, string? showlights)
    {
        yield return ("Header", $"urn:database:hsan-db:songs_dlc_{key}");
        yield return ("Manifest", $"urn:database:json-db:{key}_{part.Name}");
        yield return ("SngAsset", $"urn:application:musicgame-song:{key}_{part.Name}");
        string[] art = ["AlbumArtSmall", "AlbumArtMedium", "AlbumArtLarge"];
        int[] sizes = [64, 128, 256];
        for (int i = 0; i < art.Length; i++)
            if (files.Any(f => f.Name == $"gfxassets/album_art/album_{key}_{sizes[i]}.dds"))
                yield return (art[i], $"urn:image:dds:album_{key}_{sizes[i]}");
        if (part.Source is Arrangement.Vocals { CustomFont: not null })
            yield return ("LyricArt", $"urn:image:dds:lyrics_{key}");
        if (showlights != null)
            yield return ("ShowLightsXMLAsset", $"urn:application:xml:{Path.GetFileNameWithoutExtension(showlights)}");
    }

    /// <summary>The graph item of a package file: its folder, path and the tags of its kind.</summary>
    private static AggregateGraph.GraphItem GraphItem(string entry)
    {
        string ext = Path.GetExtension(entry).TrimStart('.').ToLowerInvariant();
        (string, string) tags = ext switch
        {
            "json" => ("database", "json-db"),
            "hsan" => ("database", "hsan-db"),
            "sng" => ("application", "musicgame-song"),
            "xml" => ("application", "xml"),
            "dds" => ("image", "dds"),
            "xblock" => ("emergent-world", "x-world"),
            _ => ("audio", ext)
        };
        return new AggregateGraph.GraphItem(
            Guid.NewGuid().ToString(), Path.GetFileNameWithoutExtension(entry),
            ListModule.OfArray(new[]
            {
                Tuple.Create("canonical", "/" + Path.GetDirectoryName(entry)!.Replace('\\', '/')),
                Tuple.Create("relpath", "/" + entry),
                Tuple.Create("tag", tags.Item1),
                Tuple.Create("tag", tags.Item2)
            }));
    }

    private static NamedEntry FromFile(string name, string path) => FromBytes(name, File.ReadAllBytes(path));

    private static NamedEntry FromBytes(string name, byte[] data)
    {
        var stream = MemoryStreamPool.Default.GetStream();
        stream.Write(data);
        stream.Position = 0;
        return new NamedEntry(name, stream);
    }

    private static NamedEntry FromJson(string name, Manifest manifest)
    {
        var stream = MemoryStreamPool.Default.GetStream();
        JsonSerializer.Serialize(stream, manifest, JsonOptions);
        stream.Position = 0;
        return new NamedEntry(name, stream);
    }
}
