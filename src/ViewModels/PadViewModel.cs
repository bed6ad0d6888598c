using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using TheBoardOfEarrape.Audio;
using TheBoardOfEarrape.Models;
using TheBoardOfEarrape.Views;

namespace TheBoardOfEarrape.ViewModels;

/// <summary>
/// One pad of the grid: plays its sound through the engine and opens the dialogs that change it.
/// The sound is decoded once, when the pad is built or its file changes.
/// </summary>
public partial class PadViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private CachedSound? sound;

    public PadViewModel(MainViewModel main, PadButton pad)
    {
        this.main = main;
        Pad = pad;
    }

    public PadButton Pad { get; private set; }

    /// <summary>Plays or stops the pad as its mode asks; an empty pad, or one whose file can't be read, stays silent.</summary>
    public void Trigger()
    {
        if (sound == null) return;
        var pad = Pad;
        main.Engine.Trigger(pad.Id, sound, pad.PlaybackMode, () => (float)pad.Volume, pad.FadeOutMs);
    }

    /// <summary>Opens the pad's settings, with a dropped file in place of its own when there is one.</summary>
    public void Configure(string? droppedFilePath)
    {
        var dialog = new PadConfigDialog(Pad, droppedFilePath) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        LoadSound();
        NotifyConfigChanged();
    }

    /// <summary>Fades out the pad's playing voices.</summary>
    public void Stop() => main.Engine.StopPad(Pad.Id);

    public void Clear()
    {
        Stop();
        Pad = new PadButton();
        sound = null;
        NotifyConfigChanged();
    }

    /// <summary>The pad dragged here from sourceId takes this place, and this pad takes its place.</summary>
    public void RequestSwapFrom(Guid sourceId) => main.SwapPads(sourceId, this);

    public void AssignRecordingFromRecorder() => main.AssignRecordingToPad(this);

    /// <summary>Refreshes the view's bindings to the pad and saves the layout.</summary>
    public void NotifyConfigChanged()
    {
        OnPropertyChanged(nameof(Pad));
        main.SaveConfig();
    }

    internal void LoadSound()
    {
        sound = null;
        if (!Pad.IsConfigured) return;
        try { sound = CachedSound.Load(Pad.AudioFilePath!, AudioEngine.Format); }
        catch (Exception) { /* a missing or undecodable file leaves the pad silent */ }
    }

    /// <summary>The mix-check dialog shows pads by their label.</summary>
    public override string ToString() => Pad.Label;
}
