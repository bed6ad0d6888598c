using System.Collections.Generic;

namespace TheBoardOfEarrape.Models;

/// <summary>Everything the program keeps across starts, saved as config.json in the data folder.</summary>
public class AppConfig
{
    public string Language { get; set; } = "en";

    // Device ids as MMDevice reports them; null means the setting was never chosen.
    public string? InputMicId { get; set; }
    public string? OutputDeviceId { get; set; }
    public string? VirtualCableDeviceId { get; set; }
    public string? SecondaryInputId { get; set; }
    public bool SecondaryInputEnabled { get; set; }

    public List<HotkeyBinding> Hotkeys { get; set; } = new();

    /// <summary>Null or empty means the first MIDI input there is.</summary>
    public string? MidiDeviceName { get; set; }

    // Mixer: linear gains 0..1. A gate threshold of 0 keeps the gate always open, a limiter ceiling
    // of 1 only catches full scale.
    public float MicVolume { get; set; } = 1f;
    public float SoundboardVolume { get; set; } = 1f;
    public float MasterVolume { get; set; } = 1f;
    public float GateThreshold { get; set; }
    public float LimiterCeiling { get; set; } = 1f;

    // The current layout, and the preset it was last loaded from or saved to.
    public int Rows { get; set; } = 4;
    public int Cols { get; set; } = 8;
    public List<PadButton> Pads { get; set; } = new();
    public string? ActivePreset { get; set; }

    /// <summary>Points at the stand-in licence server's default port on this machine.</summary>
    public string LicenseServerUrl { get; set; } = "http://127.0.0.1:47801/";
}
