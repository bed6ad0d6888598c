/*
 * Checks LocalizationService in three ways: Dutch texts with arguments filled in, unknown keys
 * falling back to the key itself, and the English and Dutch embedded tables holding the same set
 * of keys.
 */
using System.Text.Json;
using TheBoardOfEarrape.Services;

namespace TheBoardOfEarrape.Tests;

public class LocalizationServiceTests
{
    [Fact]
    public void Dutch_texts_come_with_their_arguments_placed()
    {
        // The culture is process-wide, so it is reset to English even when the assertion fails.
        try
        {
            LocalizationService.SetCulture("nl");
            Assert.Equal("Er bestaat al een preset met de naam \"Feest\".", LocalizationService.T("NewPreset.NameExistsFmt", "Feest"));
        }
        finally { LocalizationService.SetCulture("en"); }
    }

    [Fact]
    public void An_unknown_key_falls_back_to_the_key_itself()
    {
        Assert.Equal("No.Such.Key", LocalizationService.T("No.Such.Key"));
    }

    [Fact]
    public void Both_string_tables_hold_the_same_keys()
    {
        Dictionary<string, string> Table(string name)
        {
            using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream($"Strings.{name}.json")!;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }

        // Sorting both key lists lets the order in the files differ, while a key missing from
        // either table still fails the check.
        Assert.Equal(Table("en").Keys.Order(), Table("nl").Keys.Order());
    }
}
