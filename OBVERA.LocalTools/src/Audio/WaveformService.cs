using NAudio.Vorbis;
using NAudio.Wave;

namespace OBVERA.LocalTools.Audio;

/// <summary>The waveform of an audio file as peaks for the player's seek bar.</summary>
public class WaveformService
{
    /// <summary>How many peaks a waveform has.</summary>
    public const int PeakCount = 1000;

    /// <summary>
    /// The loudest sample (0 to 1, any channel) of each of <see cref="PeakCount"/> equal stretches
    /// of a .wav or .ogg file; null for any other format or an empty file.
    /// </summary>
    public Task<float[]?> GetPeaksAsync(string path, CancellationToken ct = default) => Task.Run(() =>
    {
        using WaveStream? stream = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => new WaveFileReader(path),
            ".ogg" => new VorbisWaveReader(path),
            _ => null
        };
        if (stream is null)
            return null;

        int channels = stream.WaveFormat.Channels;
        long frames = stream.Length / stream.WaveFormat.BlockAlign;
        if (frames == 0)
            return null;

        var samples = stream.ToSampleProvider();
        var peaks = new float[PeakCount];
        var buffer = new float[channels * 4096];
        long frame = 0;
        int read;
        while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            for (int i = 0; i + channels <= read; i += channels, frame++)
            {
                int peak = (int)Math.Min(PeakCount - 1, frame * PeakCount / frames);
                for (int c = 0; c < channels; c++)
                    peaks[peak] = Math.Max(peaks[peak], Math.Min(1f, Math.Abs(buffer[i + c])));
            }
        }

        return (float[]?)peaks;
    }, ct);
}
