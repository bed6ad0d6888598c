using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TheBoardOfEarrape.Services;

/// <summary>
/// Named presets kept as JSON files in one folder. A preset name may hold characters a file name
/// can't (the dialogs only refuse control characters), so each file is named by the escaped name.
/// </summary>
public sealed class PresetStore
{
    private readonly string folder;
    private readonly JsonSerializerOptions json;

    public PresetStore(string folder, JsonSerializerOptions json)
    {
        this.folder = folder;
        this.json = json;
    }

    public List<string> ListNames()
    {
        if (!Directory.Exists(folder)) return new List<string>();
        return Directory.GetFiles(folder, "*.json")
            .Select(f => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(f)))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void Save<T>(string name, T preset)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(PathOf(name), JsonSerializer.Serialize(preset, json));
    }

    /// <summary>The preset, or null when no file has that name.</summary>
    public T? Load<T>(string name) where T : class
        => File.Exists(PathOf(name)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(name)), json) : null;

    private string PathOf(string name) => Path.Combine(folder, Uri.EscapeDataString(name) + ".json");
}
