using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.FSharp.Control;
using NAudio.Wave;
using Rocksmith2014.Common;
using Rocksmith2014.Conversion;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using Rocksmith2014.SNG;
using Rocksmith2014.XML;

namespace OBVERA.Tests.LocalTools.Tools;

/// <summary>One arrangement of a test package: its name, tuning, cent offset and bonus flag.</summary>
internal sealed record TestArrangement(string Name, short[] Tuning, double CentOffset = 0, byte BonusArr = 0);

/// <summary>
/// A song package the tests write for themselves through the stand-in's own API: per arrangement a
/// manifest JSON, the arrangement XML and its SNG, plus toolkit.version, appid.appid and, when
/// asked, a WAV of a 440 Hz tone after a second of silence.
/// </summary>
internal sealed class TestSong
{
    public string DlcKey { get; init; } = "TestSong";
    public string Artist { get; init; } = "Test Artist";
    public string Title { get; init; } = "Test Title";
    public int Year { get; init; } = 2001;
    public string AppId { get; init; } = "248750";
    public string Author { get; init; } = "Charter";
    public string Version { get; init; } = "1";
    public TestArrangement[] Arrangements { get; init; } = [new("Lead", [0, 0, 0, 0, 0, 0])];
    /// <summary>Seconds of tone in the song's WAV; no audio when 0.</summary>
    public int AudioSeconds { get; init; }

    public async Task<string> WriteAsync(string path)
    {
        TestPackages.WriteEmpty(path);
        string key = DlcKey.ToLowerInvariant();
        var entries = new List<NamedEntry>
        {
            Text("toolkit.version", $"Toolkit version: DLC Builder 3.0.0\nPackage Author: {Author}\nPackage Version: {Version}"),
            Text("appid.appid", AppId),
        };
        foreach (var arrangement in Arrangements)
        {
            string name = $"{key}_{arrangement.Name.ToLowerInvariant()}";
            string xmlPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.xml");
            File.WriteAllText(xmlPath, ArrangementXml(arrangement));
            var sng = MemoryStreamPool.Default.GetStream();
            await FSharpAsync.StartAsTask(SNGModule.savePacked(sng, Platform.PC,
                ConvertInstrumental.xmlToSng(InstrumentalArrangement.Load(xmlPath))), null, null);
            entries.Add(Text($"songs/arr/{name}.xml", File.ReadAllText(xmlPath)));
            entries.Add(new NamedEntry($"songs/bin/generic/{name}.sng", sng));
            entries.Add(Text($"manifests/songs_dlc_{key}/{name}.json", Manifest(arrangement)));
            File.Delete(xmlPath);
        }
        if (AudioSeconds > 0)
            entries.Add(new NamedEntry($"audio/windows/song_{key}.wav", new MemoryStream(Wav(AudioSeconds))));

        await using var psarc = PSARC.Read(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 65536, true));
        await psarc.AddOrReplaceFiles(new EditOptions(EditMode.InMemory, true), entries);
        return path;
    }

    private static NamedEntry Text(string name, string text) => new(name, new MemoryStream(Encoding.UTF8.GetBytes(text)));

    private string Manifest(TestArrangement arrangement)
    {
        string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
        var tuning = new JsonObject();
        for (int s = 0; s < 6; s++) tuning["string" + s] = arrangement.Tuning[s];
        var attributes = new JsonObject
        {
            ["ArrangementName"] = arrangement.Name,
            ["PersistentID"] = id,
            ["DLCKey"] = DlcKey,
            ["SongName"] = Title,
            ["SongNameSort"] = Title,
            ["ArtistName"] = Artist,
            ["ArtistNameSort"] = Artist,
            ["AlbumName"] = "Test Album",
            ["AlbumNameSort"] = "Test Album",
            ["SongYear"] = Year,
            ["SongLength"] = 60,
            ["MaxPhraseDifficulty"] = 0,
            ["NotesHard"] = 4,
            ["CentOffset"] = arrangement.CentOffset,
            ["SongVolume"] = -7,
            ["PreviewVolume"] = -5,
            ["DynamicVisualDensity"] = new JsonArray(Enumerable.Range(0, 20).Select(_ => (JsonNode?)4.5f).ToArray()),
            ["Tuning"] = tuning,
            ["ArrangementProperties"] = new JsonObject { ["represent"] = 1 - arrangement.BonusArr, ["bonusArr"] = arrangement.BonusArr },
        };
        return new JsonObject
        {
            ["Entries"] = new JsonObject { [id] = new JsonObject { ["Attributes"] = attributes } },
            ["ModelName"] = "RSEnumerable_Song",
            ["IterationVersion"] = 2,
            ["InsertRoot"] = "Static.Songs.Entries",
        }.ToJsonString();
    }

    private static string ArrangementXml(TestArrangement arrangement)
    {
        string tuning = string.Concat(arrangement.Tuning.Select((t, s) => $" string{s}=\"{t}\""));
        string beats = string.Concat(Enumerable.Range(0, 8).Select(b =>
            FormattableString.Invariant($"<ebeat time=\"{1 + b * 0.5}\" measure=\"{(b % 4 == 0 ? b / 4 + 1 : -1)}\"/>")));
        string notes = string.Concat(Enumerable.Range(0, 4).Select(n =>
            $"<note time=\"{1 + n}\" string=\"{n % 4}\" fret=\"{n + 2}\"/>"));
        return string.Format(CultureInfo.InvariantCulture,
            "<song><title>T</title><arrangement>{0}</arrangement><songLength>60</songLength><tuning{1}/>" +
            "<phrases count=\"1\"><phrase name=\"riff\" maxDifficulty=\"0\"/></phrases>" +
            "<phraseIterations count=\"1\"><phraseIteration time=\"1\" phraseId=\"0\"/></phraseIterations>" +
            "<ebeats count=\"8\">{2}</ebeats><levels count=\"1\"><level difficulty=\"0\"><notes count=\"4\">{3}</notes></level></levels></song>",
            arrangement.Name, tuning, beats, notes);
    }

    private static byte[] Wav(int seconds)
    {
        var stream = new MemoryStream();
        using (var writer = new WaveFileWriter(stream, new WaveFormat(8000, 16, 1)))
        {
            for (int i = 0; i < 8000 * (seconds + 1); i++)
                writer.WriteSample(i < 8000 ? 0f : 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 8000));
        }
        return stream.ToArray();
    }
}
