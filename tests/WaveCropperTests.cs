/*
 * Builds WAV takes whose frames carry their own index, crops or cuts them with WaveCropper, and
 * reads the left samples back to check exactly which frames survive. Bounds are fractions of the
 * take's length. An Ogg is also cropped, and its result is compared with what VorbisWaveReader
 * decodes.
 */
using NAudio.Vorbis;
using NAudio.Wave;
using TheBoardOfEarrape.Services;

namespace TheBoardOfEarrape.Tests;

public class WaveCropperTests
{
    /// <summary>
    /// 60000 frames of stereo whose left sample is the frame's number: more than one 64 KB chunk
    /// of the fast paths, and at 24 bits a block (6 bytes) that 64 KB is no multiple of.
    /// </summary>
    private static string Numbered(int bits)
    {
        var path = Path.Combine(TestAudio.NewFolder(), "take.wav");
        var format = new WaveFormat(44100, bits, 2);
        // BlockAlign is 4 bytes at 16 bits and 6 bytes at 24 bits, so the data is 240000 or 360000
        // bytes.
        var bytes = new byte[60000 * format.BlockAlign];
        for (int i = 0; i < 60000; i++)
            BitConverter.GetBytes(i).AsSpan(0, bits / 8).CopyTo(bytes.AsSpan(i * format.BlockAlign));
        using var writer = new WaveFileWriter(path, format);
        writer.Write(bytes, 0, bytes.Length);
        return path;
    }

    private static List<int> Frames(string path)
    {
        using var reader = new WaveFileReader(path);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        int align = reader.WaveFormat.BlockAlign, size = reader.WaveFormat.BitsPerSample / 8;
        return Enumerable.Range(0, bytes.Length / align).Select(f =>
        {
            var sample = new byte[4];
            bytes.AsSpan(f * align, size).CopyTo(sample);
            return BitConverter.ToInt32(sample);
        }).ToList();
    }

    [Theory]
    [InlineData(16)]
    [InlineData(24)]
    public void A_crop_keeps_exactly_the_frames_between_the_bounds(int bits)
    {
        var cropped = WaveCropper.CropToNewFile(Numbered(bits), 0.25, 0.5);

        // 0.25 and 0.5 of 60000 frames are 15000 and 30000, so frames 15000 to 29999 are kept.
        Assert.Equal(Enumerable.Range(15000, 15000), Frames(cropped));
    }

    [Theory]
    [InlineData(16)]
    [InlineData(24)]
    public void A_cut_keeps_the_frames_before_the_start_and_after_the_end(int bits)
    {
        var cut = WaveCropper.CutMiddleSegmentToNewFile(Numbered(bits), 0.25, 0.5);

        // Frames 15000 to 29999 are removed, which leaves 0 to 14999 and 30000 to 59999.
        Assert.Equal(Enumerable.Range(0, 15000).Concat(Enumerable.Range(30000, 30000)), Frames(cut));
    }

    [Fact]
    public void Equal_or_reversed_bounds_are_refused()
    {
        var take = Numbered(16);
        Assert.Throws<ArgumentException>(() => WaveCropper.CropToNewFile(take, 0.7, 0.7));
        Assert.Throws<ArgumentException>(() => WaveCropper.CropToNewFile(take, 0.6, 0.3));
        Assert.Throws<ArgumentException>(() => WaveCropper.CutMiddleSegmentToNewFile(take, 0.7, 0.7));
        Assert.Throws<ArgumentException>(() => WaveCropper.CutMiddleSegmentToNewFile(take, 0.6, 0.3));
    }

    [Fact]
    public void An_ogg_is_cropped_through_the_decoder_to_a_wav_of_the_expected_length()
    {
        var ogg = Path.Combine(TestAudio.NewFolder(), "tone.ogg");
        File.Copy(TestAudio.Ogg, ogg);

        var cropped = WaveCropper.CropToNewFile(ogg, 0, 0.5);

        using var source = new VorbisWaveReader(ogg);
        using var result = new WaveFileReader(cropped);
        Assert.Equal(source.WaveFormat, result.WaveFormat);
        // The result should be half the decoded length, allowed to differ by up to one frame's
        // bytes.
        Assert.Equal(source.Length / 2, result.Length, (double)result.WaveFormat.BlockAlign);
    }
}
