using System;
using NAudio.Wave;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Smooth linear ramp to silence, so stopping a sound doesn't cut it
/// mid-waveform. After the configured duration the provider reports
/// end-of-stream.
///
/// Idempotent on repeat <see cref="BeginFadeOut"/> calls — a second call
/// never re-triggers an in-progress fade.
/// </summary>
public sealed class FadeOutSampleProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    private int totalSamples;     // length of the fade in samples (across all channels)
    private int remainingSamples; // when this hits zero we report EOS
    private bool fading;
    private bool done;

    public WaveFormat WaveFormat => source.WaveFormat;

    public FadeOutSampleProvider(ISampleProvider source)
    {
        this.source = source;
    }

    /// <summary>True once the fade has fully completed and Read has started reporting 0.</summary>
    public bool IsFinished => done;

    public void BeginFadeOut(int durationMs)
    {
        if (fading || done) return; // idempotent
        // This is samples per second across all channels. For example, 48000 Hz × 2 = 96000, so a
        // 500 ms fade spans 48000 samples.
        int samplesPerSecond = WaveFormat.SampleRate * WaveFormat.Channels;
        // Use sample counts so the linear ramp is exact-on-the-sample
        // rather than approximate-per-buffer. Avoids the audible "step"
        // you'd get from a buffer-rate gain ramp on small buffers.
        totalSamples = Math.Max(1, durationMs * samplesPerSecond / 1000);
        remainingSamples = totalSamples;
        fading = true;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Once done, the source is no longer read at all.
        if (done) return 0;

        int read = source.Read(buffer, offset, count);
        if (!fading || read <= 0) return read;

        for (int i = 0; i < read; i++)
        {
            // When the ramp runs out mid-buffer, the rest of that buffer is forced to silence.
            if (remainingSamples <= 0)
            {
                buffer[offset + i] = 0f;
            }
            else
            {
                // Gain steps from 1 (remaining == total) down to 1/total, one step per sample.
                float gain = (float)remainingSamples / totalSamples;
                buffer[offset + i] *= gain;
                remainingSamples--;
            }
        }

        // The buffer that finishes the ramp still carries its tail; the next Read reports EOS.
        if (remainingSamples == 0) done = true;
        return read;
    }
}
