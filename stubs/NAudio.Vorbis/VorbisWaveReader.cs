// Stand-in for the NAudio.Vorbis package, which the package registry does not serve: a WaveStream
// of 32-bit float samples decoded by NVorbis, with only the members this program calls.
using System;
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

/// <summary>Reads an .ogg file as interleaved 32-bit IEEE float PCM.</summary>
public sealed class VorbisWaveReader : WaveStream
{
    private readonly VorbisReader reader;
    private readonly WaveFormat format;
    private float[] samples = Array.Empty<float>();

    public VorbisWaveReader(string path)
    {
        reader = new VorbisReader(path);
        format = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
    }

    public override WaveFormat WaveFormat => format;

    // NVorbis counts frames (one sample per channel); the stream counts bytes.
    public override long Length => reader.TotalSamples * format.BlockAlign;

    public override long Position
    {
        get => reader.SamplePosition * format.BlockAlign;
        set => reader.SamplePosition = value / format.BlockAlign;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Only whole frames are decoded, so a read never splits the channels of one frame.
        int wanted = (count - count % format.BlockAlign) / sizeof(float);
        if (samples.Length < wanted) samples = new float[wanted];
        int read = reader.ReadSamples(samples, 0, wanted);
        Buffer.BlockCopy(samples, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) reader.Dispose();
        base.Dispose(disposing);
    }
}
