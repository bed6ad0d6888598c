using System.Linq;
using NAudio.CoreAudioApi;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Locates VB-Audio's Virtual Cable Input render endpoint.
/// </summary>
public static class VirtualCableDetector
{
    /// <summary>
    /// Friendly-name fragments that identify VB-Audio's render-side input.
    /// The capture side (CABLE Output) is the wrong direction — audio must
    /// be rendered INTO the cable.
    /// </summary>
    private static readonly string[] InputMatchers = { "CABLE Input", "VB-Audio Virtual Cable" };

    /// <summary>VB-Audio's official download page.</summary>
    public const string DownloadUrl = "https://vb-audio.com/Cable/";

    public static AudioDevice? FindCableInput()
    {
        using var enumerator = new MMDeviceEnumerator();
        // This is a case-insensitive substring match on the friendly name; the first match in
        // enumeration order wins.
        var match = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .FirstOrDefault(d => InputMatchers.Any(m =>
                d.FriendlyName.Contains(m, System.StringComparison.OrdinalIgnoreCase)));
        // Only the id and friendly name are copied into AudioDevice before the enumerator is
        // disposed.
        return match == null ? null : new AudioDevice(match.ID, match.FriendlyName, isInput: false);
    }

    /// <summary>True if the cable render endpoint is currently present and active.</summary>
    public static bool IsInstalled() => FindCableInput() != null;
}
