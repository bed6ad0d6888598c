/*
 * Decodes an audio file into memory as interleaved float samples converted toward a target format.
 * Load opens a reader chosen by file extension, wraps it in channel-conversion and resampling
 * providers, drains that chain in one-second chunks and stores the result in an immutable
 * CachedSound. The reader is disposed whether decoding succeeds or throws, so the returned object
 * keeps no file open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Vorbis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TheBoardOfEarrape.Audio
{
    /// <summary>Immutable, fully decoded audio data for a single sound.</summary>
    public sealed class CachedSound
    {
        /// <summary>Interleaved float PCM samples matching <see cref="WaveFormat"/>.</summary>
        public float[] AudioData { get; }
        public WaveFormat WaveFormat { get; }
        public string SourcePath { get; }
        /// <summary>
        /// Private so instances come only from Load, after all decoding is finished.
        /// </summary>
        private CachedSound(float[] data, WaveFormat fmt, string path)
        {
            AudioData = data; WaveFormat = fmt; SourcePath = path;
        }

        public static CachedSound Load(string path, WaveFormat targetFormat)
        {
            // Holds the underlying reader so the finally block can dispose it even when conversion
            // or reading throws.
            IDisposable? disposable = null;
            try
            {
                ISampleProvider src;
                // The extension is lowercased, so ".OGG" also goes to the Vorbis reader.
                if (Path.GetExtension(path).ToLowerInvariant() == ".ogg")
                {
                    var vorbis = new VorbisWaveReader(path);
                    disposable = vorbis;
                    src = vorbis.ToSampleProvider();
                }
                else
                {
                    var afr = new AudioFileReader(path);
                    disposable = afr;
                    src = afr;
                }

                // Normalise channel count to match target.
                if (src.WaveFormat.Channels == 1 && targetFormat.Channels == 2)
                    src = new MonoToStereoSampleProvider(src);
                else if (src.WaveFormat.Channels == 2 && targetFormat.Channels == 1)
                    src = new StereoToMonoSampleProvider(src);
                else if (src.WaveFormat.Channels > 2)
                    src = DownmixToStereo(src);   // 5.1 / 7.1 safety net

                // Resample to target rate if necessary.
                if (src.WaveFormat.SampleRate != targetFormat.SampleRate)
                    src = new WdlResamplingSampleProvider(src, targetFormat.SampleRate);

                // Read all samples into memory.
                var allSamples = new List<float>(targetFormat.SampleRate * targetFormat.Channels * 4);
                // Holds one second of target-format samples, e.g. 44100 Hz stereo gives 88200
                // floats per read.
                var buf = new float[targetFormat.SampleRate * targetFormat.Channels];
                int read;
                // Read returning zero marks the end of the stream and ends the loop.
                while ((read = src.Read(buf, 0, buf.Length)) > 0)
                    for (int i = 0; i < read; i++) allSamples.Add(buf[i]);

                return new CachedSound(allSamples.ToArray(), targetFormat, path);
            }
            finally
            {
                disposable?.Dispose();
            }
        }

        /// <summary>
        /// Input channel 0 maps to output channel 0 and input channel 1 to output channel 1; any
        /// further channels are dropped.
        /// </summary>
        private static ISampleProvider DownmixToStereo(ISampleProvider source)
        {
            // Simple: use the first two channels.
            return new MultiplexingSampleProvider(new[] { source }, 2);
        }
    }
}
