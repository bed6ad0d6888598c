namespace TheBoardOfEarrape.Models;

/// <summary>
/// Per-pad playback behaviour.
/// </summary>
public enum PlaybackMode
{
    /// <summary>One-shot playback.</summary>
    PlayPause,

    /// <summary>Repeated playback.</summary>
    Spam,
}
