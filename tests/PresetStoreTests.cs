/*
 * Saves two presets into a fresh folder, then checks the listed names, a round trip for a name
 * containing ':', '/' and '?', and a null result for an unknown name.
 */
using System.Text.Json;
using TheBoardOfEarrape.Services;

namespace TheBoardOfEarrape.Tests;

public class PresetStoreTests
{
    private sealed record Layout(int Rows, int Cols);

    [Fact]
    public void A_saved_preset_is_listed_and_loads_back_even_with_characters_a_file_name_cannot_hold()
    {
        var store = new PresetStore(TestAudio.NewFolder(), new JsonSerializerOptions());

        store.Save("Live: set 1/2?", new Layout(3, 5));
        store.Save("ambient", new Layout(2, 8));

        // 'ambient' is expected before 'Live…', an order that a plain ordinal comparison would not
        // give.
        Assert.Equal(new[] { "ambient", "Live: set 1/2?" }, store.ListNames());
        Assert.Equal(new Layout(3, 5), store.Load<Layout>("Live: set 1/2?"));
        Assert.Null(store.Load<Layout>("missing"));
    }
}
