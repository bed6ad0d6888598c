using System;
using NAudio.Wave;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Pass-through <see cref="ISampleProvider"/> that fires <see cref="Ended"/>
/// exactly once when its source returns fewer samples than requested — the
/// signal NAudio uses to indicate that a finite stream has reached its end.
/// </summary>
public sealed class TrackingSampleProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    private bool ended;

    public WaveFormat WaveFormat => source.WaveFormat;

    /// <summary>
    /// Invoked once, on the audio thread, the first time the source reports
    /// EOF. After that, <see cref="Read"/> still forwards (returning 0 or a
    /// short count from the underlying source) but no further callbacks fire.
    /// </summary>
    public event Action? Ended;

    public TrackingSampleProvider(ISampleProvider source)
    {
        this.source = source;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        // Any short read counts as the end, including 0. A source that returns short reads
        // mid-stream would fire Ended early.
        if (read < count && !ended)
        {
            ended = true;
            // Handlers run inside Read on the audio thread, so a slow handler delays this buffer.
            Ended?.Invoke();
        }
        return read;
    }
}
