using System;
using NAudio.Wave;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Hard noise-gate for the outgoing voice stream. When the buffer's peak
/// falls below the user's threshold the provider zeroes its output, so
/// downstream apps receive true silence instead of low-level room noise.
///
/// Threshold semantics: linear amplitude 0 (always open) ... 1 (digital
/// full-scale).
///
/// Throttled to ~30 Hz like the peak meter, fires <see cref="PeakComputed"/>
/// with the rolling-peak envelope; <see cref="IsOpen"/> reflects the latest buffer.
/// </summary>
public sealed class MicGateSampleProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    private readonly Func<float> thresholdFunc;
    private long lastFireTicks;
    private const long FireIntervalMs = 33; // ~30 Hz
    private float envelope;

    public WaveFormat WaveFormat => source.WaveFormat;

    /// <summary>Fired ~30 Hz with the rolling-peak envelope (0..1).</summary>
    public event Action<float>? PeakComputed;

    /// <summary>True if the gate is currently passing audio (peak ≥ threshold).</summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// <paramref name="thresholdFunc"/> is read on every Read so the user's
    /// slider is live — moving it takes effect within a single buffer.
    /// </summary>
    public MicGateSampleProvider(ISampleProvider source, Func<float> thresholdFunc)
    {
        this.source = source;
        this.thresholdFunc = thresholdFunc;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        if (read <= 0) return read;

        float peak = 0f;
        for (int i = 0; i < read; i++)
        {
            float v = buffer[offset + i];
            float abs = v < 0 ? -v : v;
            if (abs > peak) peak = abs;
        }

        // The envelope is computed before muting, so the meter still shows mic level while the
        // gate is closed.
        if (peak > envelope) envelope = peak;
        else envelope = envelope * 0.85f + peak * 0.15f;

        // The threshold is read once per buffer, so gating decisions are whole-buffer and follow
        // the slider from the next Read.
        float threshold = thresholdFunc();
        // The gate compares the raw buffer peak, not the smoothed envelope. A threshold of 0 is
        // always open, because the peak is never negative.
        bool open = peak >= threshold;
        // This is written on the audio thread; readers on other threads see the last buffer's
        // state.
        IsOpen = open;

        // A closed gate still returns the full read count, so the stream keeps flowing as silence
        // rather than ending.
        if (!open)
        {
            // Hard mute. Zero the buffer so downstream actually sees silence.
            for (int i = 0; i < read; i++)
                buffer[offset + i] = 0f;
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
