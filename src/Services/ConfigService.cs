using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TheBoardOfEarrape.Models;

namespace TheBoardOfEarrape.Services;

/// <summary>Loads and saves config.json in the data folder.</summary>
public static class ConfigService
{
    /// <summary>%AppData%\TheBoardOfEarrape: config, licence, presets, recordings and sounds.</summary>
    public static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TheBoardOfEarrape");

    /// <summary>Enums are written by name, so config and preset files stay readable by hand.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string ConfigPath => Path.Combine(DataDir, "config.json");

    /// <summary>The saved config, or the defaults on a first run or when the file can't be read.</summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), Json) ?? new AppConfig();
        }
        // A damaged file (bad JSON, a colour that does not parse, no access) gives the defaults too.
        catch (Exception) { }
        return new AppConfig();
    }

    public static void Save(AppConfig config)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, Json));
    }
}
