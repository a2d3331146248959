// Stand-in for NAudio.Vorbis' VorbisWaveReader: decodes an Ogg Vorbis file with NVorbis and serves
// it as 32-bit IEEE float PCM, interleaved, so NAudio's ToSampleProvider() can read it.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

public sealed class VorbisWaveReader : WaveStream
{
    private readonly VorbisReader _reader;
    private float[] _samples = [];

    public VorbisWaveReader(string fileName)
    {
        _reader = new VorbisReader(fileName);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    /// <summary>Length in bytes: every sample frame holds one float per channel.</summary>
    public override long Length => _reader.TotalSamples * WaveFormat.BlockAlign;

    public override long Position
    {
        get => _reader.SamplePosition * WaveFormat.BlockAlign;
        set => _reader.SamplePosition = value / WaveFormat.BlockAlign;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Only whole frames are handed out, as floats copied byte for byte.
        count -= count % WaveFormat.BlockAlign;
        int floats = count / sizeof(float);
        if (_samples.Length < floats) _samples = new float[floats];
        int read = _reader.ReadSamples(_samples, 0, floats);
        Buffer.BlockCopy(_samples, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
