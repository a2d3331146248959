using NAudio.Vorbis;
using NAudio.Wave;

namespace OBVERA.LocalTools.Audio;

/// <summary>
/// BS.1770 loudness (LUFS) computed directly over an audio stream.
/// </summary>
public static class Loudness
{
    private const double AbsoluteGate = -70, RelativeGate = -10;

    /// <summary>
    /// Integrated (gated) loudness of a WAV or OGG file in LUFS, or null when the file
    /// format is not supported. Decodes the whole file.
    /// </summary>
    public static double? MeasureFile(string audioPath, CancellationToken ct = default)
    {
        using WaveStream? stream = Path.GetExtension(audioPath).ToLowerInvariant() switch
        {
            ".wav" => new WaveFileReader(audioPath),
            ".ogg" => new VorbisWaveReader(audioPath),
            _ => null
        };
        return stream == null ? null : Measure(stream.ToSampleProvider(), ct);
    }

    /// <summary>
    /// Integrated loudness of an already-decoded sample stream, in LUFS, or null for
    /// silence. K-weighted, gated: 400 ms blocks hopping at 100 ms, blocks under -70 LUFS
    /// absolute dropped, blocks more than 10 LU under the loudness of the remaining blocks
    /// also dropped, and the rest averaged in the energy domain.
    /// </summary>
    public static double? Measure(ISampleProvider samples, CancellationToken ct = default)
    {
        int channels = Math.Max(1, samples.WaveFormat.Channels);
        int rate = samples.WaveFormat.SampleRate;

        // K-weighting filters, one pair per channel.
        var weights = Enumerable.Range(0, channels).Select(_ => new KWeighting(rate)).ToArray();
        int hop = rate / 10;                 // 100 ms of frames
        var hopEnergies = new List<double>();// mean-square energy of consecutive 100 ms hops
        double hopSum = 0;
        int hopFrames = 0;

        var buffer = new float[channels * 4096];
        int read;
        while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked once per buffer, so it takes effect within about 4096
            // frames.
            ct.ThrowIfCancellationRequested();
            for (int i = 0; i + channels <= read; i += channels)
            {
                for (int c = 0; c < channels; c++)
                {
                    double y = weights[c].Process(buffer[i + c]);
                    hopSum += y * y;
                }
                // At 48 kHz a hop is 4800 frames. A final partial hop is discarded.
                if (++hopFrames == hop)
                {
                    // Channel energies are summed with equal weight, then divided by frames rather
                    // than by samples.
                    hopEnergies.Add(hopSum / hop);
                    hopSum = 0;
                    hopFrames = 0;
                }
            }
        }

        // 400 ms blocks are four 100 ms hops stepped by one hop.
        var blocks = new List<double>(Math.Max(0, hopEnergies.Count - 3));
        // Sums four hops per block, stepping one hop at a time, so blocks overlap by 75%. Ten hops
        // give seven blocks.
        for (int i = 0; i + 4 <= hopEnergies.Count; i++)
            blocks.Add((hopEnergies[i] + hopEnergies[i + 1] + hopEnergies[i + 2] + hopEnergies[i + 3]) / 4.0);

        return Integrate(blocks);
    }

    /// <summary>
    /// The -0.691 offset makes a 997 Hz full-scale sine read about -3.01 LUFS after K-weighting.
    /// Zero energy gives negative infinity, which the absolute gate excludes before this is called.
    /// </summary>
    private static double ToLufs(double energy) => -0.691 + 10 * Math.Log10(energy);

    private static double? Integrate(List<double> blocks)
    {
        // Absolute gate: drop everything under -70 LUFS, silence included.
        var admitted = blocks.Where(z => z > 0 && ToLufs(z) > AbsoluteGate).ToList();
        // All-silent or very quiet input, and input shorter than four hops (under 400 ms), end
        // here as null.
        if (admitted.Count == 0) return null;

        // Relative gate: 10 LU under the loudness the surviving blocks average to.
        double relative = ToLufs(admitted.Average()) + RelativeGate;
        // The threshold is recomputed from the absolute-gated mean. With a mean of -20 LUFS, only
        // blocks above -30 LUFS remain.
        var audible = admitted.Where(z => ToLufs(z) > relative).ToList();
        return audible.Count == 0 ? null : ToLufs(audible.Average());
    }

    /// <summary>
    /// The two-stage K-weighting filter: a high shelf cascaded with a revised low-cut
    /// high-pass, with the coefficients derived at the stream's own sample rate rather
    /// than the 48 kHz values quoted in BS.1770.
    /// </summary>
    private sealed class KWeighting
    {
        private readonly Biquad _shelf, _highPass;

        public KWeighting(int rate)
        {
            // Stage 1: high shelf - f0 1681.97 Hz, Q ~0.707, +3.9998 dB.
            const double f0 = 1681.974450955533, gainDb = 3.999843853973347, q = 0.7071752369554196;
            // Bilinear prewarping puts the shelf corner at f0 for any sample rate.
            double k = Math.Tan(Math.PI * f0 / rate);
            double vh = Math.Pow(10, gainDb / 20), vb = Math.Pow(vh, 0.4996667741545416);
            double a0 = 1 + k / q + k * k;
            _shelf = new Biquad(
                (vh + vb * k / q + k * k) / a0,
                2 * (k * k - vh) / a0,
                (vh - vb * k / q + k * k) / a0,
                2 * (k * k - 1) / a0,
                (1 - k / q + k * k) / a0);

            // Stage 2: RLB high-pass - f0 38.13 Hz, Q ~0.5003.
            const double f1 = 38.13547087602444, qh = 0.5003270373238773;
            double kh = Math.Tan(Math.PI * f1 / rate);
            double ah0 = 1 + kh / qh + kh * kh;
            _highPass = new Biquad(1, -2, 1, 2 * (kh * kh - 1) / ah0, (1 - kh / qh + kh * kh) / ah0);
        }

        /// <summary>
        /// Order matters because each stage keeps its own state: the shelf runs first and feeds the
        /// high-pass. Each channel needs its own instance.
        /// </summary>
        public double Process(double x) => _highPass.Process(_shelf.Process(x));
    }

    /// <summary>Transposed direct form II.</summary>
    private sealed class Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        private double _z1, _z2;

        public double Process(double x)
        {
            // State carries between calls, so the samples of one channel must arrive in order
            // through the same instance.
            double y = b0 * x + _z1;
            _z1 = b1 * x - a1 * y + _z2;
            _z2 = b2 * x - a2 * y;
            return y;
        }
    }
}
