using System;
using System.IO;
using NAudio.Wave;
using NAudio.Vorbis;

namespace TheBoardOfEarrape.Services;

/// <summary>
/// Nondestructive trim of a WAV/OGG to a new WAV file next to the source.
///
/// Fast path for WAV files: read the source bytes directly, seek to the
/// start offset, copy until the end offset, and write them to a new WAV
/// file. No PCM decode happens at all aside from the final byte copy, so
/// long sources crop quickly.
///
/// OGG still goes through the decode/re-encode path because we don't have
/// a Vorbis encoder in the stack (only NAudio.Vorbis's decoder).
/// </summary>
public static class WaveCropper
{
    /// <summary>
    /// Crop to a new file next to the source and return the path.
    /// </summary>
    public static string CropToNewFile(string sourcePath, double startFraction, double endFraction)
    {
        // Fractions are clamped first so out-of-range input can't index past the source; equal or
        // reversed bounds are still rejected afterwards, e.g. (0.7, 0.7) throws.
        startFraction = Math.Clamp(startFraction, 0, 1);
        endFraction = Math.Clamp(endFraction, 0, 1);
        if (endFraction <= startFraction) throw new ArgumentException("End must be greater than start.");

        var dir = Path.GetDirectoryName(sourcePath) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        // The time-of-day suffix (hours to milliseconds) keeps repeated crops from overwriting
        // each other, but two crops of the same source within one millisecond would get the same
        // name.
        var outPath = Path.Combine(dir, $"{stem}_crop_{DateTime.Now:HHmmssfff}.wav");

        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        // Only a ".wav" extension (any case) takes the byte-copy path; every other extension is
        // decoded to float samples.
        if (ext == ".wav")
            CropWavFastPath(sourcePath, outPath, startFraction, endFraction);
        else
            CropViaDecode(sourcePath, outPath, startFraction, endFraction);

        return outPath;
    }

    /// <summary>
    /// Cut out the middle section between <paramref name="startFraction"/> and
    /// <paramref name="endFraction"/>, keeping everything before start and everything
    /// after end. Result is a single WAV containing the concatenation.
    ///
    /// Same fast/decode dispatch as CropToNewFile.
    /// </summary>
    public static string CutMiddleSegmentToNewFile(string sourcePath, double startFraction, double endFraction)
    {
        startFraction = Math.Clamp(startFraction, 0, 1);
        endFraction = Math.Clamp(endFraction, 0, 1);
        // Same clamp and ordering rule as CropToNewFile; a cut of (0, 1) is allowed and yields a
        // WAV with no audio data.
        if (endFraction <= startFraction) throw new ArgumentException("End must be greater than start.");

        var dir = Path.GetDirectoryName(sourcePath) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        var outPath = Path.Combine(dir, $"{stem}_cut_{DateTime.Now:HHmmssfff}.wav");

        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (ext == ".wav")
            CutWavFastPath(sourcePath, outPath, startFraction, endFraction);
        else
            CutViaDecode(sourcePath, outPath, startFraction, endFraction);

        return outPath;
    }

    // ---- WAV: cut mid-segment -----------------------------------------
    private static void CutWavFastPath(string sourcePath, string outPath, double startFraction, double endFraction)
    {
        using var reader = new WaveFileReader(sourcePath);
        var fmt = reader.WaveFormat;
        var blockAlign = Math.Max(1, fmt.BlockAlign);

        var totalBytes = reader.Length;
        // Offsets are byte positions within the PCM data, not the file, so the header never
        // counts. With 1,000,000 data bytes and startFraction 0.25 the raw offset is 250,000
        // before snapping.
        var startOffset = (long)(totalBytes * startFraction);
        var endOffset   = (long)(totalBytes * endFraction);
        // Rounding down to a multiple of BlockAlign keeps every copied region starting on a whole
        // frame; with 16-bit stereo (BlockAlign 4), 250,001 becomes 250,000.
        startOffset -= startOffset % blockAlign;
        endOffset   -= endOffset   % blockAlign;
        // When snapping collapses both offsets onto one frame, the removed region is widened to a
        // single frame, capped at the data length.
        if (endOffset <= startOffset) endOffset = Math.Min(totalBytes, startOffset + blockAlign);

        using var writer = new WaveFileWriter(outPath, fmt);
        // WaveFileReader reads whole blocks only, so the buffer holds a whole number of them.
        var buf = new byte[64 * 1024 / blockAlign * blockAlign];

        // Copy first 0..start region.
        reader.Position = 0;
        // Head and tail are copied in order into one writer, so the output is the audio before
        // startOffset followed directly by the audio after endOffset.
        var remainingHead = startOffset;
        while (remainingHead > 0)
        {
            var want = (int)Math.Min(buf.Length, remainingHead);
            var read = reader.Read(buf, 0, want);
            // A short or zero read ends the loop early instead of spinning, so a truncated data
            // chunk gives a shorter output rather than a hang.
            if (read <= 0) break;
            writer.Write(buf, 0, read);
            remainingHead -= read;
        }

        // Copy end_offset..totalBytes region.
        reader.Position = endOffset;
        // Position was moved to endOffset above, so the tail copy resumes after the removed
        // section rather than where the head copy stopped.
        var remainingTail = totalBytes - endOffset;
        while (remainingTail > 0)
        {
            var want = (int)Math.Min(buf.Length, remainingTail);
            var read = reader.Read(buf, 0, want);
            if (read <= 0) break;
            writer.Write(buf, 0, read);
            remainingTail -= read;
        }
    }

    // ---- OGG: cut mid-segment (decode + re-encode) --------------------
    private static void CutViaDecode(string sourcePath, string outPath, double startFraction, double endFraction)
    {
        IDisposable? disposeHolder = null;
        try
        {
            ISampleProvider samples;
            TimeSpan total;
            if (Path.GetExtension(sourcePath).ToLowerInvariant() == ".ogg")
            {
                var vorbis = new VorbisWaveReader(sourcePath);
                // Storing the reader before anything else can throw lets the finally block dispose
                // it even when later setup fails.
                disposeHolder = vorbis;
                samples = vorbis.ToSampleProvider();
                total = vorbis.TotalTime;
            }
            else
            {
                var af = new AudioFileReader(sourcePath);
                disposeHolder = af;
                samples = af;
                total = af.TotalTime;
            }

            var fmt = samples.WaveFormat;
            // Sample counts here are interleaved values, not frames: 10 s of 44,100 Hz stereo
            // gives 882,000. TotalTime may be an estimate, so this count can differ slightly from
            // what Read actually returns.
            var totalSampleCount = (long)(total.TotalSeconds * fmt.SampleRate * fmt.Channels);
            var startSample = (long)(totalSampleCount * startFraction);
            var endSample   = (long)(totalSampleCount * endFraction);
            // Rounding to a multiple of the channel count keeps cut points on frame boundaries so
            // channels never swap in the output.
            startSample -= startSample % fmt.Channels;
            endSample   -= endSample   % fmt.Channels;
            if (endSample <= startSample) endSample = Math.Min(totalSampleCount, startSample + fmt.Channels);

            using var writer = new WaveFileWriter(outPath, fmt);
            // The buffer holds one second of interleaved samples, bounding memory no matter how
            // long the source is.
            var block = fmt.SampleRate * fmt.Channels;
            var buf = new float[block];
            long readSample = 0;
            int n;
            while ((n = samples.Read(buf, 0, buf.Length)) > 0)
            {
                var blockStart = readSample;
                var blockEnd   = readSample + n;

                // Portion before the cut: [blockStart, startSample]
                var headLo = blockStart;
                var headHi = Math.Min(blockEnd, startSample);
                if (headHi > headLo)
                {
                    var takeIdx = (int)(headLo - blockStart);
                    var takeLen = (int)(headHi - headLo);
                    writer.WriteSamples(buf, takeIdx, takeLen);
                }

                // Portion after the cut: [endSample, blockEnd]
                var tailLo = Math.Max(blockStart, endSample);
                var tailHi = blockEnd;
                if (tailHi > tailLo)
                {
                    var takeIdx = (int)(tailLo - blockStart);
                    var takeLen = (int)(tailHi - tailLo);
                    writer.WriteSamples(buf, takeIdx, takeLen);
                }

                // readSample tracks the absolute sample index of the next block, which is what
                // makes the per-block intersections line up with startSample and endSample.
                readSample = blockEnd;
            }
        }
        finally
        {
            disposeHolder?.Dispose();
        }
    }

    // ---- WAV: fast path ------------------------------------------------
    private static void CropWavFastPath(string sourcePath, string outPath, double startFraction, double endFraction)
    {
        // Open a WaveFileReader to get format info, then read the raw PCM
        // bytes between sample boundaries and write a fresh WAV with the
        // same format. No decode, no resampling, no float conversion.
        using var reader = new WaveFileReader(sourcePath);
        var fmt = reader.WaveFormat;
        var blockAlign = Math.Max(1, fmt.BlockAlign);

        var totalBytes = reader.Length;
        var startOffset = (long)(totalBytes * startFraction);
        var endOffset   = (long)(totalBytes * endFraction);

        // Snap to block boundaries so we don't tear a sample mid-frame.
        startOffset -= startOffset % blockAlign;
        endOffset   -= endOffset   % blockAlign;
        if (endOffset <= startOffset) endOffset = Math.Min(totalBytes, startOffset + blockAlign);

        // Setting Position on the reader is relative to the start of the data chunk, so the header
        // is skipped automatically.
        reader.Position = startOffset;
        using var writer = new WaveFileWriter(outPath, fmt);

        // About 64KB, a whole number of blocks, since WaveFileReader reads whole blocks only —
        // fast, memory-bounded regardless of source size.
        var chunk = 64 * 1024 / blockAlign * blockAlign;
        var buf = new byte[chunk];
        var remaining = endOffset - startOffset;

        while (remaining > 0)
        {
            var want = (int)Math.Min(chunk, remaining);
            var read = reader.Read(buf, 0, want);
            if (read <= 0) break;
            writer.Write(buf, 0, read);
            remaining -= read;
        }
    }

    // ---- OGG: decode-based path ---------------------------------------
    private static void CropViaDecode(string sourcePath, string outPath, double startFraction, double endFraction)
    {
        IDisposable? disposeHolder = null;
        try
        {
            ISampleProvider samples;
            TimeSpan total;

            if (Path.GetExtension(sourcePath).ToLowerInvariant() == ".ogg")
            {
                var vorbis = new VorbisWaveReader(sourcePath);
                disposeHolder = vorbis;
                samples = vorbis.ToSampleProvider();
                total = vorbis.TotalTime;
            }
            else
            {
                var af = new AudioFileReader(sourcePath);
                disposeHolder = af;
                samples = af;
                total = af.TotalTime;
            }

            var fmt = samples.WaveFormat;
            var totalSampleCount = (long)(total.TotalSeconds * fmt.SampleRate * fmt.Channels);
            var startSample = (long)(totalSampleCount * startFraction);
            var endSample   = (long)(totalSampleCount * endFraction);
            startSample -= startSample % fmt.Channels;
            endSample   -= endSample   % fmt.Channels;
            if (endSample <= startSample) endSample = Math.Min(totalSampleCount, startSample + fmt.Channels);

            // Decoded streams can't be trusted to seek exactly, so the start is reached by reading
            // and discarding samples.
            var skipCount = startSample;
            var writeCount = endSample - startSample;

            using var writer = new WaveFileWriter(outPath, fmt);
            var block = fmt.SampleRate * fmt.Channels;
            var buf = new float[block];

            // Skip to start.
            long skipped = 0;
            while (skipped < skipCount)
            {
                // Reads are capped at the remaining skip count so the first write begins exactly
                // at startSample rather than mid-buffer.
                var toRead = (int)Math.Min(buf.Length, skipCount - skipped);
                var read = samples.Read(buf, 0, toRead);
                if (read <= 0) break;
                skipped += read;
            }

            long written = 0;
            while (written < writeCount)
            {
                var toRead = (int)Math.Min(buf.Length, writeCount - written);
                var read = samples.Read(buf, 0, toRead);
                if (read <= 0) break;
                writer.WriteSamples(buf, 0, read);
                written += read;
            }
        }
        finally
        {
            disposeHolder?.Dispose();
        }
    }
}
