using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace TheBoardOfEarrape.Models;

/// <summary>
/// One pad of the grid: the sound it plays and how it is shown. Pads are kept in config.json and in
/// preset files; PadViewModel raises the change notifications for them.
/// </summary>
public class PadButton
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? AudioFilePath { get; set; }
    public string Label { get; set; } = "";
    public PlaybackMode PlaybackMode { get; set; }

    /// <summary>Kept in JSON as "#RRGGBB"; the default matches the LED bar of an empty pad.</summary>
    [JsonConverter(typeof(HexColorConverter))]
    public Color LedColor { get; set; } = Color.FromRgb(0x44, 0xAA, 0xFF);

    public double Volume { get; set; } = 1.0;
    public int FadeOutMs { get; set; }
    public string? ImagePath { get; set; }

    /// <summary>Image offsets are fractions of the pad's width, as PadImagePreviewDialog sets them.</summary>
    public double ImageOffsetX { get; set; }
    public double ImageOffsetY { get; set; }
    public double ImageScale { get; set; } = 1.0;

    [JsonIgnore] public bool IsConfigured => !string.IsNullOrEmpty(AudioFilePath);
}

/// <summary>Writes a colour as "#RRGGBB" and reads any form ColorConverter accepts.</summary>
public sealed class HexColorConverter : JsonConverter<Color>
{
    public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => (Color)ColorConverter.ConvertFromString(reader.GetString());

    public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
        => writer.WriteStringValue($"#{value.R:X2}{value.G:X2}{value.B:X2}");
}
