// Stand-in for Rocksmith2014.Audio.Volume: the integrated loudness (ITU-R BS.1770 style, in LUFS)
// of a WAV or Ogg Vorbis file: K-weighted (high shelf, then high-pass), mean square over 400 ms
// blocks overlapping by 75%, blocks under -70 LUFS dropped, then blocks 10 LU under the mean of the
// rest dropped, and the remaining blocks averaged.
using NAudio.Vorbis;
using NAudio.Wave;

namespace Rocksmith2014.Audio;

public static class Volume
{
    public static double calculate(string path)
    {
        using WaveStream reader = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => new WaveFileReader(path),
            ".ogg" => new VorbisWaveReader(path),
            _ => throw new NotSupportedException($"Loudness can't be measured on {Path.GetExtension(path)} files.")
        };
        var samples = reader.ToSampleProvider();
        int channels = samples.WaveFormat.Channels, rate = samples.WaveFormat.SampleRate;
        var filters = Enumerable.Range(0, channels).Select(_ => new KWeighting(rate)).ToArray();

        // Mean square of each 100 ms step (summed over channels); a block is four steps.
        int step = Math.Max(1, rate / 10);
        var steps = new List<double>();
        double sum = 0;
        int frames = 0;
        var buffer = new float[channels * 8192];
        int read;
        while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i + channels <= read; i += channels)
            {
                for (int c = 0; c < channels; c++)
                {
                    double y = filters[c].Process(buffer[i + c]);
                    sum += y * y;
                }
                if (++frames == step)
                {
                    steps.Add(sum / step);
                    sum = 0;
                    frames = 0;
                }
            }
        }

        var blocks = Enumerable.Range(0, Math.Max(0, steps.Count - 3))
            .Select(i => (steps[i] + steps[i + 1] + steps[i + 2] + steps[i + 3]) / 4)
            .Where(z => z > 0 && Lufs(z) > -70)
            .ToList();
        if (blocks.Count == 0)
            throw new InvalidDataException("The audio is silent or shorter than 400 ms.");
        double gate = Lufs(blocks.Average()) - 10;
        return Lufs(blocks.Where(z => Lufs(z) > gate).Average());
    }

    private static double Lufs(double meanSquare) => -0.691 + 10 * Math.Log10(meanSquare);

    /// <summary>The two K-weighting stages as biquads designed for the file's sample rate.</summary>
    private sealed class KWeighting
    {
        private readonly Biquad _shelf, _highPass;

        public KWeighting(int rate)
        {
            // High shelf: about +4 dB above 1.68 kHz (bilinear transform, prewarped to the rate).
            double k = Math.Tan(Math.PI * 1681.974450955533 / rate), q = 0.7071752369554196;
            double vh = Math.Pow(10, 3.999843853973347 / 20), vb = Math.Pow(vh, 0.4996667741545416);
            _shelf = new Biquad(vh + vb * k / q + k * k, 2 * (k * k - vh), vh - vb * k / q + k * k,
                1 + k / q + k * k, 2 * (k * k - 1), 1 - k / q + k * k);

            // High-pass at about 38 Hz.
            k = Math.Tan(Math.PI * 38.13547087602444 / rate);
            q = 0.5003270373238773;
            double a0 = 1 + k / q + k * k;
            _highPass = new Biquad(a0, -2 * a0, a0, a0, 2 * (k * k - 1), 1 - k / q + k * k);
        }

        public double Process(double x) => _highPass.Process(_shelf.Process(x));
    }

    private sealed class Biquad
    {
        private readonly double _b0, _b1, _b2, _a1, _a2;
        private double _z1, _z2;

        public Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            (_b0, _b1, _b2, _a1, _a2) = (b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        }

        public double Process(double x)
        {
            double y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return y;
        }
    }
}
