using NAudio.Wave;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // LocalizationService's language is process-wide

namespace TheBoardOfEarrape.Tests;

/// <summary>Audio files the tests make for themselves, in a folder of their own.</summary>
internal static class TestAudio
{
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "earrape-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string path, WaveFormat format, float[] samples)
    {
        using var writer = new WaveFileWriter(path, format);
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    public static float[] Constant(float value, int count) => Enumerable.Repeat(value, count).ToArray();

    public static string Ogg => Path.Combine(AppContext.BaseDirectory, "Data", "tone.ogg");

    /// <summary>Reads count samples from the provider.</summary>
    public static float[] Read(ISampleProvider provider, int count)
    {
        var buffer = new float[count];
        provider.Read(buffer, 0, count);
        return buffer;
    }
}
