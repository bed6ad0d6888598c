using NAudio.Wave;
using TheBoardOfEarrape.Audio;
using TheBoardOfEarrape.Models;

namespace TheBoardOfEarrape.Tests;

/// <summary>Pads played through the engine's chain, read from its mixes as the devices would read them.</summary>
public class AudioEngineTests
{
    private const int Buffer = 960; // 10 ms of 48 kHz stereo

    private static CachedSound Sound(float value, double seconds)
    {
        var path = Path.Combine(TestAudio.NewFolder(), "pad.wav");
        TestAudio.Write(path, AudioEngine.Format, TestAudio.Constant(value, (int)(seconds * 96000)));
        return CachedSound.Load(path, AudioEngine.Format);
    }

    private static AudioEngine Engine(float soundboard = 1f, float master = 1f, float ceiling = 1f)
        => new(() => 1f, () => soundboard, () => master, () => 0f, () => ceiling);

    [Fact]
    public void A_pad_at_volume_half_reaches_both_outputs_at_half_amplitude()
    {
        var engine = Engine();
        engine.Trigger(Guid.NewGuid(), Sound(0.8f, 0.5), PlaybackMode.PlayPause, () => 0.5f, 0);

        Assert.All(TestAudio.Read(engine.MonitorMix, Buffer), s => Assert.Equal(0.4f, s, 4));
        Assert.All(TestAudio.Read(engine.CableMix, Buffer), s => Assert.Equal(0.4f, s, 4));
    }

    [Fact]
    public void The_board_passes_the_soundboard_volume_the_limiter_and_the_master_volume()
    {
        var engine = Engine(soundboard: 0.5f, master: 0.5f, ceiling: 0.25f);
        engine.Trigger(Guid.NewGuid(), Sound(0.8f, 0.5), PlaybackMode.Spam, () => 1f, 0);

        // 0.8 × 0.5 = 0.4, limited to the 0.25 ceiling, then halved by the master.
        Assert.All(TestAudio.Read(engine.MonitorMix, Buffer), s => Assert.Equal(0.125f, s, 4));
    }

    [Fact]
    public void A_play_pause_retrigger_fades_the_pad_out_and_ends_it()
    {
        var engine = Engine();
        var pad = Guid.NewGuid();
        var sound = Sound(0.8f, 1);
        engine.Trigger(pad, sound, PlaybackMode.PlayPause, () => 1f, 20);
        TestAudio.Read(engine.MonitorMix, Buffer);

        engine.Trigger(pad, sound, PlaybackMode.PlayPause, () => 1f, 20);
        var fade = TestAudio.Read(engine.MonitorMix, Buffer * 2);

        // The whole 20 ms ramp down to silence, then nothing more.
        Assert.Equal(0.8f, fade[0], 4);
        Assert.Equal(0.4f, fade[Buffer], 2);
        Assert.Equal(0f, fade[^1], 3);
        Assert.All(TestAudio.Read(engine.MonitorMix, Buffer), s => Assert.Equal(0f, s));
        Assert.False(engine.IsPlaying(pad));

        // Once ended, the next trigger plays the sound again from its start.
        engine.Trigger(pad, sound, PlaybackMode.PlayPause, () => 1f, 20);
        Assert.Equal(0.8f, TestAudio.Read(engine.MonitorMix, Buffer)[0], 4);
        Assert.True(engine.IsPlaying(pad));
    }

    [Fact]
    public void A_spam_retrigger_plays_over_the_voice_still_playing()
    {
        var engine = Engine();
        var pad = Guid.NewGuid();
        var sound = Sound(0.2f, 1);
        engine.Trigger(pad, sound, PlaybackMode.Spam, () => 1f, 0);
        TestAudio.Read(engine.MonitorMix, Buffer);

        engine.Trigger(pad, sound, PlaybackMode.Spam, () => 1f, 0);

        Assert.All(TestAudio.Read(engine.MonitorMix, Buffer), s => Assert.Equal(0.4f, s, 4));
    }

    [Fact]
    public void Stop_all_fades_out_every_playing_pad()
    {
        var engine = Engine();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        engine.Trigger(first, Sound(0.2f, 1), PlaybackMode.PlayPause, () => 1f, 0);
        engine.Trigger(second, Sound(0.2f, 1), PlaybackMode.Spam, () => 1f, 5);

        engine.StopAll();
        TestAudio.Read(engine.MonitorMix, Buffer);

        Assert.All(TestAudio.Read(engine.MonitorMix, Buffer), s => Assert.Equal(0f, s));
        Assert.False(engine.IsPlaying(first));
        Assert.False(engine.IsPlaying(second));
    }

    [Fact]
    public void Stop_fades_out_every_voice_of_its_pad_and_starts_nothing_on_a_silent_one()
    {
        var engine = Engine();
        Guid spam = Guid.NewGuid(), silent = Guid.NewGuid();
        var sound = Sound(0.2f, 1);
        engine.Trigger(spam, sound, PlaybackMode.Spam, () => 1f, 5);
        engine.Trigger(spam, sound, PlaybackMode.Spam, () => 1f, 5);

        engine.StopPad(spam);
        engine.StopPad(silent);
        TestAudio.Read(engine.MonitorMix, Buffer);

        Assert.All(TestAudio.Read(engine.MonitorMix, Buffer), s => Assert.Equal(0f, s));
        Assert.False(engine.IsPlaying(spam));
        Assert.False(engine.IsPlaying(silent));
    }

    [Fact]
    public void A_sound_that_plays_to_its_end_reports_the_end_once()
    {
        var chain = new TrackingSampleProvider(new FadeOutSampleProvider(new CachedSoundSampleProvider(Sound(0.5f, 0.01))));
        int ended = 0;
        chain.Ended += () => ended++;

        for (int i = 0; i < 4; i++) TestAudio.Read(chain, Buffer);

        Assert.Equal(1, ended);
    }
}
