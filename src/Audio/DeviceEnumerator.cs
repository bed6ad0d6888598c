using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;

namespace TheBoardOfEarrape.Audio;

/// <summary>
/// Enumerates MMDevices into a project-local <see cref="AudioDevice"/> list,
/// using each device's FriendlyName for display.
/// </summary>
public static class DeviceEnumerator
{
    /// <summary>All active capture endpoints (microphones and similar inputs).</summary>
    public static List<AudioDevice> EnumInputs()
    {
        using var e = new MMDeviceEnumerator();
        // ToList runs the enumeration while the enumerator is still alive; a lazy query would run
        // after the using scope disposes it.
        return e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => new AudioDevice(d.ID, d.FriendlyName, isInput: true))
                .ToList();
    }

    /// <summary>All active render endpoints (speakers, headphones, VB-Cable Input).</summary>
    public static List<AudioDevice> EnumOutputs()
    {
        using var e = new MMDeviceEnumerator();
        return e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(d => new AudioDevice(d.ID, d.FriendlyName, isInput: false))
                .ToList();
    }

    /// <summary>Resolve an MMDevice back from a persisted id. Caller must dispose.</summary>
    public static MMDevice? GetById(string id, DataFlow flow)
    {
        // Blank or whitespace ids return null before any device enumeration happens.
        if (string.IsNullOrWhiteSpace(id)) return null;
        using var e = new MMDeviceEnumerator();
        // Only active endpoints are searched, so a saved id for an unplugged or disabled device
        // also yields null.
        return e.EnumerateAudioEndPoints(flow, DeviceState.Active)
                .FirstOrDefault(d => d.ID == id);
    }

    /// <summary>OS default for the requested role. Returns null if no device for that flow.</summary>
    public static MMDevice? GetDefault(DataFlow flow, Role role = Role.Multimedia)
    {
        using var e = new MMDeviceEnumerator();
        // GetDefaultAudioEndpoint throws when the flow has no endpoint at all; the catch turns
        // that into the documented null.
        try { return e.GetDefaultAudioEndpoint(flow, role); }
        catch { return null; }
    }
}
