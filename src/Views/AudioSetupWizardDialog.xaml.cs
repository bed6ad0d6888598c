/*
 * Runs a three-step mix check: an intro that checks the configured devices, a timed recording of
 * the mic and a loopback capture of the monitor output into two temporary WAV files, and a tune
 * step that loops both files through live volume stages. The countdown timer starts capture, the
 * 60 ms tick timer drives the meters and the time limit, and FinishRecording closes the files
 * before StartPlayback reopens them. Audio callbacks and the UI share the peak and live-volume
 * fields. The view model is only written on Apply, and closing the window tears down every engine
 * and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TheBoardOfEarrape.Audio;
using TheBoardOfEarrape.Services;
using TheBoardOfEarrape.ViewModels;

namespace TheBoardOfEarrape.Views
{
    public partial class AudioSetupWizardDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Recording length in seconds; OnRecTick finishes the recording once this much wall-clock
        /// time has passed since recStartUtc.
        /// </summary>
        private const int RecordSeconds = 12;

        private readonly MainViewModel vm;
        /// <summary>
        /// Unique per dialog instance (a GUID suffix), so two open wizards never share files;
        /// OnClosing deletes it recursively.
        /// </summary>
        private readonly string tempDir;
        private readonly string micPath;
        private readonly string boardPath;

        /// <summary>
        /// Capture devices and their file writers live only between StartCapture and CloseCapture;
        /// all four are null outside the record step.
        /// </summary>
        private WasapiCapture? micCapture;
        private WasapiCapture? boardCapture;
        private WaveFileWriter? micWriter;
        private WaveFileWriter? boardWriter;
        private DateTime recStartUtc;
        private DispatcherTimer? tickTimer;
        private DispatcherTimer? countdownTimer;
        /// <summary>
        /// Seconds left before recording starts, counted down by OnCountdownTick.
        /// </summary>
        private int countdown;

        // Live peaks computed in the audio thread, read in the UI's 60ms tick
        // and decayed afterwards.
        private float micRawPeak;
        private float boardRawPeak;

        // Playback engine - kept alive in the Tune step so sliders can drive it live.
        private AudioFileReader? micReader;
        private AudioFileReader? boardReader;
        private WasapiOut? playbackOut;
        /// <summary>
        /// Current slider gains, read through lambdas by the volume stages on every buffer, so
        /// changing the field is enough to change what is heard.
        /// </summary>
        private float liveMicVol;
        private float liveBoardVol;
        private float liveMasterVol;

        private string? engineWarning;
        /// <summary>
        /// Setting this raises PropertyChanged so a bound warning banner updates.
        /// </summary>
        public string? EngineWarning
        {
            get => engineWarning;
            set { engineWarning = value; OnPC(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Up to eight configured pads from the main board.
        /// </summary>
        public ObservableCollection<PadViewModel> MiniPads { get; } = new();

        public AudioSetupWizardDialog(MainViewModel vm)
        {
            this.vm = vm;
            tempDir = Path.Combine(Path.GetTempPath(), "TheBoardOfEarrape_MixCheck_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            micPath = Path.Combine(tempDir, "mic.wav");
            boardPath = Path.Combine(tempDir, "board.wav");

            // Only configured pads are taken, in board order; the Take(8) cap keeps the mini board
            // small.
            foreach (PadViewModel p in vm.Pads.Where(p => p.Pad.IsConfigured).Take(8)) MiniPads.Add(p);

            InitializeComponent();
            // When no pad is configured a hint is shown in place of the mini board.
            if (MiniPads.Count == 0 && NoMiniPadsHint != null) NoMiniPadsHint.Visibility = Visibility.Visible;

            // Seed the live-mix sliders + playback chain from the VM's current values;
            // any tweak in the Tune step immediately hears in-place.
            liveMicVol = vm.MicVolume;
            liveBoardVol = vm.SoundboardVolume;
            liveMasterVol = vm.MasterVolume;
            MicSlider.Value = liveMicVol;
            BoardSlider.Value = liveBoardVol;
            MasterSlider.Value = liveMasterVol;
            RefreshSliderLabels();

            // Surface a warning at entry if required devices aren't wired up; the
            // StartBtn gate prevents recording until they are configured.
            var missing = new List<string>();
            // Either a blank mic id or a blank monitor id blocks the wizard; both names are joined
            // with " + " into one warning.
            if (string.IsNullOrWhiteSpace(vm.Config.InputMicId)) missing.Add(LocalizationService.T("MainWindow.Mixer.Mic"));
            if (string.IsNullOrWhiteSpace(vm.Config.OutputDeviceId)) missing.Add(LocalizationService.T("Settings.Monitor") + " " + LocalizationService.T("MainWindow.Mixer.Out"));
            if (missing.Count > 0)
            {
                EngineWarning = LocalizationService.T("MixCheck.MissingDevicesFmt", string.Join(" + ", missing));
                StartBtn.IsEnabled = false;
            }
        }

        private void OnStart(object sender, RoutedEventArgs e)
        {
            StepIntro.Visibility = Visibility.Collapsed;
            StepRecord.Visibility = Visibility.Visible;
            StepLabel.Text = LocalizationService.T("MixCheck.Step2Of3");
            CountdownText.Text = "3";
            RecordHint.Text = LocalizationService.T("MixCheck.ReadyToSpeak");
            TimeText.Text = "";
            StopBtn.IsEnabled = false;

            // Three ticks one second apart: the first shows 2, the second 1, and the third starts
            // capture, so recording begins about three seconds after Start.
            countdown = 3;
            countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            countdownTimer.Tick += OnCountdownTick;
            countdownTimer.Start();
        }

        private void OnCountdownTick(object? sender, EventArgs e)
        {
            countdown--;
            if (countdown > 0) { CountdownText.Text = countdown.ToString(); return; }

            // The timer is stopped and dropped before capture starts so this handler cannot start
            // capture twice.
            countdownTimer!.Stop();
            countdownTimer = null;
            CountdownText.Text = LocalizationService.T("MixCheck.Countdown");
            RecordHint.Text = LocalizationService.T("MixCheck.SpeakAndPlay");
            StopBtn.IsEnabled = true;
            // On failure the wizard closes any capture and file already opened before the throw, so
            // a second Start can open them again, and returns to the intro step with the message
            // shown.
            try { StartCapture(); }
            catch (Exception ex)
            {
                CloseCapture();
                EngineWarning = LocalizationService.T("MixCheck.CaptureFailedFmt", ex.Message);
                StepRecord.Visibility = Visibility.Collapsed;
                StepIntro.Visibility = Visibility.Visible;
                StepLabel.Text = LocalizationService.T("MixCheck.Step1Of3");
            }
        }

        private void StartCapture()
        {
            // Mic: the configured input device.
            var mic = DeviceEnumerator.GetById(vm.Config.InputMicId, DataFlow.Capture)
                      ?? throw new InvalidOperationException(LocalizationService.T("MixCheck.MicNotFound"));
            // Shared-mode capture with a 50 ms buffer; each writer uses the device's own rate and
            // channel count as plain float, so the two files may differ in rate and channel count.
            micCapture = new WasapiCapture(mic, false, 50);
            // Both capture devices are switched to plain float before their formats are read for
            // the writers.
            AudioEngine.UsePlainFloat(micCapture);
            micWriter = new WaveFileWriter(micPath, micCapture.WaveFormat);
            micCapture.DataAvailable += (_, ea) => OnMicData(ea);
            micCapture.StartRecording();

            // Board: the configured monitor output (or the default render device), via loopback.
            var monitor = DeviceEnumerator.GetById(vm.Config.OutputDeviceId, DataFlow.Render)
                          ?? DeviceEnumerator.GetDefault(DataFlow.Render, Role.Multimedia)
                          ?? throw new InvalidOperationException(LocalizationService.T("MixCheck.MonitorNotFound"));
            boardCapture = new WasapiLoopbackCapture(monitor);
            AudioEngine.UsePlainFloat(boardCapture);
            boardWriter = new WaveFileWriter(boardPath, boardCapture.WaveFormat);
            boardCapture.DataAvailable += (_, ea) => OnBoardData(ea);
            boardCapture.StartRecording();

            // The clock starts after both devices are recording, so elapsed time covers only the
            // recorded part.
            recStartUtc = DateTime.UtcNow;
            tickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            tickTimer.Tick += OnRecTick;
            tickTimer.Start();
        }

        /// <summary>
        /// Runs on the capture thread; a failed write is ignored and the meter still updates from
        /// the same buffer.
        /// </summary>
        private void OnMicData(WaveInEventArgs ea)
        {
            try { micWriter?.Write(ea.Buffer, 0, ea.BytesRecorded); } catch { }
            // The peak is overwritten rather than maximised, so the UI tick sees the latest
            // buffer's level.
            micRawPeak = ComputePeak(ea.Buffer, ea.BytesRecorded, micCapture!.WaveFormat);
        }

        private void OnBoardData(WaveInEventArgs ea)
        {
            try { boardWriter?.Write(ea.Buffer, 0, ea.BytesRecorded); } catch { }
            boardRawPeak = ComputePeak(ea.Buffer, ea.BytesRecorded, boardCapture!.WaveFormat);
        }

        private void OnRecTick(object? sender, EventArgs e)
        {
            double elapsed = (DateTime.UtcNow - recStartUtc).TotalSeconds;
            TimeText.Text = LocalizationService.T("MixCheck.TimeFmt", elapsed, RecordSeconds);
            // Float samples can exceed 1.0, so the meter value is clamped to the meter's full
            // scale.
            MicMeter.Value = Math.Min(1, micRawPeak);
            BoardMeter.Value = Math.Min(1, boardRawPeak);
            // Decay between frames like a classic VU meter; the DataAvailable callback
            // overwrites these on the next capture buffer.
            micRawPeak *= 0.75f;
            boardRawPeak *= 0.75f;
            if (elapsed >= RecordSeconds) FinishRecording();
        }

        private void OnStopEarly(object sender, RoutedEventArgs e) => FinishRecording();

        /// <summary>
        /// Reached either from the tick at the time limit or from the Stop button; the timer is
        /// stopped first so no further tick arrives.
        /// </summary>
        private void FinishRecording()
        {
            tickTimer?.Stop();
            tickTimer = null;
            CloseCapture();

            StepRecord.Visibility = Visibility.Collapsed;
            StepTune.Visibility = Visibility.Visible;
            StepLabel.Text = LocalizationService.T("MixCheck.Step3Of3");
            ApplyBtn.IsEnabled = true;

            StartPlayback();
        }

        /// <summary>
        /// Captures are stopped and disposed before the writers are disposed, which finalises the
        /// WAV headers so AudioFileReader can open the files. Each step is wrapped separately so
        /// one failure does not leave the rest open, and every field is nulled so a later call does
        /// nothing.
        /// </summary>
        private void CloseCapture()
        {
            try { micCapture?.StopRecording(); } catch { }
            try { boardCapture?.StopRecording(); } catch { }
            try { micCapture?.Dispose(); } catch { }
            try { boardCapture?.Dispose(); } catch { }
            micCapture = null;
            boardCapture = null;
            try { micWriter?.Dispose(); } catch { }
            try { boardWriter?.Dispose(); } catch { }
            micWriter = null;
            boardWriter = null;
        }

        /// <summary>
        /// Builds reader -&gt; format adapter -&gt; per-source volume -&gt; mixer -&gt; master
        /// volume -&gt; WasapiOut. StopPlayback runs first to unhook the loop handler and release
        /// the previous readers and output, so restarting never leaves two outputs playing.
        /// </summary>
        private void StartPlayback()
        {
            StopPlayback();
            try
            {
                micReader = new AudioFileReader(micPath);
                boardReader = new AudioFileReader(boardPath);

                // MixingSampleProvider requires every input to match the mixer's format, so both
                // sources are converted to the engine format first.
                var target = AudioEngine.Format;
                var micAdapted = ConformToMaster(micReader, target);
                var boardAdapted = ConformToMaster(boardReader, target);

                // Each source gets its own volume stage bound to the live slider values,
                // so every slider move is heard immediately in the looped preview.
                var micTracked = new TrackingVolumeSampleProvider(micAdapted, () => liveMicVol);
                var boardTracked = new TrackingVolumeSampleProvider(boardAdapted, () => liveBoardVol);

                // Without ReadFully the mixer ends once both inputs end, so the output stops and
                // PlaybackStopped starts the next pass of the loop.
                var mixer = new MixingSampleProvider(target);
                mixer.AddMixerInput(micTracked);
                mixer.AddMixerInput(boardTracked);

                var masterTracked = new TrackingVolumeSampleProvider(mixer, () => liveMasterVol);

                var monitor = DeviceEnumerator.GetById(vm.Config.OutputDeviceId, DataFlow.Render)
                              ?? DeviceEnumerator.GetDefault(DataFlow.Render, Role.Multimedia);
                // Any failure here, including a missing device, is reported through EngineWarning
                // and leaves playback fully stopped.
                if (monitor == null) throw new InvalidOperationException(LocalizationService.T("MixCheck.MonitorNotFound"));

                playbackOut = new WasapiOut(monitor, AudioClientShareMode.Shared, useEventSync: true, latency: 80);
                playbackOut.Init(masterTracked.ToWaveProvider());
                playbackOut.PlaybackStopped += OnPlaybackFinishedThenLoop;
                playbackOut.Play();

                PlayBtn.Content = LocalizationService.T("MixCheck.StopLoop");
            }
            catch (Exception ex)
            {
                EngineWarning = LocalizationService.T("MixCheck.PlaybackFailedFmt", ex.Message);
                StopPlayback();
            }
        }

        /// <summary>
        /// Adapts channels first, then sample rate. For example, a one-channel 48000 Hz file
        /// against a two-channel 44100 Hz target becomes stereo through MonoToStereoSampleProvider
        /// and is then resampled to 44100 Hz. With more than two input channels the multiplexer
        /// keeps channels 0 and 1. A file already matching the target is returned unchanged.
        /// </summary>
        private static ISampleProvider ConformToMaster(AudioFileReader reader, WaveFormat target)
        {
            ISampleProvider chain = reader;

            if (chain.WaveFormat.Channels == 1 && target.Channels == 2)
                chain = new MonoToStereoSampleProvider(chain);
            else if (chain.WaveFormat.Channels > 2 && target.Channels == 2)
                chain = new MultiplexingSampleProvider(new[] { chain }, 2);

            if (chain.WaveFormat.SampleRate != target.SampleRate)
                chain = new WdlResamplingSampleProvider(chain, target.SampleRate);

            return chain;
        }

        /// <summary>
        /// PlaybackStopped also fires after a normal end of data; the restart is marshalled to the
        /// UI thread because it touches controls.
        /// </summary>
        private void OnPlaybackFinishedThenLoop(object? sender, StoppedEventArgs e)
        {
            // Loop preview until user stops - rebuild the chain from position 0, since the mixer
            // has dropped its ended inputs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // StopPlayback nulls playbackOut and unhooks this handler, so a user stop is not
                // turned into a restart.
                if (playbackOut != null) StartPlayback();
            }));
        }

        private void StopPlayback()
        {
            try
            {
                // The handler is removed before Stop so that stopping deliberately does not queue
                // another loop pass.
                if (playbackOut != null)
                    playbackOut.PlaybackStopped -= OnPlaybackFinishedThenLoop;
            }
            catch { }
            try { playbackOut?.Stop(); } catch { }
            try { playbackOut?.Dispose(); } catch { }
            playbackOut = null;
            try { micReader?.Dispose(); } catch { }
            try { boardReader?.Dispose(); } catch { }
            micReader = null;
            boardReader = null;
            PlayBtn.Content = LocalizationService.T("MixCheck.PlayLoop");
        }

        private void OnPlayToggle(object sender, RoutedEventArgs e)
        {
            if (playbackOut == null) StartPlayback(); else StopPlayback();
        }

        /// <summary>
        /// Playback is stopped before deleting so the readers no longer hold the WAV files open;
        /// OnStart then records fresh files.
        /// </summary>
        private void OnReRecord(object sender, RoutedEventArgs e)
        {
            StopPlayback();
            try { if (File.Exists(micPath)) File.Delete(micPath); } catch { }
            try { if (File.Exists(boardPath)) File.Delete(boardPath); } catch { }
            StepTune.Visibility = Visibility.Collapsed;
            StepIntro.Visibility = Visibility.Visible;
            StepLabel.Text = LocalizationService.T("MixCheck.Step1Of3");
            ApplyBtn.IsEnabled = false;
        }

        /// <summary>
        /// Only the field and label change; the running chain picks up the new gain on its next
        /// read.
        /// </summary>
        private void OnMicChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            liveMicVol = (float)e.NewValue;
            RefreshSliderLabels();
        }

        private void OnBoardChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            liveBoardVol = (float)e.NewValue;
            RefreshSliderLabels();
        }

        private void OnMasterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            liveMasterVol = (float)e.NewValue;
            RefreshSliderLabels();
        }

        private void RefreshSliderLabels()
        {
            // Gains are shown as whole percentages, e.g. 0.73 shows as 73% and 1.5 as 150%; the
            // null checks cover calls made before the named controls exist.
            if (MicPct != null) MicPct.Text = $"{(int)Math.Round(liveMicVol * 100)}%";
            if (BoardPct != null) BoardPct.Text = $"{(int)Math.Round(liveBoardVol * 100)}%";
            if (MasterPct != null) MasterPct.Text = $"{(int)Math.Round(liveMasterVol * 100)}%";
        }

        /// <summary>
        /// The only place the view model's volumes change; closing by Cancel, ESC or the window
        /// button leaves them as they were.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            vm.MicVolume = liveMicVol;
            vm.SoundboardVolume = liveBoardVol;
            vm.MasterVolume = liveMasterVol;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();

        private void OnMiniPadClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PadViewModel pad) pad.Trigger();
        }

        /// <summary>
        /// Runs on every close path, including mid-countdown, mid-recording and mid-playback, so
        /// timers, devices and readers are released before the temp folder is deleted.
        /// </summary>
        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Tear down any live engines even if the user hits ESC / window X mid-wizard.
            tickTimer?.Stop(); tickTimer = null;
            countdownTimer?.Stop(); countdownTimer = null;
            CloseCapture();
            StopPlayback();
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
        }

        // ---- helpers ------------------------------------------------------------
        internal static float ComputePeak(byte[] buffer, int bytes, WaveFormat fmt)
        {
            float peak = 0f;
            // Handles 32-bit IEEE float and 16-bit PCM; any other format reports no peak.
            if (fmt.Encoding == WaveFormatEncoding.IeeeFloat && fmt.BitsPerSample == 32)
            {
                int n = bytes / 4;
                for (int i = 0; i < n; i++)
                {
                    float v = Math.Abs(BitConverter.ToSingle(buffer, i * 4));
                    if (v > peak) peak = v;
                }
            }
            else if (fmt.Encoding == WaveFormatEncoding.Pcm && fmt.BitsPerSample == 16)
            {
                int n = bytes / 2;
                for (int i = 0; i < n; i++)
                {
                    float v = Math.Abs(BitConverter.ToInt16(buffer, i * 2) / 32768f);
                    if (v > peak) peak = v;
                }
            }
            return peak;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so EngineWarning's setter raises
        /// the change for "EngineWarning".
        /// </summary>
        private void OnPC([System.Runtime.CompilerServices.CallerMemberName] string? p = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
