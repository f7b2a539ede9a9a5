/*
 * Shared fixtures for the tests: fresh temp folders, the java found on PATH, the stubs/mirror
 * folder that downloads are read from, a fake Alien client jar and a synchronous progress sink.
 */
using System.IO.Compression;

namespace AlienLauncher.Core.Tests;

static class Helpers
{
    public static string Temp() => Directory.CreateTempSubdirectory("alien-test-").FullName;
    /// <summary>
    /// Looks for a file named exactly java in each PATH folder, in order; First throws
    /// InvalidOperationException when none has one.
    /// </summary>
    public static string Java() => Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Select(d => Path.Combine(d, "java")).First(File.Exists);
    public static string Mirror()
    {
        // Walks up from the test binaries' folder; it ends only by finding stubs/mirror, and past
        // the root GetDirectoryName gives null and Path.Combine throws.
        for (var dir = AppContext.BaseDirectory; ; dir = Path.GetDirectoryName(dir)!)
            if (Directory.Exists(Path.Combine(dir, "stubs", "mirror"))) return Path.Combine(dir, "stubs", "mirror");
    }

    /// <summary>A jar shaped like the Alien client in all but its build, so only the fixed SHA-256 tells it apart.</summary>
    public static void FakeJar(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The class entry is empty; only the names, the unified edition id and version
        // 0.11.0-alpha.1 match the real client.
        zip.CreateEntry("dev/alien/client/AlienClient.class");
        foreach (var (name, text) in new[] { ("META-INF/alienclient/edition.json", "{\"id\":\"unified\"}"), ("mcmod.info", "[{\"modid\":\"alienclient\",\"version\":\"0.11.0-alpha.1\"}]") })
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
    }
}

/// <summary>
/// Reports go straight to the action on the caller's thread, unlike Progress&lt;T&gt;, which posts
/// them to a captured context, so a list filled here is complete when the awaited call returns.
/// </summary>
sealed class Sink<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
