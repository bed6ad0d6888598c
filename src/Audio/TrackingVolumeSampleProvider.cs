using System;
using NAudio.Wave;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// A per-sound gain stage that reads its volume through a delegate each Read,
/// so volume changes take effect on the very next buffer.
///
/// Skips the multiply entirely when the resolved volume is (nearly) 1f,
/// so an unchanged sound pays only a float-compare per buffer.
/// </summary>
public sealed class TrackingVolumeSampleProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    private readonly Func<float> volumeFunc;

    public WaveFormat WaveFormat => source.WaveFormat;

    /// <param name="source">Upstream sample stream.</param>
    /// <param name="volumeFunc">
    /// Called on every buffer. Should return the effective linear gain.
    /// </param>
    public TrackingVolumeSampleProvider(ISampleProvider source, Func<float> volumeFunc)
    {
        this.source = source;
        this.volumeFunc = volumeFunc;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        // Gain is sampled once, after the source read, so one value applies to the whole buffer.
        float gain = volumeFunc();
        // Gains within 1e-6 of unity count as unity; for example 0.9999995 leaves the buffer
        // untouched.
        if (MathF.Abs(gain - 1f) > 0.000001f)
        {
            // Only the samples actually read are scaled, not the full requested count.
            for (int i = 0; i < read; i++)
                buffer[offset + i] *= gain;
        }
        return read;
    }
}
