using NAudio.Vorbis;
using NAudio.Wave;
using TheBoardOfEarrape.Services;

namespace TheBoardOfEarrape.Tests;

public class WaveCropperTests
{
    /// <summary>1000 frames of 16-bit stereo whose left sample is the frame's number.</summary>
    private static string Numbered()
    {
        var path = Path.Combine(TestAudio.NewFolder(), "take.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 2));
        var samples = Enumerable.Range(0, 1000).SelectMany(i => new[] { (short)i, (short)-i }).ToArray();
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    private static List<int> Frames(string path)
    {
        using var reader = new WaveFileReader(path);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        return Enumerable.Range(0, bytes.Length / 4).Select(f => (int)BitConverter.ToInt16(bytes, f * 4)).ToList();
    }

    [Fact]
    public void A_crop_keeps_exactly_the_frames_between_the_bounds()
    {
        var cropped = WaveCropper.CropToNewFile(Numbered(), 0.25, 0.5);

        Assert.Equal(Enumerable.Range(250, 250), Frames(cropped));
    }

    [Fact]
    public void A_cut_keeps_the_frames_before_the_start_and_after_the_end()
    {
        var cut = WaveCropper.CutMiddleSegmentToNewFile(Numbered(), 0.25, 0.5);

        Assert.Equal(Enumerable.Range(0, 250).Concat(Enumerable.Range(500, 500)), Frames(cut));
    }

    [Fact]
    public void Equal_or_reversed_bounds_are_refused()
    {
        var take = Numbered();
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
        Assert.Equal(source.Length / 2, result.Length, (double)result.WaveFormat.BlockAlign);
    }
}
