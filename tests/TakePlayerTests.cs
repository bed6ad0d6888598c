/*
 * Opens a one-second silent WAV in TakePlayer with a crop from 0.25 to 0.5 and plays it on an
 * Output that only records state. Then checks how EnforceCropBounds treats positions before the
 * crop, inside it and at its end.
 */
using NAudio.Wave;
using TheBoardOfEarrape.Audio;

namespace TheBoardOfEarrape.Tests;

public class TakePlayerTests
{
    /// <summary>An output that only keeps its state, in place of the monitor device.</summary>
    private sealed class Output : IWavePlayer
    {
        public PlaybackState PlaybackState { get; private set; }
        public float Volume { get; set; } = 1;
        public WaveFormat OutputWaveFormat { get; private set; } = new();
        /// <summary>
        /// The empty accessors keep no handler, so this output never raises PlaybackStopped.
        /// </summary>
        public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
        public void Init(IWaveProvider waveProvider) => OutputWaveFormat = waveProvider.WaveFormat;
        public void Play() => PlaybackState = PlaybackState.Playing;
        public void Stop() => PlaybackState = PlaybackState.Stopped;
        public void Pause() => PlaybackState = PlaybackState.Paused;
        public void Dispose() { }
    }

    [Fact]
    public void Playback_starts_at_the_crop_start_and_stops_at_the_crop_end()
    {
        // 96000 samples of 16-bit stereo at 48 kHz make 48000 frames, which is one second.
        var path = TestAudio.Write(Path.Combine(TestAudio.NewFolder(), "take.wav"), new WaveFormat(48000, 16, 2), new float[96000]);
        using var player = new TakePlayer { CropStart01 = 0.25, CropEnd01 = 0.5 };
        player.Open(new WaveFileReader(path));

        player.Play(new Output());
        Assert.True(player.IsPlaying);
        Assert.Equal(0.25, player.Position01, 3);

        player.Seek(0.1);
        // A position before the crop start is pulled forward to 0.25.
        player.EnforceCropBounds();
        Assert.Equal(0.25, player.Position01, 3);

        player.Seek(0.4);
        player.EnforceCropBounds();
        Assert.True(player.IsPlaying);
        Assert.Equal(0.4, player.Position01, 3);

        // Reaching the crop end stops playback and moves the position back to the crop start.
        player.Seek(0.5);
        player.EnforceCropBounds();
        Assert.False(player.IsPlaying);
        Assert.Equal(0.25, player.Position01, 3);
    }
}
