using System;
using NAudio.Wave;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Per-buffer brick-wall limiter. Any buffer whose peak is above the
/// current ceiling gets attenuated; everything below is untouched.
///
/// Why a hard clip and not "compress" / "saturate": this is an emergency
/// fader, not a special effect, so the math has to be trivially safe —
/// we just rescale the offending buffer.
///
/// Also fires a low-frequency peak event for a level meter.
/// </summary>
public sealed class SoundboardLimiterSampleProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    private readonly Func<float> ceilingFunc;
    private long lastFireTicks;
    private const long FireIntervalMs = 33; // ~30 Hz
    private float envelope;

    public WaveFormat WaveFormat => source.WaveFormat;

    /// <summary>Rolling peak envelope (0..1), measured before limiting.</summary>
    public event Action<float>? PeakComputed;

    public SoundboardLimiterSampleProvider(ISampleProvider source, Func<float> ceilingFunc)
    {
        this.source = source;
        this.ceilingFunc = ceilingFunc;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        if (read <= 0) return read;

        float peakIn = 0f;
        for (int i = 0; i < read; i++)
        {
            float v = buffer[offset + i];
            float abs = v < 0 ? -v : v;
            if (abs > peakIn) peakIn = abs;
        }

        // The lower bound of 0.01 keeps the ceiling above zero, so the scale below never mutes a
        // buffer completely.
        float ceiling = Math.Clamp(ceilingFunc(), 0.01f, 1f);

        // The envelope is fed from the pre-limit peak, so the meter shows the input level, not the
        // limited output.
        if (peakIn > envelope) envelope = peakIn;
        else envelope = envelope * 0.85f + peakIn * 0.15f;

        if (peakIn > ceiling)
        {
            // Hard ceiling — every sample in this buffer gets the same gain
            // so the *peak* lands exactly at the ceiling and the waveform
            // stays recognisable.
            float scale = ceiling / peakIn;
            // For example, with ceiling 0.5 and a peak of 2.0, scale is 0.25 and every sample is
            // quartered.
            for (int i = 0; i < read; i++)
                buffer[offset + i] *= scale;
        }

        long now = Environment.TickCount64;
        if (now - lastFireTicks >= FireIntervalMs)
        {
            lastFireTicks = now;
            PeakComputed?.Invoke(envelope);
        }

        return read;
    }
}
