namespace TheBoardOfEarrape.Views;

/// <summary>
/// How a waveform display is drawn.
/// </summary>
public enum WaveformMode
{
    /// <summary>
    /// Live is the zero value, so a default WaveformMode is Live.
    /// </summary>
    Live,
    Static,
}
