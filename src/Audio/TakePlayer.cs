using System;
using NAudio.Wave;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Plays the recorder's take within its crop markers. The main window calls EnforceCropBounds on
/// every frame: that is what keeps playback from starting before the crop start and stops it at
/// the crop end. Positions are fractions (0..1) of the take's length.
/// </summary>
public sealed class TakePlayer : IDisposable
{
    private WaveStream? take;
    private IWavePlayer? output;

    public double CropStart01 { get; set; }
    public double CropEnd01 { get; set; } = 1.0;

    public bool IsPlaying => output?.PlaybackState == PlaybackState.Playing;

    public double Position01 => take == null || take.Length == 0 ? 0 : (double)take.Position / take.Length;

    /// <summary>Makes the stream the take, in place of the one before; the player disposes it.</summary>
    public void Open(WaveStream stream)
    {
        Close();
        take = stream;
    }

    /// <summary>Plays the take on the output from the current position, or from the crop start when outside the crop.</summary>
    public void Play(IWavePlayer device)
    {
        StopOutput();
        if (take == null)
        {
            device.Dispose();
            return;
        }
        if (Position01 < CropStart01 || Position01 >= CropEnd01) Seek(CropStart01);
        output = device;
        output.Init(take);
        output.Play();
    }

    public void Seek(double position01)
    {
        if (take == null) return;
        long bytes = (long)(Math.Clamp(position01, 0, 1) * take.Length);
        take.Position = bytes - bytes % take.WaveFormat.BlockAlign;
    }

    public void EnforceCropBounds()
    {
        if (!IsPlaying) return;
        double position = Position01;
        if (position >= CropEnd01)
        {
            StopOutput();
            Seek(CropStart01);
        }
        else if (position < CropStart01)
        {
            Seek(CropStart01);
        }
    }

    public void Stop() => StopOutput();

    /// <summary>Stops and lets go of the take's file.</summary>
    public void Close()
    {
        StopOutput();
        take?.Dispose();
        take = null;
    }

    public void Dispose() => Close();

    private void StopOutput()
    {
        output?.Stop();
        output?.Dispose();
        output = null;
    }
}
