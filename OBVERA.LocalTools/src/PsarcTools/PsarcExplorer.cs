using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.FSharp.Control;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Analysis;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.DLCProject;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using Rocksmith2014.SNG;
using Arrangement = OBVERA.Core.Entities.Arrangement;

namespace OBVERA.LocalTools.PsarcTools;

/// <summary>
/// Reads song packages: their arrangement manifests (manifests/*/*.json), toolkit.version and
/// appid.appid become <see cref="Song"/> rows, one per DLC key in the package.
/// </summary>
public class PsarcExplorer
{
    private const string CherubRockAppId = "248750";
    private static readonly string[] ToneSlots = ["Tone_A", "Tone_B", "Tone_C", "Tone_D"];
    private static readonly SongIssueDetector IssueDetector = new();

    private readonly ILoggingService _logger;
    private readonly AppSettings _appSettings;

    public PsarcExplorer(ILoggingService logger, AppSettings appSettings)
    {
        _logger = logger;
        _appSettings = appSettings;
    }

    /// <summary>
    /// The songs in the package. Null when the package can't be read; empty when it holds no
    /// arrangement manifests.
    /// </summary>
    public async Task<List<Song>?> ParseFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            await using var psarc = PsarcFile.OpenRead(path);
            var toolkit = await PsarcFileTools.TryGetFileContentsAsync("toolkit.version", psarc);
            var appIdEntry = psarc.Manifest.FirstOrDefault(e => e.EndsWith("appid.appid", StringComparison.OrdinalIgnoreCase));
            var appId = appIdEntry is null ? null : await PsarcFileTools.TryGetFileContentsAsync(appIdEntry, psarc);
            bool hasShowlights = psarc.Manifest.Any(e => e.Contains("showlights", StringComparison.OrdinalIgnoreCase));

            var arrangements = new List<(Attributes Attributes, JsonElement Raw)>();
            foreach (var entry in psarc.Manifest.Where(IsArrangementManifest))
            {
                await using var stream = await psarc.GetEntryStream(entry);
                using var raw = await JsonDocument.ParseAsync(stream);
                var manifest = raw.Deserialize<Manifest>(ManifestJson.Options)!;
                var rawEntries = raw.RootElement.GetProperty("Entries");
                foreach (var pair in manifest.Entries)
                    arrangements.Add((pair.Value.Attributes, rawEntries.GetProperty(pair.Key).GetProperty("Attributes").Clone()));
            }

            // A pack holds several songs, each under its own DLC key.
            var groups = arrangements
                .GroupBy(a => a.Attributes.DLCKey ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var tk = toolkit is null ? null : new ToolkitMetadataParser(toolkit);
            // Official packages carry no toolkit.version and an app id of their own.
            bool official = toolkit is null && appId?.Trim() != CherubRockAppId;
            var songs = new List<Song>(groups.Count);
            foreach (var group in groups)
            {
                var song = BuildSong(path, info, group.ToList(), tk, official, hasShowlights);
                song.IsPartOfPack = groups.Count > 1;
                song.PackSongCount = groups.Count > 1 ? groups.Count : 0;
                if (appId is not null && appId.Trim() != CherubRockAppId)
                    song.QualityIssues = [SongIssueType.WrongAppId];
                IssueDetector.Detect(song);
                songs.Add(song);
            }

            return songs;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $"Could not read {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The package as one song: a pack's songs share one row holding every arrangement.</summary>
    public async Task<Song?> ParseFileFlat(string path)
    {
        var songs = await ParseFile(path);
        if (songs is not { Count: > 0 })
            return null;

        var song = songs[0];
        if (songs.Count > 1)
            song.Arrangements = songs.SelectMany(s => s.Arrangements).ToList();
        return song;
    }

    /// <summary>Each arrangement manifest's entry name with the attributes it holds.</summary>
    public async Task<List<Tuple<string, Attributes>>> GetFileAttributesListAsync(PSARC psarc)
    {
        var list = new List<Tuple<string, Attributes>>();
        foreach (var entry in psarc.Manifest.Where(IsArrangementManifest))
            list.Add(Tuple.Create(entry, await LoadManifestAsync(psarc, entry)));
        return list;
    }

    /// <summary>The attributes of the manifest whose file name matches the SNG's; null for none.</summary>
    public Attributes GetAttributesForGivenSng(List<Tuple<string, Attributes>> fileAttributes, string sngEntry)
    {
        var baseName = Path.GetFileNameWithoutExtension(sngEntry);
        return fileAttributes.FirstOrDefault(f => string.Equals(
            Path.GetFileNameWithoutExtension(f.Item1), baseName, StringComparison.OrdinalIgnoreCase))?.Item2!;
    }

    /// <summary>The attributes of the manifest entry's first arrangement.</summary>
    public async Task<Attributes> LoadManifestAsync(PSARC psarc, string entry)
    {
        await using var stream = await psarc.GetEntryStream(entry);
        var manifest = await JsonSerializer.DeserializeAsync<Manifest>(stream, ManifestJson.Options);
        return manifest!.Entries.Values.First().Attributes;
    }

    public async Task<SNG> LoadSngAsync(PSARC psarc, string entry, Platform platform)
    {
        await using var stream = await psarc.GetEntryStream(entry);
        return await FSharpAsync.StartAsTask(SNGModule.fromStream(stream, platform), null, null);
    }

    /// <summary>True when the failure comes from the file itself: missing, locked, cut short or refused.</summary>
    public static bool IsUnreadableFile(Exception ex) => FindFileError(ex) is not null;

    /// <summary>The file error in the exception or the ones it wraps; null for none.</summary>
    public static Exception? FindFileError(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is IOException or UnauthorizedAccessException)
                return e;
            if (e is AggregateException aggregate)
                return aggregate.InnerExceptions.Select(FindFileError).FirstOrDefault(f => f is not null);
        }

        return null;
    }

    private static bool IsArrangementManifest(string entry) =>
        entry.StartsWith("manifests/", StringComparison.OrdinalIgnoreCase)
        && entry.EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    private Song BuildSong(string path, FileInfo info, List<(Attributes Attributes, JsonElement Raw)> arrangements,
        ToolkitMetadataParser? toolkit, bool official, bool hasShowlights)
    {
        // Names come from the first playable arrangement; vocals carry them too when alone.
        var main = arrangements.FirstOrDefault(a => !IsVocals(a.Attributes)).Attributes ?? arrangements[0].Attributes;
        var guitar = arrangements.Select(a => a.Attributes)
            .FirstOrDefault(a => !IsVocals(a) && !(a.ArrangementName ?? "").Contains("Bass", StringComparison.OrdinalIgnoreCase));
        var versionText = toolkit?.ParsePackage("Version");
        var comment = toolkit?.ParsePackage("Comment") ?? string.Empty;

        return new Song
        {
            FilePath = path,
            FileName = Path.GetFileName(path),
            FileDate = info.LastWriteTime,
            FileSize = info.Length,
            DlcKey = main.DLCKey ?? string.Empty,
            Enabled = path.EndsWith(_appSettings.DisabledExtension, StringComparison.OrdinalIgnoreCase) ? "No" : "Yes",
            Title = new NameSortPair(main.SongName ?? string.Empty, main.SongNameSort ?? main.SongName ?? string.Empty),
            ArtistName = new NameSortPair(main.ArtistName ?? string.Empty, main.ArtistNameSort ?? main.ArtistName ?? string.Empty),
            AlbumName = new NameSortPair(main.AlbumName ?? string.Empty, main.AlbumNameSort ?? main.AlbumName ?? string.Empty),
            Year = main.SongYear ?? 0,
            AudioFileLength = main.SongLength is > 0 and var length ? TimeSpan.FromSeconds(length) : null,
            VersionText = versionText,
            Version = float.TryParse(versionText, NumberStyles.Float, CultureInfo.InvariantCulture, out var version) ? version : null,
            ToolkitVersion = toolkit?.Parse("Toolkit version"),
            PackageAuthor = toolkit?.ParsePackage("Author") ?? string.Empty,
            PitchShift = guitar?.CentOffset is { } cents && Math.Abs(cents) >= 50 ? (int)Math.Round(cents / 100) : null,
            HasShowlights = hasShowlights,
            IsOfficialDlc = official,
            IsSongPack = Constants.IsSongPackPath(path),
            IsRsCompPack = path.Contains("rs1compatibility", StringComparison.OrdinalIgnoreCase),
            IsSongsPsarc = string.Equals(Path.GetFileName(path), "songs.psarc", StringComparison.OrdinalIgnoreCase),
            Tagged = official ? SongTaggerStatus.OfficialDlc : SongTaggerStatus.False,
            RepairStatus = official ? RepairStatus.OfficialDlc : RepairStatusOf(comment),
            Arrangements = arrangements.Select(a => ToArrangement(a.Attributes, a.Raw)).ToList(),
        };
    }

    /// <summary>The repair a package comment records, from the marks the repair writes.</summary>
    private static RepairStatus RepairStatusOf(string comment)
    {
        if (!comment.Contains("(Remastered by OBVERA)", StringComparison.OrdinalIgnoreCase))
            return RepairStatus.NotRepaired;
        bool dd = comment.Contains("(DD by OBVERA)", StringComparison.OrdinalIgnoreCase);
        bool max5 = comment.Contains("(Max5 by OBVERA)", StringComparison.OrdinalIgnoreCase);
        return (dd, max5) switch
        {
            (true, true) => RepairStatus.RepairedDynamicDifficultyMaxFive,
            (true, false) => RepairStatus.RepairedDynamicDifficulty,
            (false, true) => RepairStatus.RepairedMaxFive,
            _ => RepairStatus.Repaired
        };
    }

    private static Arrangement ToArrangement(Attributes a, JsonElement raw)
    {
        var name = a.ArrangementName ?? string.Empty;
        bool vocals = IsVocals(a);
        bool bass = name.Contains("Bass", StringComparison.OrdinalIgnoreCase);
        var offsets = vocals ? null : a.Tuning?.Value?.ToArray();
        var props = a.ArrangementProperties?.Value;
        return new Arrangement
        {
            PersistentId = a.PersistentID ?? string.Empty,
            Type = Enum.TryParse<ArrangementName>(name, true, out var type) ? type : default,
            ArrangementName = name,
            // A bass is named by its four played strings.
            Tuning = offsets is null ? string.Empty
                : TuningHelper.TuningToName(bass ? [.. offsets[..4], offsets[3], offsets[3]] : offsets),
            TuningOffsets = offsets,
            TuningPitch = vocals ? null : TuningHelper.CentsToFrequency(a.CentOffset ?? 0),
            CapoFret = a.CapoFret is { } capo ? (int)capo : null,
            DdMax = a.MaxPhraseDifficulty,
            ScrollSpeed = (float?)RepairTools.ReadScrollSpeed(a),
            ToneBase = Text(raw, "Tone_Base"),
            Tones = string.Join(", ", ToneSlots.Select(slot => Text(raw, slot)).Where(t => t.Length > 0)),
            TonesCount = a.Tones?.Length,
            SongDifficulty = a.SongDifficulty,
            NoteCount = a.NotesHard is { } notes ? (int)notes : null,
            BassPick = props?.bassPick,
            BonusArr = props?.bonusArr,
            Represent = props?.represent,
        };
    }

    private static bool IsVocals(Attributes a) =>
        (a.ArrangementName ?? string.Empty).Contains("Vocals", StringComparison.OrdinalIgnoreCase);

    private static string Text(JsonElement attributes, string property) =>
        attributes.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : string.Empty;
}
