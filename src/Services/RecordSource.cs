namespace TheBoardOfEarrape.Services;

/// <summary>
/// What audio source the in-progress recording is sampling.
/// </summary>
public enum RecordSource
{
    /// <summary>Microphone (Voice).</summary>
    Voice,

    /// <summary>Loopback of system audio.</summary>
    SystemAudio,
}
