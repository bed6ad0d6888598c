/*
 * Feeds fixed buffers from the Buffers source through MicGateSampleProvider,
 * SoundboardLimiterSampleProvider and PeakMeterSampleProvider, and checks each stage's output one
 * buffer at a time.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TheBoardOfEarrape.Audio;

namespace TheBoardOfEarrape.Tests;

/// <summary>The gate, limiter and meter stages of the mix.</summary>
public class SampleProviderTests
{
    private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    /// <summary>A source that returns each buffer in turn, then ends.</summary>
    private sealed class Buffers : ISampleProvider
    {
        private readonly Queue<float[]> queue;
        public Buffers(params float[][] buffers) => queue = new Queue<float[]>(buffers);
        public WaveFormat WaveFormat => Format;
        /// <summary>
        /// Ignores count and copies the whole next buffer, so each test sizes its read to match the
        /// queued buffer.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            if (queue.Count == 0) return 0;
            var next = queue.Dequeue();
            Array.Copy(next, 0, buffer, offset, next.Length);
            return next.Length;
        }
    }

    [Fact]
    public void The_mic_gate_silences_a_buffer_below_its_threshold_and_passes_one_above()
    {
        // With a threshold of 0.1, the first buffer peaks at 0.08 and is zeroed, and the second
        // peaks at 0.5 and passes unchanged.
        var gate = new MicGateSampleProvider(new Buffers(new[] { 0.05f, -0.08f }, new[] { 0.5f, -0.2f }), () => 0.1f);
        var buffer = new float[2];

        Assert.Equal(2, gate.Read(buffer, 0, 2));
        Assert.Equal(new[] { 0f, 0f }, buffer);
        Assert.False(gate.IsOpen);

        gate.Read(buffer, 0, 2);
        Assert.Equal(new[] { 0.5f, -0.2f }, buffer);
        Assert.True(gate.IsOpen);
    }

    [Fact]
    public void The_limiter_brings_a_peak_over_the_ceiling_down_to_it_and_leaves_quieter_buffers_alone()
    {
        // With a ceiling of 0.5, the first buffer peaks at 2, so every sample is scaled by 0.5 / 2
        // = 0.25, giving 2 → 0.5, -1 → -0.25 and 0.5 → 0.125. The second buffer peaks at 0.4 and
        // is left as it is.
        var limiter = new SoundboardLimiterSampleProvider(new Buffers(new[] { 2f, -1f, 0.5f }, new[] { 0.3f, -0.4f }), () => 0.5f);
        var loud = new float[3];
        var quiet = new float[2];

        limiter.Read(loud, 0, 3);
        limiter.Read(quiet, 0, 2);

        Assert.Equal(new[] { 0.5f, -0.25f, 0.125f }, loud);
        Assert.Equal(new[] { 0.3f, -0.4f }, quiet);
    }

    [Fact]
    public void The_peak_meter_envelope_decays_by_15_percent_a_buffer()
    {
        var meter = new PeakMeterSampleProvider(new Buffers(new[] { 1f }, new[] { 0f }, new[] { 0f }));
        var envelope = new List<float>();
        meter.PeakComputed += envelope.Add;

        for (int i = 0; i < 3; i++)
        {
            meter.Read(new float[1], 0, 1);
            Thread.Sleep(40); // the event fires at most every 33 ms
        }

        // A peak of 1 followed by two silent buffers gives 1, then 1 × 0.85 = 0.85, then 0.85 ×
        // 0.85 = 0.7225. Rounding absorbs float error.
        Assert.Equal(new[] { 1f, 0.85f, 0.7225f }, envelope.Select(e => MathF.Round(e, 4)));
    }
}
