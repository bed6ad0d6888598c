using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Vorbis;
using NAudio.Wave;
using TheBoardOfEarrape.Audio;
using TheBoardOfEarrape.Models;
using TheBoardOfEarrape.Services;
using TheBoardOfEarrape.Views;

namespace TheBoardOfEarrape.ViewModels;

/// <summary>
/// The main window: the pad grid and its presets, the mixer, the recorder and the devices behind
/// them. Initialize starts everything from the saved config; Shutdown saves it and releases every
/// device. Audio, hook and MIDI callbacks reach this class on the UI thread.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>Columns are capped at 8 with or without a licence.</summary>
    public const int MaxCols = 8;

    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly PresetStore presets = new(Path.Combine(ConfigService.DataDir, "Presets"), ConfigService.Json);

    public MainViewModel()
    {
        Config = ConfigService.Load();
        License = new LicenseClient(Config.LicenseServerUrl, Path.Combine(ConfigService.DataDir, "license.json"));
        Engine = new AudioEngine(() => Config.MicVolume, () => Config.SoundboardVolume, () => Config.MasterVolume,
            () => Config.GateThreshold, () => Config.LimiterCeiling);
        Engine.MicPeak += peak => dispatcher.InvokeAsync(() => MicLevel = peak);
        Engine.OutPeak += peak => dispatcher.InvokeAsync(() => OutLevel = peak);
        Hotkeys.ActionRequested += RunAction;
        Midi = new MidiService(License.IsValid);
        Midi.ActionRequested += RunAction;
        Recorder.Finished += path => dispatcher.InvokeAsync(() =>
        {
            IsRecording = false;
            SetTake(path);
        });
    }

    public AppConfig Config { get; }
    public LicenseClient License { get; }
    public HotkeyService Hotkeys { get; } = new();
    public MidiService Midi { get; }
    public Recorder Recorder { get; } = new();
    public TakePlayer Player { get; } = new();
    internal AudioEngine Engine { get; }

    public ObservableCollection<PadViewModel> Pads { get; } = new();
    public ObservableCollection<string> PresetNames { get; } = new();

    [ObservableProperty] private int rows;
    [ObservableProperty] private int cols;

    /// <summary>16 rows with a valid licence, 4 without.</summary>
    public int MaxRows => License.IsValid() ? 16 : 4;

    // Mixer levels live in the config, where the engine reads them on every buffer.
    public float MicVolume { get => Config.MicVolume; set => SetProperty(Config.MicVolume, value, Config, (c, v) => c.MicVolume = v); }
    public float SoundboardVolume { get => Config.SoundboardVolume; set => SetProperty(Config.SoundboardVolume, value, Config, (c, v) => c.SoundboardVolume = v); }
    public float MasterVolume { get => Config.MasterVolume; set => SetProperty(Config.MasterVolume, value, Config, (c, v) => c.MasterVolume = v); }
    public float GateThreshold { get => Config.GateThreshold; set => SetProperty(Config.GateThreshold, value, Config, (c, v) => c.GateThreshold = v); }
    public float LimiterCeiling { get => Config.LimiterCeiling; set => SetProperty(Config.LimiterCeiling, value, Config, (c, v) => c.LimiterCeiling = v); }
    public bool SecondaryInputEnabled { get => Config.SecondaryInputEnabled; set => SetProperty(Config.SecondaryInputEnabled, value, Config, (c, v) => c.SecondaryInputEnabled = v); }

    [ObservableProperty] private float micLevel;
    [ObservableProperty] private float outLevel;

    // ---- Recorder ----------------------------------------------------------

    [ObservableProperty] private RecordSource recordSource;
    [ObservableProperty] private bool isRecording;
    [ObservableProperty] private bool hasRecording;
    [ObservableProperty] private string? lastRecordingPath;
    [ObservableProperty] private bool isPlayingBack;
    [ObservableProperty] private double cropStart;
    [ObservableProperty] private double cropEnd = 1.0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCutSegmentPlaced))]
    private double cutStart;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCutSegmentPlaced))]
    private double cutEnd;

    public bool HasCutSegmentPlaced => CutEnd > CutStart;

    /// <summary>Set by the main window: redraws the take whose file changed under the same path.</summary>
    public Action? RefreshWaveformFromLastRecording { get; set; }

    /// <summary>The pad the take goes to, shown as its number.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AssignTargetNumber))]
    private int assignTargetIndex;

    public int AssignTargetNumber => AssignTargetIndex + 1;

    // ---- Start and stop ----------------------------------------------------

    public void Initialize()
    {
        foreach (var name in presets.ListNames()) PresetNames.Add(name);
        OnPropertyChanged(nameof(ActivePreset));
        BuildPads(Config.Rows, Config.Cols, Config.Pads);
        StartEngine();
        Hotkeys.Install();
        ApplyHotkeys();
        ApplyMidiConfig();
    }

    public void Shutdown()
    {
        SaveConfig();
        Hotkeys.Dispose();
        Midi.Dispose();
        Recorder.Dispose();
        Player.Dispose();
        Engine.Dispose();
    }

    internal void SaveConfig()
    {
        Config.Rows = Rows;
        Config.Cols = Cols;
        Config.Pads = Pads.Select(p => p.Pad).ToList();
        ConfigService.Save(Config);
    }

    private void StartEngine() => Engine.Start(Config.OutputDeviceId, Config.VirtualCableDeviceId, Config.InputMicId,
        Config.SecondaryInputEnabled ? Config.SecondaryInputId : null);

    // ---- Pads --------------------------------------------------------------

    /// <summary>
    /// Lays out rows × cols pads from the given ones in order, with empty pads where they run out.
    /// The grid never has more rows or columns than the licence tier allows, whatever the config
    /// or a preset says.
    /// </summary>
    private void BuildPads(int rows, int cols, IReadOnlyList<PadButton> source)
    {
        Rows = Math.Clamp(rows, 1, MaxRows);
        Cols = Math.Clamp(cols, 1, MaxCols);
        // A pad already on the grid keeps its view model, so a resize does not decode its sound again.
        var current = Pads.ToList();
        Pads.Clear();
        for (int i = 0; i < Rows * Cols; i++)
        {
            var button = i < source.Count ? source[i] : new PadButton();
            var pad = current.FirstOrDefault(p => p.Pad == button);
            if (pad == null)
            {
                pad = new PadViewModel(this, button);
                pad.LoadSound();
            }
            Pads.Add(pad);
        }
        AssignTargetIndex = Math.Min(AssignTargetIndex, Pads.Count - 1);
    }

    /// <summary>Keeps the pads that still fit by their index, adds empty ones for new places, and saves.</summary>
    public void ResizeGrid(int rows, int cols)
    {
        BuildPads(rows, cols, Pads.Select(p => p.Pad).ToList());
        SaveConfig();
    }

    internal void SwapPads(Guid sourceId, PadViewModel target)
    {
        var source = Pads.FirstOrDefault(p => p.Pad.Id == sourceId);
        if (source == null || source == target) return;
        int from = Pads.IndexOf(source), to = Pads.IndexOf(target);
        Pads[to] = source;
        Pads[from] = target;
        SaveConfig();
    }

    [RelayCommand]
    private void StopAll() => Engine.StopAll();

    // ---- Presets -----------------------------------------------------------

    /// <summary>Choosing another preset loads its layout.</summary>
    public string? ActivePreset
    {
        get => Config.ActivePreset;
        set
        {
            // The combo box sets null while its list is refilled.
            if (value == null || value == Config.ActivePreset) return;
            if (presets.Load<Preset>(value) is not { } preset) return;
            Config.ActivePreset = value;
            BuildPads(preset.Rows, preset.Cols, preset.Pads);
            SaveConfig();
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    private void NewPreset()
    {
        var dialog = new NewPresetDialog(PresetNames, MaxRows, MaxCols, Rows, Cols, License.IsValid())
        { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        BuildPads(dialog.ResultRows, dialog.ResultCols, Array.Empty<PadButton>());
        SavePresetAs(dialog.ResultName);
    }

    [RelayCommand]
    private void SavePreset()
    {
        var dialog = new PresetSaveDialog(Config.ActivePreset, PresetNames) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() == true) SavePresetAs(dialog.ResultName);
    }

    /// <summary>Saves the current layout under the name and makes it the active preset.</summary>
    private void SavePresetAs(string name)
    {
        presets.Save(name, new Preset { Rows = Rows, Cols = Cols, Pads = Pads.Select(p => p.Pad).ToList() });
        if (!PresetNames.Contains(name)) PresetNames.Add(name);
        Config.ActivePreset = name;
        OnPropertyChanged(nameof(ActivePreset));
        SaveConfig();
    }

    // ---- Settings, hotkeys and MIDI ----------------------------------------

    [RelayCommand]
    private void OpenSettings()
    {
        var window = new SettingsWindow(this) { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() != true) return;
        // Apply has written the config, resized the grid and applied the hotkeys.
        SaveConfig();
        StartEngine();
        ApplyMidiConfig();
    }

    public void ApplyHotkeys()
    {
        Hotkeys.Bindings = Config.Hotkeys;
        Midi.Bindings = Config.Hotkeys;
    }

    /// <summary>Opens the configured MIDI input, or finds one automatically when none is chosen; MidiService keeps it closed without a valid licence.</summary>
    public void ApplyMidiConfig() => Midi.Open(Config.MidiDeviceName);

    private void RunAction(HotkeyBinding binding)
    {
        switch (binding.Action)
        {
            case HotkeyActionType.StartStopRecording:
                if (IsRecording) StopRecording();
                else StartRecording();
                break;
            case HotkeyActionType.StopAllSounds:
                StopAll();
                break;
            case HotkeyActionType.PlayPad when binding.PadIndex >= 0 && binding.PadIndex < Pads.Count:
                Pads[binding.PadIndex].Trigger();
                break;
        }
    }

    // ---- Recorder ----------------------------------------------------------

    public void StartRecording()
    {
        if (IsRecording) return;
        if (!Recorder.Start(RecordSource, Config.InputMicId, Config.OutputDeviceId, Path.Combine(ConfigService.DataDir, "Recordings")))
        {
            MessageBox.Show(LocalizationService.T("Recorder.NoDevice"), LocalizationService.T("Recorder.NoDeviceTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        IsRecording = true;
    }

    public void StopRecording() => Recorder.Stop();

    public void SeekRecording(double position) => Player.Seek(position);

    [RelayCommand]
    private void TogglePlayback()
    {
        if (Player.IsPlaying) Player.Stop();
        else if (AudioEngine.CreateMonitorOutput(Config.OutputDeviceId) is { } output) Player.Play(output);
    }

    [RelayCommand]
    private void ApplyCrop()
    {
        if (HasRecording && LastRecordingPath != null)
            SetTake(WaveCropper.CropToNewFile(LastRecordingPath, CropStart, CropEnd));
    }

    [RelayCommand]
    private void ConfirmCut()
    {
        if (HasRecording && LastRecordingPath != null && HasCutSegmentPlaced)
            SetTake(WaveCropper.CutMiddleSegmentToNewFile(LastRecordingPath, CutStart, CutEnd));
    }

    [RelayCommand]
    private void CancelCut()
    {
        CutStart = 0;
        CutEnd = 0;
    }

    /// <summary>Makes the file the take: the player opens it, the markers go back to the whole file.</summary>
    private void SetTake(string path)
    {
        Player.Close();
        try { Player.Open(Path.GetExtension(path).Equals(".ogg", StringComparison.OrdinalIgnoreCase) ? new VorbisWaveReader(path) : new AudioFileReader(path)); }
        catch (Exception) { /* a take that can't be decoded is drawn flat and plays nothing */ }
        CropStart = 0;
        CropEnd = 1;
        CancelCut();
        // The same path raises no change, yet its file may be new: a pad's sound replaced by an assignment.
        if (LastRecordingPath == path) RefreshWaveformFromLastRecording?.Invoke();
        LastRecordingPath = path;
        HasRecording = true;
    }

    /// <summary>Makes a configured pad's file the take, so it can be played, cropped, cut and assigned.</summary>
    public void LoadPadIntoRecorder(Guid padId)
    {
        var pad = Pads.FirstOrDefault(p => p.Pad.Id == padId)?.Pad;
        if (pad is { IsConfigured: true } && File.Exists(pad.AudioFilePath)) SetTake(pad.AudioFilePath!);
    }

    [RelayCommand]
    private void IncrementAssignTarget()
    {
        if (AssignTargetIndex < Pads.Count - 1) AssignTargetIndex++;
    }

    [RelayCommand]
    private void DecrementAssignTarget()
    {
        if (AssignTargetIndex > 0) AssignTargetIndex--;
    }

    [RelayCommand]
    private void Assign() => AssignRecordingToPad(Pads[AssignTargetIndex]);

    /// <summary>
    /// Asks how the take should sit on the pad, then copies it to the data folder's Sounds\ and
    /// configures the pad with it. Nothing opens without a take.
    /// </summary>
    internal void AssignRecordingToPad(PadViewModel target)
    {
        if (!HasRecording || LastRecordingPath is not { } take) return;
        var pad = target.Pad;
        var dialog = new RecordingAssignDialog(Path.GetFileName(take), pad.Label,
            LocalizationService.T("RecAssign.TargetTitleFmt", Pads.IndexOf(target) + 1), pad.LedColor, pad.PlaybackMode, pad.ImagePath)
        {
            Owner = Application.Current.MainWindow,
            ImageOffsetX = pad.ImageOffsetX,
            ImageOffsetY = pad.ImageOffsetY,
            ImageScale = pad.ImageScale,
        };
        if (dialog.ShowDialog() != true) return;

        var folder = Path.Combine(ConfigService.DataDir, "Sounds");
        Directory.CreateDirectory(folder);
        // The take keeps its own format: a pad loaded into the recorder may hold an mp3 or an ogg.
        var dest = Path.Combine(folder, dialog.FileNameStem + Path.GetExtension(take));
        // A pad loaded into the recorder may already be that file, and a file can't be copied onto itself.
        if (!string.Equals(Path.GetFullPath(take), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            File.Copy(take, dest, overwrite: true);

        pad.AudioFilePath = dest;
        pad.Label = dialog.Label;
        pad.LedColor = dialog.PreviewColor;
        pad.PlaybackMode = dialog.SelectedMode;
        pad.ImagePath = dialog.ImagePath;
        pad.ImageOffsetX = dialog.ImageOffsetX;
        pad.ImageOffsetY = dialog.ImageOffsetY;
        pad.ImageScale = dialog.ImageScale;
        target.LoadSound();
        target.NotifyConfigChanged();
    }
}
