/*
 * Gives each test its own empty folder under a temp root named for the process, deletes that root
 * when the process exits, and writes float samples into WAV files there.
 */
using NAudio.Wave;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // LocalizationService's language is process-wide

namespace TheBoardOfEarrape.Tests;

/// <summary>Audio files the tests make for themselves, in a folder of their own.</summary>
internal static class TestAudio
{
    /// <summary>
    /// The process id keeps test runs that happen at the same time from sharing one root.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "earrape-tests-" + Environment.ProcessId);

    static TestAudio() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public static string Write(string path, WaveFormat format, float[] samples)
    {
        // Disposing the writer finishes the file before its path is returned and read.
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
        // The count actually read is not checked, so any samples past it stay zero.
        provider.Read(buffer, 0, count);
        return buffer;
    }
}
