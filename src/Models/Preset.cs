using System.Collections.Generic;

namespace TheBoardOfEarrape.Models;

/// <summary>A named layout, kept as a JSON file in the data folder's Presets\: the grid and its pads.</summary>
public class Preset
{
    public int Rows { get; set; } = 4;
    public int Cols { get; set; } = 8;
    public List<PadButton> Pads { get; set; } = new();
}
