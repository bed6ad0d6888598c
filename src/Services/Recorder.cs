using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using TheBoardOfEarrape.Audio;
using TheBoardOfEarrape.Views;

namespace TheBoardOfEarrape.Services;

/// <summary>
/// Records the microphone (Voice) or what the monitor device plays (SystemAudio, by loopback) into
/// a WAV file, reporting each captured buffer's peak for the live waveform.
/// </summary>
public sealed class Recorder : IDisposable
{
    private WasapiCapture? capture;
    private WaveFileWriter? writer;

    /// <summary>Each captured buffer's peak (0..1), raised on the capture thread.</summary>
    public event Action<float>? PeakAdded;

    /// <summary>The take's path, once its file is complete.</summary>
    public event Action<string>? Finished;

    /// <summary>Starts a take in the folder; false when the device is missing or refuses to start.</summary>
    public bool Start(RecordSource source, string? micId, string? monitorId, string folder)
    {
        if (capture != null) return false;
        try
        {
            var device = source == RecordSource.Voice
                ? DeviceEnumerator.GetById(micId ?? "", DataFlow.Capture)
                : DeviceEnumerator.GetById(monitorId ?? "", DataFlow.Render) ?? DeviceEnumerator.GetDefault(DataFlow.Render);
            if (device == null) return false;
            capture = source == RecordSource.Voice ? new WasapiCapture(device, false, 50) : new WasapiLoopbackCapture(device);
            AudioEngine.UsePlainFloat(capture);
            Directory.CreateDirectory(folder);
            var format = capture.WaveFormat;
            var w = writer = new WaveFileWriter(Path.Combine(folder, $"rec_{DateTime.Now:yyyyMMdd_HHmmssfff}.wav"), format);
            capture.DataAvailable += (_, e) =>
            {
                w.Write(e.Buffer, 0, e.BytesRecorded);
                PeakAdded?.Invoke(AudioSetupWizardDialog.ComputePeak(e.Buffer, e.BytesRecorded, format));
            };
            capture.RecordingStopped += (_, _) => Complete();
            capture.StartRecording();
            return true;
        }
        // Whatever the device or the folder fails with, no take starts.
        catch (Exception)
        {
            writer?.Dispose();
            writer = null;
            capture?.Dispose();
            capture = null;
            return false;
        }
    }

    /// <summary>Ends the take; Finished follows once the capture has stopped.</summary>
    public void Stop() => capture?.StopRecording();

    public void Dispose()
    {
        // Disposing the capture waits for its thread, so no buffer is written after the file closes.
        capture?.Dispose();
        Complete();
    }

    private void Complete()
    {
        var w = Interlocked.Exchange(ref writer, null);
        var c = Interlocked.Exchange(ref capture, null);
        if (w == null) return;
        w.Dispose();
        // The capture is released off this thread: RecordingStopped may be running on its own thread.
        Task.Run(() => c?.Dispose());
        Finished?.Invoke(w.Filename);
    }
}
