using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TheBoardOfEarrape.Models;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Mixes the playing pads and sends them to two outputs: the monitor device, so the user hears the
/// board, and the virtual cable, which other apps use as a microphone. The cable also carries the
/// gated microphone and, when enabled, a second input; the master volume scales both outputs.
///
/// Each output reads its own pad mixer, so a pad voice is one chain per output and neither device
/// waits on the other's clock. A voice ends when its first chain ends; the other chains stop with it.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    /// <summary>The format pad sounds are decoded to and every mixer runs at.</summary>
    public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    private readonly MixingSampleProvider monitorPads = new(Format) { ReadFully = true };
    private readonly MixingSampleProvider cablePads = new(Format) { ReadFully = true };
    private readonly MixingSampleProvider cableMix = new(Format) { ReadFully = true };
    private readonly Func<float> micVolume, soundboardVolume, gateThreshold, limiterCeiling;
    private readonly Dictionary<Guid, List<Voice>> voices = new();
    private readonly List<IDisposable> devices = new();
    private readonly List<ISampleProvider> inputs = new();

    /// <summary>The gate's envelope of the microphone, raised on the audio thread.</summary>
    public event Action<float>? MicPeak;

    /// <summary>The limiter's envelope of the board, raised on the audio thread.</summary>
    public event Action<float>? OutPeak;

    /// <summary>What the monitor device plays: the board.</summary>
    public ISampleProvider MonitorMix { get; }

    /// <summary>What the virtual cable carries: the board, the microphone and the second input.</summary>
    public ISampleProvider CableMix { get; }

    /// <summary>Every level is read through its delegate on each buffer, so a slider is heard at once.</summary>
    public AudioEngine(Func<float> micVolume, Func<float> soundboardVolume, Func<float> masterVolume,
                       Func<float> gateThreshold, Func<float> limiterCeiling)
    {
        this.micVolume = micVolume;
        this.soundboardVolume = soundboardVolume;
        this.gateThreshold = gateThreshold;
        this.limiterCeiling = limiterCeiling;
        MonitorMix = new TrackingVolumeSampleProvider(Board(monitorPads), masterVolume);
        cableMix.AddMixerInput(Board(cablePads));
        CableMix = new TrackingVolumeSampleProvider(cableMix, masterVolume);
    }

    private ISampleProvider Board(ISampleProvider pads)
    {
        var limiter = new SoundboardLimiterSampleProvider(new TrackingVolumeSampleProvider(pads, soundboardVolume), limiterCeiling);
        limiter.PeakComputed += peak => OutPeak?.Invoke(peak);
        return limiter;
    }

    /// <summary>
    /// Opens the devices, in place of any opened before. A missing monitor falls back to the
    /// default render device and a missing cable to the one VirtualCableDetector finds; a device
    /// that is still missing, or fails to open, leaves its part silent.
    /// </summary>
    public void Start(string? monitorId, string? cableId, string? micId, string? secondInputId)
    {
        Stop();
        if (OpenInput(micId) is { } mic)
        {
            var gate = new MicGateSampleProvider(mic, gateThreshold);
            gate.PeakComputed += peak => MicPeak?.Invoke(peak);
            AddInput(new TrackingVolumeSampleProvider(gate, micVolume));
        }
        if (OpenInput(secondInputId) is { } second) AddInput(second);
        Play(() => CreateMonitorOutput(monitorId), MonitorMix);
        Play(() => CreateOutput(OpenDevice(cableId, DataFlow.Render)
                                ?? OpenDevice(VirtualCableDetector.FindCableInput()?.Id, DataFlow.Render)), CableMix);
    }

    /// <summary>The monitor device (the configured one, else the default), ready to play; null when there is none.</summary>
    public static IWavePlayer? CreateMonitorOutput(string? monitorId)
        => CreateOutput(OpenDevice(monitorId, DataFlow.Render) ?? DeviceEnumerator.GetDefault(DataFlow.Render));

    private static IWavePlayer? CreateOutput(MMDevice? device)
        => device == null ? null : new WasapiOut(device, AudioClientShareMode.Shared, true, 50);

    public void Stop()
    {
        foreach (var input in inputs) cableMix.RemoveMixerInput(input);
        inputs.Clear();
        foreach (var device in devices) device.Dispose();
        devices.Clear();
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Plays a pad's sound as its mode asks. PlayPause: while the pad still plays, a trigger fades
    /// it out over fadeOutMs (0 stops at once); otherwise the sound starts from the beginning.
    /// Spam: every trigger starts another voice over those still playing.
    /// </summary>
    public void Trigger(Guid padId, CachedSound sound, PlaybackMode mode, Func<float> volume, int fadeOutMs)
    {
        Voice voice;
        lock (voices)
        {
            if (!voices.TryGetValue(padId, out var playing)) voices[padId] = playing = new List<Voice>();
            if (mode == PlaybackMode.PlayPause && playing.Count > 0)
            {
                foreach (var v in playing) v.FadeOut();
                return;
            }
            voice = new Voice(this, padId, fadeOutMs, sound, volume, monitorPads, cablePads);
            playing.Add(voice);
        }
        // The mixers are joined outside the lock: a mixer holds its own lock while a voice ends.
        voice.Start();
    }

    public bool IsPlaying(Guid padId)
    {
        lock (voices) return voices.TryGetValue(padId, out var playing) && playing.Count > 0;
    }

    /// <summary>Fades out the pad's playing voices over its fade time, and starts nothing.</summary>
    public void StopPad(Guid padId)
    {
        lock (voices)
            if (voices.TryGetValue(padId, out var playing))
                foreach (var voice in playing) voice.FadeOut();
    }

    /// <summary>Fades out every playing voice over its pad's fade time.</summary>
    public void StopAll()
    {
        lock (voices)
            foreach (var voice in voices.Values.SelectMany(v => v)) voice.FadeOut();
    }

    private void Ended(Voice voice)
    {
        lock (voices)
            if (voices.TryGetValue(voice.PadId, out var playing)) playing.Remove(voice);
    }

    private void Play(Func<IWavePlayer?> open, ISampleProvider mix)
    {
        IWavePlayer? output = null;
        try
        {
            output = open();
            if (output == null) return;
            output.Init(mix.ToWaveProvider());
            output.Play();
            devices.Add(output);
        }
        // Whatever a device fails with, its part stays silent and the rest goes on.
        catch (Exception)
        {
            output?.Dispose();
        }
    }

    /// <summary>A capture device as a source in the mixers' format, or null when it is missing or won't start.</summary>
    private ISampleProvider? OpenInput(string? id)
    {
        WasapiCapture? capture = null;
        try
        {
            var device = OpenDevice(id, DataFlow.Capture);
            if (device == null) return null;
            capture = new WasapiCapture(device, false, 50);
            UsePlainFloat(capture);
            var buffer = new BufferedWaveProvider(capture.WaveFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromMilliseconds(200),
            };
            capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            capture.StartRecording();
            devices.Add(capture);
            ISampleProvider source = buffer.ToSampleProvider();
            if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
            else if (source.WaveFormat.Channels > 2) source = new MultiplexingSampleProvider(new[] { source }, 2);
            if (source.WaveFormat.SampleRate != Format.SampleRate) source = new WdlResamplingSampleProvider(source, Format.SampleRate);
            return source;
        }
        catch (Exception)
        {
            capture?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// The shared-mode capture format is extensible float, which NAudio's converters,
    /// AudioFileReader and ComputePeak don't take; the plain float tag describes the same samples.
    /// </summary>
    internal static void UsePlainFloat(WasapiCapture capture)
        => capture.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(capture.WaveFormat.SampleRate, capture.WaveFormat.Channels);

    private void AddInput(ISampleProvider input)
    {
        inputs.Add(input);
        cableMix.AddMixerInput(input);
    }

    private static MMDevice? OpenDevice(string? id, DataFlow flow)
        => string.IsNullOrEmpty(id) ? null : DeviceEnumerator.GetById(id, flow);

    /// <summary>One trigger of a pad: a chain per output, ending together.</summary>
    private sealed class Voice
    {
        private readonly AudioEngine engine;
        private readonly int fadeOutMs;
        private readonly List<Chain> chains = new();
        private int ended;

        /// <summary>Builds a chain per mixer: CachedSound → pad volume → fade → end tracking.</summary>
        public Voice(AudioEngine engine, Guid padId, int fadeOutMs, CachedSound sound, Func<float> volume,
                     params MixingSampleProvider[] mixers)
        {
            this.engine = engine;
            PadId = padId;
            this.fadeOutMs = fadeOutMs;
            foreach (var mixer in mixers)
            {
                var source = new CachedSoundSampleProvider(sound);
                var fade = new FadeOutSampleProvider(new TrackingVolumeSampleProvider(source, volume));
                var output = new TrackingSampleProvider(fade);
                output.Ended += End;
                chains.Add(new Chain(mixer, source, fade, output));
            }
        }

        public Guid PadId { get; }

        public void Start()
        {
            foreach (var c in chains) c.Mixer.AddMixerInput(c.Output);
        }

        public void FadeOut()
        {
            foreach (var c in chains) c.Fade.BeginFadeOut(fadeOutMs);
        }

        /// <summary>
        /// Runs on the audio thread of the output that reached the end first. The other chains are
        /// stopped, and taken out of their mixers from the thread pool, since this thread holds its
        /// own mixer's lock and an output that is not running never reads its chain to the end.
        /// </summary>
        private void End()
        {
            if (Interlocked.Exchange(ref ended, 1) == 1) return;
            foreach (var c in chains)
            {
                c.Source.Stop();
                ThreadPool.QueueUserWorkItem(_ => c.Mixer.RemoveMixerInput(c.Output));
            }
            engine.Ended(this);
        }

        private sealed record Chain(MixingSampleProvider Mixer, CachedSoundSampleProvider Source,
                                    FadeOutSampleProvider Fade, ISampleProvider Output);
    }
}
