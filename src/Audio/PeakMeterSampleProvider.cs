using System;
using NAudio.Wave;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Pass-through <see cref="ISampleProvider"/> that computes the per-buffer
/// peak amplitude, smooths it into a rolling envelope and fires
/// <see cref="PeakComputed"/> at a throttled cadence (≤ ~30 Hz).
///
/// The throttle uses <see cref="Environment.TickCount64"/> for monotonic
/// time. The event is raised on whatever thread NAudio reads from.
/// </summary>
public sealed class PeakMeterSampleProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    private long lastFireTicks;
    private const long FireIntervalMs = 33; // ~30 Hz
    private float envelope;

    public WaveFormat WaveFormat => source.WaveFormat;

    /// <summary>
    /// Fired with the rolling peak envelope (0..1). Subscribers should
    /// marshal to the UI thread before touching WPF objects.
    /// </summary>
    public event Action<float>? PeakComputed;

    public PeakMeterSampleProvider(ISampleProvider source)
    {
        this.source = source;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        // An empty read leaves the envelope and the throttle untouched.
        if (read <= 0) return read;

        float peak = 0f;
        for (int i = 0; i < read; i++)
        {
            float v = buffer[offset + i];
            float abs = v < 0 ? -v : v;
            if (abs > peak) peak = abs;
        }

        // The envelope rises instantly and decays by 15% toward the new peak per buffer. For
        // example, after a full-scale peak followed by silence it goes 1.0, 0.85, 0.7225.
        if (peak > envelope) envelope = peak;
        else envelope = envelope * 0.85f + peak * 0.15f;

        long now = Environment.TickCount64;
        // lastFireTicks starts at 0, so the very first non-empty buffer always fires.
        if (now - lastFireTicks >= FireIntervalMs)
        {
            lastFireTicks = now;
            PeakComputed?.Invoke(envelope);
        }

        return read;
    }
}
