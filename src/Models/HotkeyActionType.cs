namespace TheBoardOfEarrape.Models;

/// <summary>
/// The kinds of in-app action a global hotkey can trigger.
/// </summary>
public enum HotkeyActionType
{
    /// <summary>
    /// None is the enum's zero value, so a default-initialised action is None.
    /// </summary>
    None,
    StartStopRecording,
    StopAllSounds,
    PlayPad,
}
