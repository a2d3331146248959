using OBVERA.LocalTools.Audio;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools.Tools;

[Collection("Audio cache")]
public class AudioToolTests
{
    [Fact]
    public async Task ExtractedAudioIsCachedAndGivesWaveformPeaks()
    {
        var services = new ToolServices();
        string path = await new TestSong { AudioSeconds = 2 }.WriteAsync(Path.Combine(TestWorkFolder.NewFolder(), "audio_p.psarc"));
        var song = (await services.Explorer.ParseFile(path))!.Single();

        string? audio = await services.Extractor.ExtractMusic(song);
        float[]? peaks = await new WaveformService().GetPeaksAsync(audio!);

        Assert.Equal(Path.Combine(OBVERA.Core.Constants.AudioCacheFolder, song.AudioCache + ".wav"), audio);
        Assert.Equal(audio, song.AudioFile);
        Assert.Equal(WaveformService.PeakCount, peaks!.Length);
        // A second of silence, then two seconds of tone at half scale.
        Assert.Equal(0f, peaks[..300].Max());
        Assert.InRange(peaks[400..].Min(), 0.45f, 0.5f);
    }

    [Fact]
    public async Task LoudnessNormalisationWritesTheSongVolume()
    {
        var services = new ToolServices();
        string path = await new TestSong { AudioSeconds = 3 }.WriteAsync(Path.Combine(TestWorkFolder.NewFolder(), "loud_p.psarc"));
        var song = (await services.Explorer.ParseFile(path))!.Single();
        var normalizer = new AudioNormalizerService(services.Logger, services.Extractor, services.Explorer) { IsGameRunning = () => false };

        var result = Assert.Single(await normalizer.NormalizeSongsAsync([song], new AudioNormalizationOptions()));

        Assert.True(result.Success);
        Assert.NotEqual(-7f, result.NewAudioVolume);
        await using var psarc = OBVERA.LocalTools.PsarcTools.PsarcFile.OpenRead(path);
        var attributes = (await services.Explorer.GetFileAttributesListAsync(psarc)).Single().Item2;
        Assert.Equal((result.NewAudioVolume, result.NewPreviewVolume), (attributes.SongVolume, attributes.PreviewVolume));
    }
}
