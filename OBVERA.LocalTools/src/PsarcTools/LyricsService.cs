using System.Text.RegularExpressions;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Conversion;
using Rocksmith2014.DLCProject;
using Rocksmith2014.PSARC;
using Rocksmith2014.SNG;
using Rocksmith2014.XML;

namespace OBVERA.LocalTools.PsarcTools;

/// <summary>
/// Reads the <i>lyrics</i> of a song's package, or of a vocals XML file, for review.
/// </summary>
public partial class LyricsService
{
    private readonly PsarcExplorer _psarcExplorer;
    private readonly ILoggingService _logger;

    private const string DefaultFontPath = @"assets\ui\lyrics\lyrics.dds";

    private const int OpenAttempts = 5;

    public LyricsService(PsarcExplorer psarcExplorer, ILoggingService logger)
    {
        _psarcExplorer = psarcExplorer;
        _logger = logger;
    }

    /// <summary>
    /// Reads the vocals - plain and Japanese - out of the package a song lives in.
    /// </summary>
    /// <remarks>
    /// A file another program has open (usually the game) can't be read, and
    /// Rocksmith keeps its .dlc files open.
    /// </remarks>
    public async Task<LyricsLoadResult> LoadFromSongAsync(Song song, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(song.FilePath) || !File.Exists(song.FilePath))
            return LyricsLoadResult.Unreadable("The song file wasn't found. It may have been moved or deleted.");

        try
        {
            var platform = PlatformModule.fromPackageFileName(song.FilePath);
            await using var psarc = await OpenWithRetryAsync(song.FilePath, ct);

            // A package usually carries several vocal sets - each language, and each
            // DLC in a pack - so the song has to be matched before anything's read,
            // or the wrong one's lyrics follow it around.
            var vocalManifests = new List<(string Name, Attributes Attributes)>();
            foreach (var entry in psarc.Manifest)
            {
                if (!entry.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                if (!entry.Contains("vocals", StringComparison.OrdinalIgnoreCase)) continue;
                ct.ThrowIfCancellationRequested();
                // Every vocal manifest is loaded before matching because the match needs each
                // one's persistent ID, DLC key and song name.
                vocalManifests.Add((entry, await _psarcExplorer.LoadManifestAsync(psarc, entry)));
            }

            var picked = PickSongVocals(song, vocalManifests);
            if (picked.Count == 0)
                return LyricsLoadResult.NoVocals("This song has no lyrics.");

            var sngFiles = psarc.Manifest.Where(f => f.EndsWith(".sng", StringComparison.OrdinalIgnoreCase)).ToList();
            var documents = new List<LyricsDocument>();

            foreach (var (entry, attributes) in picked)
            {
                var baseName = Path.GetFileNameWithoutExtension(entry);

                // The SNG is paired to its manifest by bare file name, ignoring folder and case,
                // so "songs_vocals.json" finds "songs_vocals.sng" wherever it sits.
                var sngFile = sngFiles.FirstOrDefault(f =>
                    Path.GetFileNameWithoutExtension(f).Equals(baseName, StringComparison.OrdinalIgnoreCase));
                // A manifest without an SNG is skipped and logged rather than failing the song, so
                // the other vocal sets still load.
                if (sngFile is null)
                {
                    _logger.Log(LogLevel.Warning, $"Lyrics: no SNG for {entry} in {Path.GetFileName(song.FilePath)}");
                    continue;
                }

                ct.ThrowIfCancellationRequested();
                var sng = await _psarcExplorer.LoadSngAsync(psarc, sngFile, platform);
                var vocals = ConvertVocals.sngToXml(sng);

                // A non-default font carries its own glyph data.
                var isJapanese = IsJapaneseEntry(sngFile) || (attributes.JapaneseVocal ?? false);
                GlyphDefinitions? glyphs = null;

                // Glyphs are read only when the first symbols texture names a non-default font,
                // and an empty glyph set is passed on as null.
                if (sng.SymbolsTextures.Length > 0 && !IsDefaultFont(sng.SymbolsTextures[0].Font))
                {
                    glyphs = ConvertVocals.extractGlyphData(sng);
                }

                documents.Add(LyricsReviewer.Build(
                    vocals,
                    isJapanese ? "Japanese vocals" : "Vocals",
                    isJapanese,
                    glyphs is { Glyphs.Count: > 0 } ? glyphs : null,
                    SongLengthMs(attributes, song),
                    null,
                    false));
            }

            return documents.Count == 0
                ? LyricsLoadResult.NoVocals("This song lists vocals, but the package has no lyric data for them.")
                : LyricsLoadResult.Loaded(documents);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (PsarcExplorer.IsUnreadableFile(ex))
        {
            var cause = PsarcExplorer.FindFileError(ex)!;
            _logger.Log(LogLevel.Warning, $"Lyrics: couldn't read {song.FilePath}: {cause.Message}");
            // Only an IOException that isn't end-of-stream, file-not-found or directory-not-found
            // is blamed on another program holding the file; a truncated or missing file gets the
            // raw cause instead.
            var message = cause is IOException && cause is not EndOfStreamException and not FileNotFoundException and not DirectoryNotFoundException
                ? "Another program has this song file open, usually Rocksmith. Close it and try again."
                : $"Couldn't read this song file: {cause.Message}";
            return LyricsLoadResult.Unreadable(message);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"Lyrics: couldn't read {song.FilePath}: {ex.Message}");
            return LyricsLoadResult.Unreadable($"Couldn't read this song file: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads a vocals XML file from disk (e.g. an exported vocal chart).
    /// </summary>
    public LyricsLoadResult LoadFromXmlFile(string xmlPath, LyricsXmlOptions? options = null)
    {
        options ??= new LyricsXmlOptions(false, null, null, null);
        if (!File.Exists(xmlPath))
            return LyricsLoadResult.Unreadable($"The vocals file wasn't found: {xmlPath}");

        try
        {
            var vocals = Vocals.Load(xmlPath);
            var japanese = options.IsJapanese || IsJapaneseFile(xmlPath);

            GlyphDefinitions? glyphs = null;
            var usesCustomFont = false;

            if (!string.IsNullOrEmpty(options.CustomFontPath))
            {
                var glyphsPath = Path.ChangeExtension(options.CustomFontPath, ".glyphs.xml");
                if (File.Exists(glyphsPath))
                    glyphs = GlyphDefinitions.Load(glyphsPath);

                // With a font path but no usable .glyphs.xml (missing or with no glyphs), the
                // document is flagged custom-font and characters go unchecked.
                usesCustomFont = glyphs is not { Glyphs.Count: > 0 };
                if (usesCustomFont)
                    glyphs = null;
            }

            string? savedLyricsText = null;
            if (!string.IsNullOrEmpty(options.LyricsTextPath) && File.Exists(options.LyricsTextPath))
                savedLyricsText = File.ReadAllText(options.LyricsTextPath);

            var doc = LyricsReviewer.Build(
                vocals,
                japanese ? "Japanese vocals" : "Vocals",
                japanese,
                glyphs,
                options.SongLengthMs,
                savedLyricsText,
                usesCustomFont);

            if (usesCustomFont)
            {
                // The L00 warning is put ahead of the reviewer's own findings so it is listed
                // first.
                doc = WithFinding(doc, new LyricsFinding(
                    "L00",
                    "Characters weren't checked: the custom font's .glyphs.xml wasn't found",
                    null,
                    SongIssueSeverity.Warning));
            }

            return LyricsLoadResult.Loaded(new[] { doc });
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"Lyrics: couldn't read {xmlPath}: {ex.Message}");
            return LyricsLoadResult.Unreadable($"Couldn't read the vocals file: {ex.Message}");
        }
    }

    /// <summary>
    /// Finds the vocal set(s) that actually belong to this song.
    /// </summary>
    /// <remarks>
    /// A package carries a vocal set per language, and a pack carries the sets of
    /// many songs - so taking "the first vocals.json" would show one song's lyrics
    /// against every other song in the pack. Matching goes by persistent ID, then
    /// by DLC key, then by a DLC key prefix plus the song name, and finally to
    /// "the whole package" for a single-song package whose vocal sets all share
    /// one DLC key.
    /// </remarks>
    internal static List<(string Name, Attributes Attributes)> PickSongVocals(
        Song song,
        List<(string Name, Attributes Attributes)> manifests)
    {
        if (manifests.Count == 0)
            return new List<(string, Attributes)>();

        // Only vocal arrangements with a non-blank ID are collected; if none remain, no manifest
        // can match by ID and the DLC key steps take over.
        var ids = song.Arrangements
            .Where(a => a.ArrangementName.Contains("vocals", StringComparison.OrdinalIgnoreCase))
            .Select(a => NormalizeId(a.PersistentId))
            .Where(id => id.Length > 0)
            .ToHashSet();

        var picked = manifests.Where(m => ids.Contains(NormalizeId(m.Attributes.PersistentID))).ToList();
        if (picked.Count == 0)
        {
            var key = song.DlcKey;

            picked = manifests
                .Where(m => KeyOf(m.Attributes).Equals(key, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (picked.Count == 0)
            {
                // The prefix step handles a song key that extends a pack key, e.g. song key
                // "PackA_Song2" against manifest key "PackA", and only with a matching song name.
                picked = manifests
                    .Where(m => key.StartsWith(KeyOf(m.Attributes) + "_", StringComparison.OrdinalIgnoreCase)
                             && string.Equals(m.Attributes.SongName, song.Title.Value, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // A single-song package is still unambiguous when all its vocal sets
            // share one DLC key.
            if (picked.Count == 0 && !song.IsPartOfPack
                && manifests.Select(m => KeyOf(m.Attributes)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
                picked = manifests;
        }

        // Native language first, then by path, so a song's sets stay together.
        return picked
            .OrderBy(m => IsJapaneseEntry(m.Name) ? 1 : 0)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string KeyOf(Attributes attributes)
        => StringValidator.dlcKey(attributes.DLCKey ?? string.Empty);

    /// <summary>
    /// GUIDs are case- and brace-insensitive; everything else is compared
    /// ignoring dashes, surrounding whitespace and letter case.
    /// </summary>
    private static string NormalizeId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return string.Empty;
        // For example "{ABCD...}" and "abcd..." both normalize to the 32-digit "N" form; a
        // non-GUID like "A-B " becomes "ab".
        return Guid.TryParse(id, out var guid)
            ? guid.ToString("N")
            : id.Replace("-", "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Japanese entries have "jvocals" in their file name.
    /// </summary>
    private static bool IsJapaneseEntry(string entry)
        => Path.GetFileName(entry).Contains("jvocals", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looser than the entry check: "j", any one optional character, then "vocal" or "lyric",
    /// anywhere in the name and ignoring case.
    /// </summary>
    private static bool IsJapaneseFile(string path)
        => JapaneseVocalsRegex().IsMatch(Path.GetFileName(path));

    /// <summary>
    /// An empty or missing font name counts as the default, and forward slashes are accepted as
    /// backslashes.
    /// </summary>
    private static bool IsDefaultFont(string? font)
        => string.IsNullOrEmpty(font)
            || font.Replace('/', '\\').Equals(DefaultFontPath, StringComparison.OrdinalIgnoreCase);

    private static int? SongLengthMs(Attributes attributes, Song song)
    {
        // The manifest length in seconds wins when positive, e.g. 215.4 s gives 215400 ms;
        // otherwise the audio file length is used, else null.
        if (attributes.SongLength is { } seconds && seconds > 0)
            return (int)Math.Round(seconds * 1000.0);
        if (song.AudioFileLength is { TotalMilliseconds: > 0 } length)
            return (int)Math.Round(length.TotalMilliseconds);
        return null;
    }

    private static LyricsDocument WithFinding(LyricsDocument document, LyricsFinding finding)
        => new()
        {
            Label = document.Label,
            IsJapanese = document.IsJapanese,
            UsesCustomFont = document.UsesCustomFont,
            SongLengthMs = document.SongLengthMs,
            Notes = document.Notes,
            Lines = document.Lines,
            Findings = new[] { finding }.Concat(document.Findings).ToArray()
        };

    /// <summary>
    /// Opens for read, retrying with a short backoff while the file is locked.
    /// </summary>
    private static async Task<PSARC> OpenWithRetryAsync(string path, CancellationToken ct)
    {
        // Up to OpenAttempts tries with waits of 150, 300, 450 and 600 ms; the last failure, or
        // any failure once the file is gone, is thrown.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return PsarcFile.OpenRead(path);
            }
            catch (IOException) when (attempt < OpenAttempts && File.Exists(path))
            {
                await Task.Delay(150 * attempt, ct);
            }
        }
    }

    [GeneratedRegex(@"j.?(vocal|lyric)", RegexOptions.IgnoreCase)]
    private static partial Regex JapaneseVocalsRegex();
}
