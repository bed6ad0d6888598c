using NAudio.Wave;
using System;

namespace TheBoardOfEarrape.Audio
{
    /// <summary>
    /// Lightweight <see cref="ISampleProvider"/> that reads from an in-memory
    /// <see cref="CachedSound"/> without file I/O.  Zero allocations per read call.
    /// </summary>
    public sealed class CachedSoundSampleProvider : ISampleProvider
    {
        private readonly CachedSound sound;
        private long position;

        public WaveFormat WaveFormat => sound.WaveFormat;
        public bool Stopped { get; private set; }

        public CachedSoundSampleProvider(CachedSound sound) => this.sound = sound;

        public int Read(float[] buffer, int offset, int count)
        {
            // Returning 0 once stopped tells the mixer that this source has ended.
            if (Stopped) return 0;

            // Positions and counts are in floats, not frames. The remaining length is clamped to
            // count, so the last read can be shorter than asked.
            int available = (int)Math.Min(sound.AudioData.Length - position, count);
            if (available <= 0) return 0;

            Array.Copy(sound.AudioData, position, buffer, offset, available);
            position += available;
            return available;
        }

        /// <summary>
        /// Stop only sets a flag. The next Read call sees it, and nothing is rewound.
        /// </summary>
        public void Stop() => Stopped = true;
    }
}
