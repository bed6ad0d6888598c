using NAudio.Wave;
using TheBoardOfEarrape.Audio;

namespace TheBoardOfEarrape.Tests;

public class CachedSoundTests
{
    [Fact]
    public void A_mono_44k_wav_loads_as_stereo_48k()
    {
        var path = TestAudio.Write(Path.Combine(TestAudio.NewFolder(), "mono.wav"), new WaveFormat(44100, 16, 1), TestAudio.Constant(0.5f, 4410));

        var sound = CachedSound.Load(path, AudioEngine.Format);

        Assert.Equal(AudioEngine.Format, sound.WaveFormat);
        // 0.1 s at 48 kHz is 4800 frames; the resampler may hold back a few at the end.
        Assert.InRange(sound.AudioData.Length / 2, 4700, 4800);
        for (int i = 0; i < sound.AudioData.Length; i += 2)
            Assert.Equal(sound.AudioData[i], sound.AudioData[i + 1]);
        Assert.Equal(0.5f, sound.AudioData[2400], 2);
    }

    [Fact]
    public void An_ogg_loads_through_the_vorbis_reader()
    {
        var sound = CachedSound.Load(TestAudio.Ogg, AudioEngine.Format);

        // The file holds 0.5 s of a 440 Hz tone at about a third of full scale.
        Assert.InRange(sound.AudioData.Length / 2, 23900, 24000);
        Assert.InRange(sound.AudioData.Max(), 0.25f, 0.5f);
    }
}
