namespace TheBoardOfEarrape.Audio;

/// <summary>
/// A capture or render endpoint as the program lists and keeps it: the MMDevice id that config.json
/// stores and the name shown to the user.
/// </summary>
public sealed class AudioDevice
{
    public AudioDevice(string id, string friendlyName, bool isInput)
    {
        Id = id;
        FriendlyName = friendlyName;
        IsInput = isInput;
    }

    public string Id { get; }
    public string FriendlyName { get; }
    public bool IsInput { get; }
}
