using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace TheBoardOfEarrape.Services;

/// <summary>
/// Texts set from code, looked up by key in the string tables shipped with the program
/// (Strings\en.json and Strings\nl.json). A key missing from the current language falls back to
/// English, then to the key itself.
/// </summary>
public static class LocalizationService
{
    private static readonly Dictionary<string, string> English = LoadTable("en") ?? new();
    private static Dictionary<string, string> current = English;
    private static CultureInfo culture = CultureInfo.GetCultureInfo("en");

    /// <summary>Switches to "en" or "nl"; a language without a table answers in English.</summary>
    public static void SetCulture(string name)
    {
        current = LoadTable(name) ?? English;
        culture = CultureInfo.GetCultureInfo(current == English ? "en" : name);
    }

    /// <summary>The text for the key, with the arguments placed in its {0}, {1}… slots.</summary>
    public static string T(string key, params object[] args)
    {
        if (!current.TryGetValue(key, out var text) && !English.TryGetValue(key, out text))
            text = key;
        return args.Length == 0 ? text : string.Format(culture, text, args);
    }

    private static Dictionary<string, string>? LoadTable(string name)
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream($"Strings.{name}.json");
        return stream == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    }
}
