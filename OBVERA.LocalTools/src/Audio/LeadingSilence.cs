using NAudio.Vorbis;
using NAudio.Wave;

namespace OBVERA.LocalTools.Audio;

/// <summary>
/// Measures how much inaudible lead-in a preview has before the audio actually starts.
/// </summary>
public static class LeadingSilence
{
    /// <summary>Amplitude (~-50 dBFS) that counts as "the audio has started".</summary>
    public const float Threshold = 0.00316f;

    /// <summary>Onset resolution in milliseconds.</summary>
    public const int WindowMs = 50;

    /// <summary>
    /// Seconds of leading silence in a .wav or .ogg file, or null when the file cannot be
    /// read (unsupported format - Wwise's .wem container is the common case).
    /// </summary>
    public static double? Measure(string audioPath, double maxSeconds = 120)
    {
        try
        {
            using WaveStream? stream = Path.GetExtension(audioPath).ToLowerInvariant() switch
            {
                ".wav" => new WaveFileReader(audioPath),
                ".ogg" => new VorbisWaveReader(audioPath),
                _ => null
            };
            // The reader is disposed by the using when this returns, after the whole measurement
            // has run.
            return stream == null ? null : Measure(stream.ToSampleProvider(), maxSeconds);
        }
        catch
        {
            // Any read or decode failure, including a file with the right extension but another
            // container, yields null instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Seconds of leading silence in an already-decoded sample stream, reading at most
    /// <paramref name="maxSeconds"/> of it. A window counts as silent when fewer than half
    /// its frames carry audio above <see cref="Threshold"/>.
    /// </summary>
    public static double Measure(ISampleProvider samples, double maxSeconds = 120)
    {
        int channels = Math.Max(1, samples.WaveFormat.Channels);
        int rate = samples.WaveFormat.SampleRate;
        // At 44100 Hz this is 2205 frames per window, so 1103 active frames make it audible. The
        // Math.Max keeps the window non-zero at rates under 20 Hz.
        int windowFrames = Math.Max(1, rate * WindowMs / 1000);
        // The limit is checked only between reads, so up to one buffer past it may be scanned.
        long maxFrames = (long)(maxSeconds * rate);

        var buffer = new float[channels * 4096];
        long framesRead = 0, frames = 0;
        int active = 0;

        int read;
        while (framesRead < maxFrames && (read = samples.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Steps whole frames only; a trailing partial frame in a read is ignored.
            for (int i = 0; i + channels <= read; i += channels)
            {
                bool hot = false;
                for (int c = 0; c < channels; c++)
                    if (Math.Abs(buffer[i + c]) >= Threshold) { hot = true; break; }
                if (hot) active++;

                framesRead++;
                if (framesRead - frames >= windowFrames)
                {
                    // The window is audible once at least half its frames are; the onset is
                    // reported as the window's start, so the result is a multiple of WindowMs.
                    if (active * 2 >= windowFrames) return (double)frames / rate;
                    // Windows do not overlap: the next one starts where this one ended, and its
                    // active count restarts at zero.
                    frames = framesRead;
                    active = 0;
                }
            }
        }
        // Never crossed the threshold: report the whole measured span (or the full file).
        return (double)Math.Min(framesRead, maxFrames) / rate;
    }
}
